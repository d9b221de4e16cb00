/*
 * Builds the licensing server URLs once, in the static constructor, by appending each script name
 * to a shared base address. LicenseManager posts its activation, deactivation, request and reload
 * calls to these.
 */
namespace Belsarel.VI.Core.Licensing
{
    public static class LicenseEndpoint
    {
        public static readonly string Reload;
        public static readonly string OnlineActivate;
        public static readonly string OnlineDeactivate;
        public static readonly string RequestCreate;

        private static readonly string Server;

        static LicenseEndpoint()
        {
            Server = "https://mumeisuch.space/vi/server/";
            Reload = Server + "reload.php";
            OnlineActivate = Server + "online_activate5.php";
            RequestCreate = Server + "request_create.php";
            OnlineDeactivate = Server + "online_deactivate.php";
        }
    }
}
