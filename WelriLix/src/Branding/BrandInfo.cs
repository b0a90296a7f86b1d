namespace WelriLix.Branding
{
    /// <summary>The product's names, folders, icon and LANDAVEL API defaults.</summary>
    public static class BrandInfo
    {
        public const string AppName = "WelriLix";
        public const string CompanyName = "VelbeTia";
        public const string TimingSystemName = "VelbeTia Timing System";
        public const string Website = "velbetia.example";
        public const string Copyright = "© VelbeTia. All rights reserved.";

        /// <summary>Folder under Documents that holds the event database.</summary>
        public const string DataFolderName = "WelriLix";

        /// <summary>Folder under LocalAppData for settings, logs and outboxes.</summary>
        public const string ConfigFolderName = "WelriLix";

        /// <summary>This brand ships the LANDAVEL API (event import and run push).</summary>
        public const bool HasApi = true;
        public const string ApiBaseUrl = "https://api.landavel.example/";
        public const string ApiKey = "";
        public const string ApiRaceTypeId = "";

        public const string IconColor1 = "#C62828";
        public const string IconLetter1 = "W";
        public const string IconLetter2 = "L";

        /// <summary>"#RRGGBB" or "#AARRGGBB" to a colour; throws on anything else.</summary>
        public static System.Windows.Media.Color ParseColor(string hex)
            => (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex);
    }
}
