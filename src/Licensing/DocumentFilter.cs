/*
 * Selects a project's documents that pass an optional id set and an optional category test,
 * keeping their original order.
 */
using System.Collections.Generic;
using System.Linq;
using Zendabex.Core.Models;

namespace Licensing
{
    public static class DocumentFilter
    {
        public static List<DocumentRecord> FilterDocuments(ProjectState state, string category, IEnumerable<string> documentIds = null)
        {
            var allowedIds = documentIds == null ? null : new HashSet<string>(documentIds);
            return state.Documents
                .Where(document => (allowedIds == null || allowedIds.Contains(document.Id)) &&
                    (category == null || (category.Length == 0
                        ? document.Categories.Count == 0
                        : document.Categories.Any(documentCategory => CategoryLookup.IsInCategory(documentCategory, category)))))
                .ToList();
        }
    }
}
