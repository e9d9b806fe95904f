using System;
using System.Collections.Generic;
using System.Linq;
using Zendabex.Core.Models;

namespace Licensing
{
    /// <summary>
    /// Document folders (categories): paths whose parts are joined by <see cref="Separator"/>. The
    /// static members read them; an instance edits them and saves the project through its store.
    /// </summary>
    public sealed class CategoryLookup
    {
        public const string Separator = "/";
        private readonly ProjectFileStore store;

        public CategoryLookup(ProjectFileStore store)
        {
            this.store = store ?? throw new ArgumentNullException(nameof(store));
        }

        /// <summary>True when the document's category is the category itself or lies below it, ignoring case.</summary>
        public static bool IsInCategory(string documentCategory, string category)
        {
            if (documentCategory == null || category == null) return false;
            return string.Equals(documentCategory, category, StringComparison.OrdinalIgnoreCase) ||
                documentCategory.StartsWith(category + Separator, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The part before the last separator; "" for a top-level folder.</summary>
        public static string GetParent(string path)
        {
            int index = (path ?? string.Empty).LastIndexOf(Separator, StringComparison.Ordinal);
            return index < 0 ? string.Empty : path.Substring(0, index);
        }

        /// <summary>
        /// Every folder of the project and of its documents, with their parents, each once
        /// (ignoring case); a parent always comes before its children.
        /// </summary>
        public static IEnumerable<string> GetCategories(ProjectState state)
        {
            var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var path in state.Folders.Concat(state.Documents.SelectMany(d => d.Categories)).Where(p => !string.IsNullOrWhiteSpace(p)))
            {
                for (var current = path; current.Length > 0; current = GetParent(current)) paths.Add(current);
            }

            return paths.OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToList();
        }

        public void CreateFolder(ProjectState state, string parent, string name)
        {
            var path = Combine(parent, name);
            Change(state, () => { if (!state.Folders.Contains(path, StringComparer.OrdinalIgnoreCase)) state.Folders.Add(path); });
        }

        /// <summary>Renames the folder and moves its subfolders and its documents along.</summary>
        public void RenameFolder(ProjectState state, string path, string newName)
        {
            var renamed = Combine(GetParent(path), newName);
            Func<string, string> rename = p => IsInCategory(p, path) ? renamed + p.Substring(path.Length) : p;
            Change(state, () =>
            {
                state.Folders = state.Folders.Select(rename).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
                foreach (var document in state.Documents) document.Categories = document.Categories.Select(rename).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            });
        }

        /// <summary>Removes the folder and its subfolders; their documents lose those categories.</summary>
        public void DeleteFolder(ProjectState state, string path)
        {
            Change(state, () =>
            {
                state.Folders = state.Folders.Where(p => !IsInCategory(p, path)).ToList();
                foreach (var document in state.Documents) document.Categories = document.Categories.Where(c => !IsInCategory(c, path)).ToList();
            });
        }

        /// <summary>Puts the documents into the folder, replacing their categories; "" leaves them uncategorised.</summary>
        public void MoveDocuments(ProjectState state, IEnumerable<string> documentIds, string folder)
        {
            var ids = new HashSet<string>(documentIds);
            Change(state, () =>
            {
                foreach (var document in state.Documents.Where(d => ids.Contains(d.Id)))
                    document.Categories = string.IsNullOrEmpty(folder) ? new List<string>() : new List<string> { folder };
            });
        }

        private static string Combine(string parent, string name)
        {
            name = (name ?? string.Empty).Trim();
            if (name.Length == 0 || name.Contains(Separator))
                throw new ArgumentException("A folder name must not be blank or contain \"" + Separator + "\".");
            return string.IsNullOrEmpty(parent) ? name : parent + Separator + name;
        }

        /// <summary>Applies the change and saves; a failed save puts the folders and categories back.</summary>
        private void Change(ProjectState state, Action change)
        {
            var folders = state.Folders.ToList();
            var categories = state.Documents.Select(d => Tuple.Create(d, d.Categories.ToList())).ToList();
            change();
            try
            {
                store.SaveProject(state, true);
            }
            catch
            {
                state.Folders = folders;
                foreach (var saved in categories) saved.Item1.Categories = saved.Item2;
                throw;
            }
        }
    }
}
