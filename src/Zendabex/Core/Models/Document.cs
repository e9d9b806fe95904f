using System;
using System.Collections.Generic;
using System.Xml.Serialization;

namespace Zendabex.Core.Models
{
    /// <summary>
    /// One imported document. Its page text is kept in a separate index file and loaded on demand
    /// through PageLoader; ReleaseIndex drops it from memory again.
    /// </summary>
    public sealed class DocumentRecord
    {
        private List<PageTextRecord> indexedPages;

        public string Id { get; set; }
        public string OriginalName { get; set; }
        public string RelativePath { get; set; }
        /// <summary>SHA-256 of the stored file as 64 hex characters.</summary>
        public string Sha256 { get; set; }
        public long ByteLength { get; set; }
        public DateTime AddedAtUtc { get; set; }
        public DateTime LastImportedAtUtc { get; set; }
        public string OriginalSourceName { get; set; }
        public string OriginalSourceHash { get; set; }
        public List<string> Categories { get; set; } = new List<string>();
        public List<DocumentComment> Comments { get; set; } = new List<DocumentComment>();
        public int PageCount { get; set; }
        public string IndexKey { get; set; }
        public bool IndexComplete { get; set; }
        public string IndexError { get; set; }
        public string TestReference { get; set; }
        public int ReferenceNumber { get; set; }

        /// <summary>The name shown to the user: the imported file's name.</summary>
        public string DisplayName => OriginalName;

        /// <summary>Loads the pages from the index file; set by the project store.</summary>
        [XmlIgnore]
        public Func<List<PageTextRecord>> PageLoader { get; set; }

        /// <summary>True while the pages in memory differ from the saved index file.</summary>
        [XmlIgnore]
        public bool IndexDirty { get; private set; }

        /// <summary>
        /// The page text. A getter without pages in memory loads them through PageLoader; setting
        /// new pages marks the index dirty until the store saves it.
        /// </summary>
        public List<PageTextRecord> IndexedPages
        {
            get
            {
                if (indexedPages == null)
                {
                    indexedPages = PageLoader?.Invoke() ?? new List<PageTextRecord>();
                }

                return indexedPages;
            }
            set
            {
                indexedPages = value;
                IndexDirty = true;
            }
        }

        public void MarkIndexSaved() { IndexDirty = false; }

        /// <summary>Drops the pages from memory when they can be loaded again and hold no unsaved change.</summary>
        public void ReleaseIndex()
        {
            if (!IndexDirty && PageLoader != null)
            {
                indexedPages = null;
            }
        }
    }

    /// <summary>A text box on a page; position and size are fractions 0..1 of the page.</summary>
    public sealed class DocumentComment
    {
        public string Id { get; set; }
        public int PageNumber { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public string Text { get; set; }
        public double FontSize { get; set; }
    }

    /// <summary>The text of one page with its words.</summary>
    public sealed class PageTextRecord
    {
        public int PageNumber { get; set; }
        public string Text { get; set; }
        public float Confidence { get; set; }
        public List<WordRecord> Words { get; set; } = new List<WordRecord>();
    }

    /// <summary>One word of a page; position and size are fractions 0..1 of the page.</summary>
    public sealed class WordRecord
    {
        public string Text { get; set; }
        public int Line { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>0..1, or -1 where the source gives none.</summary>
        public float Confidence { get; set; }
    }

    /// <summary>
    /// A search or matching hit on a page. The box is set only when HasLocation is true; Fields
    /// holds one hit per searched value where several were matched together.
    /// </summary>
    public sealed class MatchCandidate
    {
        public string DocumentId { get; set; }
        public int PageNumber { get; set; }
        public string Evidence { get; set; }
        public double Score { get; set; }
        public bool IsExact { get; set; }
        public bool IsPartial { get; set; }
        public bool HasLocation { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        public List<MatchCandidate> Fields { get; set; }
    }
}
