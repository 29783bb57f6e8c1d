namespace gardaNix.Properties
{
    /// <summary>
    /// The tray icons, embedded from Assets: fav while connected, fav_gray while disconnected.
    /// </summary>
    internal static class Resources
    {
        internal static System.Drawing.Icon fav => icon("fav.ico");
        internal static System.Drawing.Icon fav_gray => icon("fav_gray.ico");

        private static System.Drawing.Icon icon(string name)
        {
            return new System.Drawing.Icon(typeof(Resources).Assembly.GetManifestResourceStream("gardaNix.Assets." + name));
        }
    }
}
