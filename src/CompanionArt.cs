/*
 * Builds a binary index that locates UI sprites inside the client's texture archives, using a JSON
 * recipe embedded in the assembly, and keeps a JSON record of content hashes for files the
 * launcher generates. Build parses each archive, taken from pending replacement bytes or from
 * disk. It writes a header with each archive's name, length and hash, then one fixed-length record
 * per sprite giving its bounds, facing and the archive entry that holds its texture. Include adds
 * a rebuilt index to a set of pending writes whenever one of the archives is being replaced.
 * Refresh rebuilds the index from disk, swaps it in if it differs, and updates the hash record
 * through GeneratedFiles.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Cylerio {
    /// <summary>
    /// The embedded recipe: the texture archives in index order, and for each sprite its archive,
    /// texture name without .dds, x, y, width, height and facing.
    /// </summary>
    public sealed class CompanionArtRecipe {
        /// <summary>
        /// Build rejects the recipe unless this list equals Archives exactly and in order, so a
        /// sprite's archive path can be turned into its index byte.
        /// </summary>
        public List<string> archives;
        /// <summary>
        /// Each key becomes a sprite's 32-byte name, and each value must hold seven entries:
        /// archive path, texture name, x, y, width, height and facing.
        /// </summary>
        public Dictionary<string, object[]> sprites;
    }

    /// <summary>
    /// The launcher's record of the client files it generated, with the SHA-256 of each, in
    /// Mods/Launcher/generated.json.
    /// </summary>
    public static class GeneratedFiles {
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        static string RecordPath(string root) {
            return Path.Combine(root, "Mods", "Launcher", "generated.json");
        }
        static Dictionary<string, string> Read(string root) {
            string path = RecordPath(root);
            // A missing record file, or one that deserializes to null, yields an empty map, so
            // callers can always look up and add entries.
            return (File.Exists(path) ? Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : null)
                ?? new Dictionary<string, string>();
        }
        static string Hash(string root, string relative) {
            string path = Path.Combine(root, relative);
            // Returns null when the file is absent; Record stores that null, and Missing then
            // treats the entry as matching for as long as the file stays absent.
            return File.Exists(path) ? CustomQuests.Hash(File.ReadAllBytes(path)) : null;
        }
        public static bool Missing(string root, IEnumerable<string> paths) {
            Dictionary<string, string> saved = Read(root);
            string hash;
            // True when any path has no recorded entry or its current hash differs from the
            // recorded one, so edited, deleted and never-recorded files all count; an empty path
            // list gives false.
            return paths.Any(relative => !saved.TryGetValue(relative, out hash) || hash != Hash(root, relative));
        }
        public static void Record(string root, IEnumerable<string> paths) {
            Dictionary<string, string> saved = Read(root);
            foreach (string relative in paths) {
                // Merges into the existing record, overwriting only the given paths and keeping
                // every other entry.
                saved[relative] = Hash(root, relative);
            }
            Directory.CreateDirectory(Path.GetDirectoryName(RecordPath(root)));
            CustomQuests.SaveState(RecordPath(root), saved);
        }
    }

    public static class CompanionArt {
        public const string IndexPath = "bin64/AionUiArt.index";
        /// <summary>
        /// The order fixes each archive's index byte in sprite records and must match the recipe's
        /// archives list.
        /// </summary>
        static readonly string[] Archives = {
            "Textures/ui/ui.pak", "Textures/ui/skill_bg/skill_bg.pak"
        };
        public static bool Installed(string root) {
            return File.Exists(Path.Combine(root, IndexPath));
        }
        /// <summary>
        /// Writes text as ASCII zero-padded to exactly length bytes and requires at least one
        /// trailing zero; for example, "Textures/ui/ui.pak" (18 bytes) in a 64-byte field is
        /// followed by 46 zeros.
        /// </summary>
        static void Fixed(BinaryWriter writer, string text, int length) {
            byte[] encoded = System.Text.Encoding.ASCII.GetBytes(text);
            if (encoded.Length >= length) {
                throw new InvalidDataException("Companion artwork name is too long: " + text);
            }
            writer.Write(encoded);
            writer.Write(new byte[length - encoded.Length]);
        }
        /// <summary>
        /// An archive found in replacements is read from those bytes, and any other is read from
        /// disk, so the index matches the archives as they will be once pending writes land; null
        /// means disk only.
        /// </summary>
        public static byte[] Build(string root, IDictionary<string, byte[]> replacements) {
            CompanionArtRecipe recipe;
            using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Cylerio.CompanionArt.json")) {
                if (stream == null) {
                    throw new InvalidDataException("The companion artwork recipe is missing from the launcher.");
                }
                using (StreamReader reader = new StreamReader(stream)) {
                    recipe = new JavaScriptSerializer().Deserialize<CompanionArtRecipe>(reader.ReadToEnd());
                }
            }
            if (recipe == null || recipe.archives == null || !recipe.archives.SequenceEqual(Archives) || recipe.sprites == null || recipe.sprites.Count == 0 || recipe.sprites.Count > 256) {
                throw new InvalidDataException("Unsupported companion artwork recipe.");
            }
            Dictionary<string, byte[]> archiveBytes = new Dictionary<string, byte[]>();
            Dictionary<string, QuestPak> archives = new Dictionary<string, QuestPak>();
            Dictionary<string, byte[]> textures = new Dictionary<string, byte[]>();
            foreach (string relative in Archives) {
                byte[] data;
                if (replacements == null || !replacements.TryGetValue(relative, out data)) {
                    data = File.ReadAllBytes(Path.Combine(root, relative));
                }
                archiveBytes.Add(relative, data);
                archives.Add(relative, new QuestPak(data));
            }
            using (MemoryStream stream = new MemoryStream())
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                // Header layout: an 8-byte magic, a uint32 sprite count at offset 8 (Refresh reads
                // it there), then for each archive a 64-byte path, a uint64 length and the hash
                // bytes.
                writer.Write(System.Text.Encoding.ASCII.GetBytes("AIART001"));
                writer.Write((uint)recipe.sprites.Count);
                foreach (string relative in Archives) {
                    Fixed(writer, relative, 64);
                    writer.Write((ulong)archiveBytes[relative].LongLength);
                    string hash = CustomQuests.Hash(archiveBytes[relative]);
                    // Turns the hash string into raw bytes, two hex digits per byte, so "a3"
                    // becomes 0xA3.
                    for (int value = 0; value < hash.Length; value += 2) {
                        writer.Write(Convert.ToByte(hash.Substring(value, 2), 16));
                    }
                }
                foreach (KeyValuePair<string, object[]> entry in recipe.sprites) {
                    // Allows 1 to 31 lowercase letters, underscores or hyphens, which keeps every
                    // name short enough for its 32-byte field with a terminating zero.
                    if (!Regex.IsMatch(entry.Key, "^[a-z_-]{1,31}$")
                            || entry.Value.Length != 7) {
                        throw new InvalidDataException("Invalid companion sprite: " + entry.Key);
                    }
                    string archive = Convert.ToString(entry.Value[0]);
                    string texture = Convert.ToString(entry.Value[1]) + ".dds";
                    int archiveIndex = Array.IndexOf(Archives, archive);
                    int x = Convert.ToInt32(entry.Value[2]);
                    int y = Convert.ToInt32(entry.Value[3]);
                    int width = Convert.ToInt32(entry.Value[4]);
                    int height = Convert.ToInt32(entry.Value[5]);
                    int facing = Convert.ToInt32(entry.Value[6]);
                    // Each coordinate and size must fit the ushort it is written as, width and
                    // height must be positive, and facing may only be 0, 1 or 2.
                    if (archiveIndex < 0 || x < 0 || y < 0 || width <= 0 || height <= 0 || x > ushort.MaxValue || y > ushort.MaxValue || width > ushort.MaxValue || height > ushort.MaxValue || facing < 0 || facing > 2) {
                        throw new InvalidDataException("Unsupported companion sprite bounds: " + entry.Key);
                    }
                    QuestPak pak = archives[archive];
                    // The match ignores case, and the archive's own spelling of the name is used
                    // for reading and locating the entry.
                    string name = pak.Names.FirstOrDefault(value => string.Equals(value, texture, StringComparison.OrdinalIgnoreCase));
                    if (name == null) {
                        throw new InvalidDataException("Companion artwork texture is missing: " + texture);
                    }
                    string textureKey = archive + "/" + name;
                    byte[] source;
                    // Caches each texture by archive and name, so sprites that share one texture
                    // read it only once.
                    if (!textures.TryGetValue(textureKey, out source)) {
                        source = pak.Read(name);
                        textures.Add(textureKey, source);
                    }
                    // Checks the DDS header: at least 128 bytes, the "DDS " magic, height at
                    // offset 12 and width at offset 16. For example, x = 100 and width = 64 need a
                    // texture at least 164 pixels wide.
                    if (source.Length < 128 || System.Text.Encoding.ASCII.GetString(source, 0, 4) != "DDS " || x + width >
                            BitConverter.ToUInt32(source, 16) || y + height > BitConverter.ToUInt32(source, 12)) {
                        throw new InvalidDataException("Companion artwork has invalid DDS bounds: " + texture);
                    }
                    QuestPakLocation location = pak.Locate(name);
                    // Accepts only methods 0 and 8, with stored and compressed sizes of at most 16
                    // MiB each.
                    if ((location.Method != 0 && location.Method != 8) || location.Size > 16777216
                            || location.Compressed > 16777216) {
                        throw new InvalidDataException("Unsupported companion texture encoding: " + texture);
                    }
                    // Each record holds a 32-byte name, archive index, facing, four ushort bounds,
                    // the entry's method, offset, compressed size, size and CRC, and a ushort key
                    // length.
                    Fixed(writer, entry.Key, 32);
                    writer.Write((byte)archiveIndex);
                    writer.Write((byte)facing);
                    writer.Write((ushort)x);
                    writer.Write((ushort)y);
                    writer.Write((ushort)width);
                    writer.Write((ushort)height);
                    writer.Write(location.Method);
                    writer.Write(location.Offset);
                    writer.Write(location.Compressed);
                    writer.Write(location.Size);
                    writer.Write(location.Crc);
                    writer.Write((ushort)location.Key.Length);
                    writer.Write(location.Key);
                    // Pads the key to 32 bytes so that every record has the same length.
                    writer.Write(new byte[32 - location.Key.Length]);
                }
                return stream.ToArray();
            }
        }
        public static void Include(string root, Dictionary<string, byte[]> writes) {
            // Runs only when an index is already installed and writes replaces at least one
            // archive; Build then reads the pending bytes, and Add throws if writes already holds
            // the index path.
            if (Installed(root) && Archives.Any(writes.ContainsKey)) {
                writes.Add(IndexPath, Build(root, writes));
            }
        }
        public static string Refresh(string root) {
            if (!Installed(root)) {
                return "Companion artwork index is not installed.";
            }
            string path = Path.Combine(root, IndexPath);
            byte[] current = File.ReadAllBytes(path);
            // Passing null makes Build read both archives from disk.
            byte[] unchanged = Build(root, null);
            if (current.SequenceEqual(unchanged)) {
                // When the index is already current, the hash record is rewritten only if it is
                // missing or stale.
                if (GeneratedFiles.Missing(root, new[] { IndexPath })) {
                    GeneratedFiles.Record(root, new[] { IndexPath });
                }
                return "Companion artwork verified (" + BitConverter.ToUInt32(unchanged, 8) + " sprites).";
            }
            // The new index goes to a side file that is read back and compared, and the current
            // index is checked for changes since it was read, before File.Replace swaps the side
            // file in. The finally block deletes any leftover side file when a step fails.
            string changed = path + ".new";
            try {
                File.WriteAllBytes(changed, unchanged);
                if (!File.ReadAllBytes(changed).SequenceEqual(unchanged) ||
                        !File.ReadAllBytes(path).SequenceEqual(current)) {
                    throw new IOException("Companion artwork index changed during preparation.");
                }
                File.Replace(changed, path, null);
            } finally {
                if (File.Exists(changed)) {
                    File.Delete(changed);
                }
            }
            GeneratedFiles.Record(root, new[] { IndexPath });
            return "Companion artwork index refreshed for the current client archives.";
        }
    }
}
