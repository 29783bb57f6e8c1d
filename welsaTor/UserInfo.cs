/*
 * Holds a user's name, email, city and state as public strings, with no logic.
 */
namespace welsaTor
{
    public class UserInfo
    {
        public string firstname;
        public string lastname;
        public string email;
        public string city;
        public string state;
    }
}
