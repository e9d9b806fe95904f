using System;

namespace ZendaBex.Excel {
    /// <summary>
    /// Same shape as the selection arguments: two sheet and range picks and the header flag.
    /// </summary>
    internal sealed class ConfirmEventArgs : EventArgs {
        public ConfirmEventArgs() { }
        public string SourceSheet { get; set; }
        public string SourceRange { get; set; }
        public string TargetSheet { get; set; }
        public string TargetRange { get; set; }
        public bool IncludeHeaders { get; set; }
    }
}
