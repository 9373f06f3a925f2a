namespace CharTracker.Properties
{
    /// <summary>
    /// The user's settings (Settings.settings): layout choices, window placement and start-up tips.
    /// </summary>
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase
    {
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));

        public static Settings Default
        {
            get { return defaultInstance; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool OverrideFileLayout
        {
            get { return ((bool)(this["OverrideFileLayout"])); }
            set { this["OverrideFileLayout"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DefaultLayout
        {
            get { return ((string)(this["DefaultLayout"])); }
            set { this["DefaultLayout"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.SettingsSerializeAs(global::System.Configuration.SettingsSerializeAs.Xml)]
        public global::CharTracker.WINDOWPLACEMENT WindowPlacement
        {
            get { return ((global::CharTracker.WINDOWPLACEMENT)(this["WindowPlacement"])); }
            set { this["WindowPlacement"] = value; }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool TipsWindow
        {
            get { return ((bool)(this["TipsWindow"])); }
            set { this["TipsWindow"] = value; }
        }
    }
}
