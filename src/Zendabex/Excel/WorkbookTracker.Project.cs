namespace ZendaBex.Excel {
    using Licensing;

    /// <summary>The tracker's parts of the attached project; see WorkbookTracker.cs.</summary>
    internal sealed partial class WorkbookTracker {
        private ProjectFileStore archive;
        private SnipMapper mapper;
        private SnipEditor writer;
        private DocumentMatcher matcher;
        private CustomXmlPartStore partStore;
        private ProjectSource projectSource;
    }

    /// <summary>The snips of the store a tracker has attached.</summary>
    internal sealed class SnipMapper {
        private readonly ProjectFileStore store;

        public SnipMapper(ProjectFileStore store) { this.store = store; }
    }
}
