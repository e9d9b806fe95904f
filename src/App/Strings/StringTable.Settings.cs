/*
 * Returns the fixed texts of the settings window as constant strings: its title, section and
 * button names, field labels, one validation message and the three index modes.
 */
namespace App.Strings
{
    // The settings window (HostWindow, SettingsPanel).
    internal static partial class StringTable
    {
        public static string LookupString284() => "Settings";
        public static string SettingsAppearanceSection() => "Appearance";
        public static string SettingsSetupSection() => "Setup";
        public static string SettingsOperationsSection() => "Operations";
        public static string SettingsCloseButton() => "Close";
        public static string SettingsSnipTypeLabel() => "Snip type for new snips";
        public static string SettingsPaletteLabel() => "Snip colours";
        public static string SettingsMarkedCommentLabel() => "Marked comment";
        public static string SettingsChangeColorButton() => "Change…";
        public static string SettingsOcrEngineLabel() => "OCR engine";
        /// <summary>
        /// The label's own example, eng+deu, is the form SettingsLanguageInvalid asks for: codes of
        /// letters joined by "+".
        /// </summary>
        public static string SettingsOcrLanguageLabel() => "OCR languages (codes joined with +, e.g. eng+deu)";
        public static string SettingsLanguageInvalid() => "Enter language codes of letters, joined with +.";
        public static string SettingsOrientationLabel() => "Text orientation";
        public static string SettingsIndexAfterImportLabel() => "Index documents after import";
        public static string SettingsIndexModeLabel() => "Indexing of documents already indexed";

        // Index modes, as saved in the settings and compared by the indexing command.
        public static string DefaultIndexMode() => "Skip when a page has text";
        public static string SkipIndexedMode() => "Skip indexed documents";
        public static string ReindexAllMode() => "Index again";
    }
}
