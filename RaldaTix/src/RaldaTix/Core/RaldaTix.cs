/*
 * Saves and loads a project document either as a zip archive or from a folder, and copies its
 * photo assets into a local assets directory. Each save writes to a randomly named temporary file
 * beside the target and then replaces or moves it into place. The temporary file is deleted in a
 * finally block if it is still there. Asset names must pass SafeAsset and Source before any asset
 * file is read. DesktopLayout chooses a tabbed layout from DPI-scaled width and finds an unused
 * project path.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace RaldaTix.Core {
    public static class Store {
        public static bool SafeAsset(string name) {
            // Accepts only names under 100 characters that contain no slash, backslash or colon,
            // and whose name without its extension parses as a GUID. For example, "a.jpg" fails
            // because "a" is not a GUID.
            return !string.IsNullOrEmpty(name) && name.Length < 100 && name.IndexOfAny(new[] { '/', '\\', ':' }) < 0 && name != "." && name != ".." && Guid.TryParse(Path.GetFileNameWithoutExtension(name), out _);
        }
        public static void AtomicWrite(string path, byte[] bytes) {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // The random suffix keeps concurrent writes to one path apart, and CreateNew throws
            // rather than overwrite a leftover stage file.
            var stage = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                using (var stream = new FileStream(stage, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                    stream.Write(bytes, 0, bytes.Length);
                    // Flush(true) pushes the bytes to disk before the rename, so the committed
                    // file does not point at unwritten data.
                    stream.Flush(true);
                }
                Commit(stage, path);
            } finally {
                // After a successful commit the stage file is gone, so this cleanup only acts when
                // a step failed.
                if (File.Exists(stage)) File.Delete(stage);
            }
        }
        private static void Commit(string stage, string path) {
            // File.Replace needs an existing target, so a first save uses Move instead. The null
            // argument skips the backup copy.
            if (File.Exists(path)) File.Replace(stage, path, null);
            else File.Move(stage, path);
        }
        public static void Save(Document document, string assets, string destination) {
            document.Validate();
            var stage = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                // The archive is opened with leaveOpen set to true, so the stream survives the
                // archive's Dispose and can still be flushed.
                using (var output = new FileStream(stage, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None))
                using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true)) {
                    using (var metadata = archive.CreateEntry("project.json").Open()) {
                        var bytes = Codec.Bytes(document);
                        metadata.Write(bytes, 0, bytes.Length);
                    }
                    foreach (var photo in document.photos) {
                        // A missing, oversized or reparse-point asset throws here, which aborts
                        // the save and lets the finally block remove the stage file.
                        var source = Source(assets, photo.asset);
                        // Assets are stored uncompressed under "Assets/", the same key that Open
                        // looks up.
                        var entry = archive.CreateEntry("Assets/" + photo.asset, CompressionLevel.NoCompression);
                        using (var input = File.OpenRead(source))
                        using (var entryStream = entry.Open())
                            input.CopyTo(entryStream);
                    }
                    // The archive writes its central directory when it is disposed, so that
                    // comes before the file is flushed to disk.
                    archive.Dispose();
                    output.Flush(true);
                }
                Commit(stage, destination);
            } finally { if (File.Exists(stage)) File.Delete(stage); }
        }
        public static string Source(string assets, string name) {
            if (!SafeAsset(name)) throw new InvalidDataException("Geçersiz görsel yolu.");
            var path = Path.Combine(assets, name);
            var info = new FileInfo(path);
            // The limit is 20 MiB (20,971,520 bytes). Reparse points are refused so that a link
            // cannot redirect the read.
            if (!info.Exists || info.Length > 20 * 1024 * 1024L || (info.Attributes & FileAttributes.ReparsePoint) != 0)
                throw new InvalidDataException("Asıl görsel bulunamadı veya boyutu geçersiz.");
            return path;
        }
        public static Document Open(string source, string assets) {
            Directory.CreateDirectory(assets);
            // In the folder form, each asset is copied from the folder's Assets subdirectory with
            // overwrite off, so an existing file of the same name throws.
            if (Directory.Exists(source)) {
                var document = Codec.Read<Document>(File.ReadAllBytes(Path.Combine(source, "project.json")));
                document.Validate();
                foreach (var photo in document.photos)
                    File.Copy(Source(Path.Combine(source, "Assets"), photo.asset), Path.Combine(assets, photo.asset), false);
                return document;
            }
            using (var input = File.OpenRead(source))
            using (var archive = new ZipArchive(input, ZipArchiveMode.Read)) {
                // Names are grouped case-insensitively, so "Assets/A.jpg" and "assets/a.jpg" count
                // as duplicates, and any group of more than one entry rejects the archive.
                var entries = archive.Entries.GroupBy(e => e.FullName, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.ToList(), StringComparer.OrdinalIgnoreCase);
                if (entries.Any(e => e.Value.Count != 1) || !entries.ContainsKey("project.json")) throw new InvalidDataException("Geçersiz proje arşivi.");
                var document = Codec.Read<Document>(ReadEntry(entries["project.json"][0], 2 * 1024 * 1024));
                document.Validate();
                foreach (var photo in document.photos) {
                    var key = "Assets/" + photo.asset;
                    if (!entries.ContainsKey(key)) throw new InvalidDataException("Projede asıl görsel eksik.");
                    // Unlike the folder branch, WriteAllBytes overwrites an asset file that
                    // already exists.
                    File.WriteAllBytes(Path.Combine(assets, photo.asset), ReadEntry(entries[key][0], 20 * 1024 * 1024));
                }
                return document;
            }
        }
        private static byte[] ReadEntry(ZipArchiveEntry e, int limit) {
            // Length is the size the entry declares. The loop also counts the bytes actually read,
            // so data longer than that declared size still stops at the limit.
            if (e.Length > limit) throw new InvalidDataException("Proje dosyası çok büyük.");
            using (var input = e.Open())
            using (var output = new MemoryStream()) {
                var buffer = new byte[64 * 1024]; int n;
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) { if (output.Length + n > limit) throw new InvalidDataException("Proje dosyası çok büyük."); output.Write(buffer, 0, n); }
                return output.ToArray();
            }
        }
    }

    public static class DesktopLayout {
        public const int CompactWidth = 980;
        /// <summary>
        /// For example, 1960 physical pixels at 192 dpi gives a scale of 2 and a width of 980,
        /// which is not below 980, so no tabs are used. Math.Max keeps the scale at 1 or more, so a
        /// dpi of 0 never divides by zero.
        /// </summary>
        public static bool UseTabs(int physicalWidth, float dpi) { return physicalWidth / Math.Max(1, dpi / 96) < CompactWidth; }
        public static string NewProjectPath(string directory, string title) {
            // Characters that are not allowed in file names become '-', so the title can be used
            // as a file name.
            var name = title; foreach (var c in Path.GetInvalidFileNameChars()) name = name.Replace(c, '-');
            var path = Path.Combine(directory, name + ".raldatix");
            // Numbering starts at 2, so the second project becomes "name (2).raldatix"; existing
            // folders also count as taken.
            for (var i = 2; File.Exists(path) || Directory.Exists(path); i++) path = Path.Combine(directory, name + " (" + i + ").raldatix");
            return path;
        }
    }
}
