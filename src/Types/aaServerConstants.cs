namespace ElleLix.HistClient.Database
{
    /// <summary>Default values of a new server entry.</summary>
    public static class aaServerConstants
    {
        /// <summary>The historian's runtime database.</summary>
        public const string Runtime = "Runtime";

        public const bool DEFAULTUSETRUSTEDCONNECTION = false;

        public const string DEFAULTUSERNAME = "";

        public const string DEFAULTPASSWORD = "";

        public const string DEFAULTBASEURLADDRESS = "http://localhost";

        public const string DEFAULTVIRTUALDIRECTORYNAME = "Historian";

        /// <summary>An http or https URL: scheme, host, optional port and optional path.</summary>
        public const string ONPREMISEURLPATTERN = @"^https?://[A-Za-z0-9.\-]+(:\d{1,5})?(/\S*)?$";
    }
}
