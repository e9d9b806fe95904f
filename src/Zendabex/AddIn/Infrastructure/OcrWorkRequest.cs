using System.Collections.Generic;

namespace Zendabex.AddIn.Infrastructure
{
    /// <summary>
    /// One OCR operation passed to the isolated worker as an XML work file.
    /// </summary>
    public sealed class OcrWorkRequest
    {
        public string Source { get; set; }
        /// <summary>
        /// Defaults select page 1 and the full unit region when the caller sets only Source.
        /// </summary>
        public int PageNumber { get; set; } = 1;
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; } = 1f;
        public float Height { get; set; } = 1f;
        public bool Table { get; set; }
        /// <summary>
        /// Starts empty, so the page-marker check in the client never sees a null list.
        /// </summary>
        public List<int> Pages { get; set; } = new List<int>();
    }

    /// <summary>
    /// The worker's reply for a batched request: one record per requested page,
    /// in request order.
    /// </summary>
    public sealed class OcrBatchResult
    {
        /// <summary>
        /// Starts empty, but deserialization can still leave it null, which the client checks.
        /// </summary>
        public List<Zendabex.Core.Models.PageTextRecord> Pages { get; set; } = new List<Zendabex.Core.Models.PageTextRecord>();
    }
}
