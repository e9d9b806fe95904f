using System;

namespace Licensing
{
    /// <summary>Document folders (categories) are paths whose parts are joined by <see cref="Separator"/>.</summary>
    public static class CategoryManager
    {
        public const string Separator = "/";

        /// <summary>True when the document's category is the category itself or lies below it, ignoring case.</summary>
        public static bool IsSameOrDescendant(string documentCategory, string category)
        {
            if (documentCategory == null || category == null) return false;
            return string.Equals(documentCategory, category, StringComparison.OrdinalIgnoreCase) ||
                documentCategory.StartsWith(category + Separator, StringComparison.OrdinalIgnoreCase);
        }
    }
}
