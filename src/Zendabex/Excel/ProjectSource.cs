namespace ZendaBex.Excel {
    using System;
    using System.IO;
    using System.Linq;
    using System.Security.Cryptography;
    using System.Xml.Serialization;
    using App.Strings;
    using Licensing;
    using Microsoft.Office.Core;
    using Zendabex.Core.Models;
    using Zendabex.Core.Services;
    using Excel = Microsoft.Office.Interop.Excel;

    /// <summary>The workbook's custom XML parts, one part per namespace.</summary>
    internal sealed class CustomXmlPartStore : IDisposable {
        private Excel.Workbook workbook;

        public CustomXmlPartStore(Excel.Workbook workbook) { this.workbook = workbook; }

        /// <summary>The XML of the part in the namespace, or null when the workbook has none.</summary>
        public string Read(string namespaceUri) =>
            workbook.CustomXMLParts.SelectByNamespace(namespaceUri).Cast<CustomXMLPart>().Select(part => part.XML).FirstOrDefault();

        /// <summary>
        /// The new part is added before the old ones are deleted, so a failed write leaves the
        /// previous project in the workbook.
        /// </summary>
        public void Write(string namespaceUri, string xml) {
            var previous = workbook.CustomXMLParts.SelectByNamespace(namespaceUri).Cast<CustomXMLPart>().ToList();
            workbook.CustomXMLParts.Add(xml);
            foreach (var part in previous) part.Delete();
        }

        public void Dispose() { workbook = null; }
    }

    /// <summary>
    /// The project embedded in the workbook: a manifest of the store's files (state, documents,
    /// page indexes), each held as base64 chunks with its length and SHA-256.
    /// </summary>
    internal sealed class ProjectSource {
        private const int ChunkLength = 1 << 20;
        private static readonly XmlSerializer serializer = new XmlSerializer(typeof(PortableManifest), StringTable.ProjectPartNamespace());
        private readonly CustomXmlPartStore parts;

        public ProjectSource(CustomXmlPartStore parts) { this.parts = parts; }

        public bool HasProject() => parts.Read(StringTable.ProjectPartNamespace()) != null;

        private PortableManifest ReadManifest() {
            using (var reader = new StringReader(parts.Read(StringTable.ProjectPartNamespace())))
                return (PortableManifest)serializer.Deserialize(reader);
        }

        /// <summary>Writes the embedded files into the empty store and loads its project.</summary>
        public ProjectState Load(ProjectFileStore store) {
            foreach (var file in ReadManifest().Files) {
                var path = PortableProjectStore.CombineSafePath(store.RootDirectory, file.Path);
                var data = Convert.FromBase64String(string.Concat(file.Parts));
                if (data.Length != file.Length || Hash(data) != file.Hash) throw new InvalidDataException(StringTable.ProjectPartDamaged() + file.Path);
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, data);
            }
            return store.LoadProject(null);
        }

        public void Save(ProjectFileStore store, ProjectState state) {
            var manifest = new PortableManifest { Generation = HasProject() ? ReadManifest().Generation + 1 : 1, Metadata = state.ProjectId };
            Add(manifest, store, store.StateFilePath);
            foreach (var document in state.Documents) {
                Add(manifest, store, store.EnsureDocumentFile(document));
                if (!string.IsNullOrEmpty(document.IndexKey) && File.Exists(store.GetPagePath(document.IndexKey))) Add(manifest, store, store.GetPagePath(document.IndexKey));
            }
            using (var writer = new StringWriter()) {
                serializer.Serialize(writer, manifest);
                parts.Write(StringTable.ProjectPartNamespace(), writer.ToString());
            }
        }

        private static void Add(PortableManifest manifest, ProjectFileStore store, string path) {
            var data = File.ReadAllBytes(path);
            var text = Convert.ToBase64String(data);
            var file = new PortableFile {
                Path = path.Substring(store.RootDirectory.TrimEnd(Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/'),
                Hash = Hash(data),
                Length = data.Length
            };
            for (int start = 0; start < text.Length; start += ChunkLength) file.Parts.Add(text.Substring(start, Math.Min(ChunkLength, text.Length - start)));
            manifest.Files.Add(file);
        }

        private static string Hash(byte[] data) {
            using (var sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(data)).Replace(StringTable.GetString20(), string.Empty);
        }
    }
}
