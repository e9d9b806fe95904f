namespace App.Dialogs
{
    /// <summary>Messages of the OCR engine that the worker reports.</summary>
    internal static class Application_Strings
    {
        public static string Ocr_LoadFailed => "The OCR engine could not be loaded.";
    }
}
