namespace App.Strings
{
    /// <summary>The texts of the start: the add-in's gate, its Excel events and the task pane.</summary>
    internal static partial class StringTable
    {
        // The licence feature that covers the add-in, for the gate and for the panes.
        public static string LicenseScope() => "excel-addin";
        public static string TokenAudience() => LicenseScope();

        // Excel events.
        public static string MessageCaption() => "Zendabex";
        public static string SaveBlockedMessage() => "Zendabex is still working on this workbook. Save it again once the operation has finished.";
        public static string SaveFailedPrefix() => "The Zendabex project could not be saved into the workbook: ";
        public static string CloseBlockedMessage() => "Zendabex is still working on this workbook. Close it once the operation has finished.";
        public static string UnhandledExceptionPrefix() => "Unhandled exception, terminating: ";

        // The task pane.
        public static string PaneTitle() => "Zendabex";
        public static string NoActiveWindow() => "Open a workbook first.";
        public static string SelectionUpdateFailed() => "Zendabex: updating the pane for the selection failed: ";
    }
}
