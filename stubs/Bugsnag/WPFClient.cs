// Stand-in for Bugsnag's WPF client (Bugsnag.Clients.WPFClient), an error-reporting service whose
// version with this client is not served here. Start() reports nothing anywhere.
namespace Bugsnag.Clients
{
    public static class WPFClient
    {
        public static void Start()
        {
        }
    }
}
