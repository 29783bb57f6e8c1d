using welsaTor;

namespace gardaNixLibrary.Responses
{
    /// <summary>
    /// The API's answer to a sign-in: error with its message, else the account's user and product.
    /// </summary>
    public class LoginResponse
    {
        public bool error;
        public string message;
        public UserInfo userinfo;
        public Product product;
    }
}
