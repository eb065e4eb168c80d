/*
 * Installs custom quest packages from Mods/CustomQuests/Quests into the client's quest archive and
 * English text archive, and keeps a JSON record of every record it owns so later runs can tell its
 * own edits from outside changes. Sync hashes all package inputs and returns early when that hash
 * and the archives' sizes and write times match the saved state. Otherwise it decodes the
 * archives' binary XML with QuestBinaryXml and merges each package's quest, registration, titles,
 * dialogue and monster rows, checking each record against the fingerprint stored for it. Changed
 * archives are rebuilt, backed up outside the client, written with read-back checks and restored
 * on failure, and the state file is saved only after that. With adopt set, Sync records ownership
 * of installed data that already matches the packages, and throws before writing any archive.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using System.Xml;
using System.Xml.Linq;

namespace Cylerio {
    /// <summary>
    /// Mutable holder of five numeric fields and a key byte array, with no behavior of its own.
    /// </summary>
    public sealed class QuestPakLocation { public uint Offset, Compressed, Size, Crc; public ushort Method; public byte[] Key; }

    /// <summary>
    /// Every method except Sync, DecodeHtml, EncodeHtml, SaveState and Hash is a helper for one
    /// Sync run, and these helpers share no static state between runs.
    /// </summary>
    public static class CustomQuests {
        /// <summary>
        /// Every package must contain all six files: InputHash reads each one, so a missing file
        /// throws before anything is decoded; the array order also fixes the order of the hashed
        /// manifest.
        /// </summary>
        private static readonly string[] Inputs = new[]{ "quest.json", "quest.xml", "registration.xml", "strings.xml", "dialog.html", "quest_script_monster.csv" };
        /// <summary>
        /// No byte order mark on write, and invalid UTF-8 throws instead of being replaced, so
        /// damaged package text fails loudly.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Raises the serializer's JSON size limit to 16 MiB for the state, settings and package
        /// files.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };
        /// <summary>
        /// Both archive paths are relative to the client root and double as keys in the state's
        /// Archives map and as relative paths inside each backup folder.
        /// </summary>
        private const string QuestArchive = "Data/Quest/Quest.pak";
        private const string EnglishArchive = "L10N/enu/data/data.pak";

        /// <summary>
        /// Resolves where archive backups go: the default is Control/Backups/CustomQuests beside
        /// the client root.
        /// </summary>
        private static string BackupRootFor(string root, string configured) {
            string def = Path.GetFullPath(Path.Combine(root, "..", "Control", "Backups", "CustomQuests"));
            if (String.IsNullOrWhiteSpace(configured)) return def;
            // A relative configured path is resolved against the client root's parent, the same
            // base as the default.
            string candidate = Path.GetFullPath(Path.IsPathRooted(configured) ? configured : Path.Combine(root, "..", configured));
            string drive = Path.GetPathRoot(candidate);
            // A configured path on a drive or share root that does not exist falls back to the
            // default rather than failing.
            return !String.IsNullOrEmpty(drive) && Directory.Exists(drive) ? candidate : def;
        }

        /// <summary>
        /// Returns 64 lowercase hex characters, so state, receipts and checks compare hashes as
        /// plain strings.
        /// </summary>
        public static string Hash(byte[] bytes) { using (SHA256 h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(bytes)).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Hashes the unformatted serialization, so any change in names, attributes, values or
        /// child order changes the fingerprint.
        /// </summary>
        private static string Fingerprint(XElement node) { return Hash(Utf8.GetBytes(node.ToString(SaveOptions.DisableFormatting))); }
        /// <summary>
        /// DTDs are refused and no external resolver is used; whitespace-only text is dropped so
        /// indentation in package files does not count as content.
        /// </summary>
        private static XElement Xml(string text) { using (XmlReader reader = XmlReader.Create(new StringReader(text), new XmlReaderSettings{ DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, IgnoreWhitespace = true })) return XElement.Load(reader); }
        private static string Read(string path) { return File.ReadAllText(path, Utf8); }
        /// <summary>
        /// Treats a missing, empty or whitespace-only child element as an error naming the field.
        /// </summary>
        private static string Required(XElement node, string field) { string value = (string)node.Element(field); if (String.IsNullOrWhiteSpace(value)) throw new InvalidDataException("Custom quest is missing " + field + "."); return value; }

        /// <summary>
        /// Walks subfolders in case-insensitive name order so the package list, and therefore the
        /// input hash, is stable; a folder holding quest.json is a package and is not searched
        /// further.
        /// </summary>
        private static List<string> Packages(string root) {
            var found = new List<string>();
            foreach (string child in Directory.GetDirectories(root).OrderBy(x => x, StringComparer.OrdinalIgnoreCase))
                if ((File.GetAttributes(child) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Custom quest folders cannot be directory links.");
                else if (File.Exists(Path.Combine(child, "quest.json"))) found.Add(child); else found.AddRange(Packages(child));
            return found;
        }

        /// <summary>
        /// Builds a manifest of one line of relative path with forward slashes and one line of
        /// content hash per input file, then hashes the manifest, so editing, adding, removing or
        /// moving a package changes the result.
        /// </summary>
        private static string InputHash(string folder, List<string> packages) {
            var sb = new StringBuilder();
            foreach (string package in packages) foreach (string input in Inputs) { string path = Path.Combine(package, input); sb.Append(path.Substring(folder.Length).Replace('\\', '/')).Append('\n').Append(Hash(File.ReadAllBytes(path))).Append('\n'); }
            return Hash(Utf8.GetBytes(sb.ToString()));
        }

        /// <summary>
        /// Compares only each archive's length and last-write time in ticks against the stamps
        /// saved by the last run; a missing stamp or missing file counts as changed.
        /// </summary>
        private static bool Current(string root, QuestInstallState state) {
            foreach (string name in new[]{ QuestArchive, EnglishArchive }) { FileInfo file = new FileInfo(Path.Combine(root, name)); QuestStamp stamp; if (!state.Archives.TryGetValue(name, out stamp) || !file.Exists || file.Length != stamp.Length || file.LastWriteTimeUtc.Ticks != stamp.Ticks) return false; }
            return true;
        }

        /// <summary>
        /// A key already owned must still hold the fingerprint recorded last time, otherwise data
        /// changed outside its folder. An unowned key may only be new (actual null), except in
        /// adopt mode, where existing unowned data is accepted.
        /// </summary>
        private static void Expect(QuestInstallState state, string key, string actual, bool adopt) {
            string owned; if (state.Owned.TryGetValue(key, out owned)) { if (owned != actual) throw new InvalidDataException("Installed custom quest data changed outside its folder: " + key + ". Reconcile the newer data before loading it."); }
            else if (!adopt && actual != null) throw new InvalidDataException("Custom quest conflicts with an existing client record: " + key + ".");
        }
        /// <summary>
        /// Writes ownership into the new state; the same key from two packages throws instead of
        /// letting the later package win.
        /// </summary>
        private static void Own(QuestInstallState next, string key, string value) { if (next.Owned.ContainsKey(key)) throw new InvalidDataException("Two custom quest packages own the same record: " + key + "."); next.Owned.Add(key, value); }

        /// <summary>
        /// Merges one package element into a decoded tree by its id and returns true when the tree
        /// was changed.
        /// </summary>
        private static bool Node(XElement tree, XElement wanted, string key, QuestInstallState state, QuestInstallState next, bool adopt) {
            // Matching compares the id child's text; an element with no id child never matches.
            string id = Required(wanted, "id"); var matches = tree.Elements().Where(x => (string)x.Element("id") == id).ToList();
            if (matches.Count > 1) throw new InvalidDataException("Duplicate native quest record: " + key);
            XElement existing = matches.SingleOrDefault(); string actual = existing == null ? null : Fingerprint(existing);
            Expect(state, key, actual, adopt);
            // Structural equality decides whether to rewrite, so a record already identical to the
            // package is left untouched and its owner still records it.
            bool same = existing != null && XNode.DeepEquals(existing, wanted);
            if (adopt && !same) throw new InvalidDataException("Installed quest does not match its packaged source: " + key);
            // A copy is inserted so the package element is not attached to the client tree.
            if (!same) { if (existing == null) tree.Add(new XElement(wanted)); else existing.ReplaceWith(new XElement(wanted)); }
            Own(next, key, Fingerprint(wanted)); return !same;
        }

        /// <summary>
        /// Splits text into lines that keep their own terminators, so concatenating the result
        /// returns the input. Example: "a\r\nb" gives "a\r\n" and "b"; the empty match at the end
        /// is dropped.
        /// </summary>
        private static List<string> Lines(string value) { return Regex.Matches(value, @"[^\r\n]*(?:\r\n|\n|\r|$)").Cast<Match>().Select(m => m.Value).Where(s => s.Length > 0).ToList(); }
        /// <summary>
        /// Collects rows whose text begins with the id and a comma, so id 12 matches "12,..." but
        /// not "123,...".
        /// </summary>
        private static string Rows(string csv, int id) { string prefix = id + ","; return String.Concat(Lines(csv).Where(s => s.StartsWith(prefix, StringComparison.Ordinal))); }
        /// <summary>
        /// A last line without a line break gets one, so rows appended after it start a line of their own.
        /// </summary>
        private static string Ended(string csv) { return csv.Length == 0 || csv.EndsWith("\n", StringComparison.Ordinal) || csv.EndsWith("\r", StringComparison.Ordinal) ? csv : csv + "\r\n"; }

        /// <summary>
        /// XORs each byte with a keystream seeded from the file name without extension, so the same
        /// call encrypts and decrypts. Example for name "ab.html": 'a' gives m = 1, 'b' gives m = 2
        /// + 1 = 3, so k1 = 4 and k2 = 2; the first byte is XORed with (4 + 29) ^ 2 = 35.
        /// </summary>
        private static byte[] CryptHtml(byte[] input, string name) {
            string source = Path.GetFileNameWithoutExtension(name); uint k1 = 0, k2 = 0;
            for (int i = 0; i < source.Length; i++) { uint m = ((uint)source[i] & 0xF) + (uint)i; k1 += m; k2 ^= m; }
            byte[] result = new byte[input.Length];
            for (int i = 0; i < input.Length; i++) { k1 = unchecked(k1 + 29) ^ k2; k2 = unchecked(k2 + 3); result[i] = (byte)(input[i] ^ (k1 & 0xFF)); }
            return result;
        }
        /// <summary>
        /// The outer marker byte is checked and stripped before decrypting; the minimum length of 4
        /// leaves at least three decrypted bytes for the inner marker and the UTF-16 little-endian
        /// byte order mark.
        /// </summary>
        internal static string DecodeHtml(byte[] input, string name) {
            if (input.Length < 4 || input[0] != 0x81) throw new InvalidDataException("Expected native custom quest dialogue.");
            byte[] text = CryptHtml(input.Skip(1).ToArray(), name); if (text[0] != 0x81 || text[1] != 0xFF || text[2] != 0xFE) throw new InvalidDataException("Custom quest dialogue could not be read.");
            return Encoding.Unicode.GetString(text, 3, text.Length - 3);
        }
        /// <summary>
        /// The declaration is rewritten to UTF-16 because the text is stored as UTF-16
        /// little-endian; DecodeHtml of this output returns the text with that declaration change.
        /// </summary>
        internal static byte[] EncodeHtml(string text, string name) {
            text = Regex.Replace(text, "encoding=\"UTF-8\"", "encoding=\"UTF-16\"", RegexOptions.IgnoreCase);
            byte[] source = new byte[]{ 0x81, 0xFF, 0xFE }.Concat(Encoding.Unicode.GetBytes(text)).ToArray();
            return new byte[]{ 0x81 }.Concat(CryptHtml(source, name)).ToArray();
        }

        /// <summary>
        /// Throws on the first running aion or aion.bin process, disposing each process object it
        /// inspects.
        /// </summary>
        private static void Closed() { foreach (string name in new[]{ "aion", "aion.bin" }) foreach (Process p in Process.GetProcessesByName(name)) using (p) if (!p.HasExited) throw new InvalidOperationException("Close Aion normally before applying changed custom quests. Unchanged quests can be reused by additional clients."); }

        /// <summary>
        /// Writes the full JSON to a sibling .new file and then swaps it in, so the state file is
        /// replaced whole rather than rewritten in place.
        /// </summary>
        internal static void SaveState(string path, object state) {
            string tmp = path + ".new"; File.WriteAllText(tmp, Json.Serialize(state), Utf8);
            if (File.Exists(path)) File.Replace(tmp, path, null); else File.Move(tmp, path);
        }

        /// <summary>
        /// Returns a status message, and throws for any inconsistency before archives are touched,
        /// except for the write-phase checks.
        /// </summary>
        public static string Sync(string root, bool adopt) {
            // The trimmed root is relied on by the backup-location test below.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string modRoot = Path.Combine(root, "Mods/CustomQuests"), statePath = Path.Combine(modRoot, "installed.json");
            List<string> packages = Packages(Path.Combine(modRoot, "Quests")); if (packages.Count == 0) throw new InvalidDataException("No custom quest packages were found.");
            string inputs = InputHash(modRoot, packages); QuestInstallState oldState = File.Exists(statePath) ? Json.Deserialize<QuestInstallState>(Read(statePath)) : new QuestInstallState();
            // Adoption only seeds ownership for a client without a state file; after that,
            // ordinary syncs compare against the recorded fingerprints.
            if (adopt && File.Exists(statePath)) throw new InvalidOperationException("Custom quests already have installation ownership records.");
            // The early return never reads the archives; adopt mode always continues so ownership
            // gets recorded.
            if (!adopt && oldState.Inputs == inputs && Current(root, oldState)) return "Custom quests unchanged (" + packages.Count + ").";

            QuestInstallState next = new QuestInstallState{ Inputs = inputs };
            QuestPak questPak = new QuestPak(File.ReadAllBytes(Path.Combine(root, QuestArchive)));
            QuestPak englishPak = new QuestPak(File.ReadAllBytes(Path.Combine(root, EnglishArchive)));
            XElement quest = QuestBinaryXml.Decode(questPak.Read("quest.xml"));
            XElement data = QuestBinaryXml.Decode(questPak.Read("data_driven_quest.xml"));
            XElement strings = QuestBinaryXml.Decode(englishPak.Read("strings/client_strings_quest.xml"));
            bool questChanged = false, dataChanged = false, stringsChanged = false;
            Dictionary<string,byte[]> replacements = new Dictionary<string,byte[]>();
            Dictionary<string,byte[]> englishReplacements = new Dictionary<string,byte[]>();
            // The monster CSV is edited as text; comparing against the untouched copy later
            // decides whether the archive entry is replaced.
            string originalMonster = Utf8.GetString(questPak.Read("quest_script_monster.csv")); string monster = originalMonster; HashSet<int> ids = new HashSet<int>();
            foreach (string folder in packages) {
                // HashSet.Add returns false for a repeat, so a second package with the same id
                // throws.
                QuestPackage metaPackage = Json.Deserialize<QuestPackage>(Read(Path.Combine(folder, "quest.json"))); if (metaPackage.Id <= 0 || !ids.Add(metaPackage.Id)) throw new InvalidDataException("Custom quest IDs must be positive and unique.");
                // Every derived name follows from the numeric id. Example: id 42 gives quest name
                // "Q42", dialogue "quest_q42.html" and archive path "dialogs/quest_q42.html".
                string id = metaPackage.Id.ToString(), name = "Q" + id, dialog = "quest_q" + id + ".html", dialogPath = "dialogs/" + dialog;
                XElement q = Xml(Read(Path.Combine(folder, "quest.xml"))), d = Xml(Read(Path.Combine(folder, "registration.xml"))), titles = Xml(Read(Path.Combine(folder, "strings.xml")));
                // The quest and registration files must both carry the package id and the derived
                // name, under their expected root element names.
                if (q.Name != "quest" || Required(q, "id") != id || Required(q, "name") != name || d.Name != "quest_data_driven" || Required(d, "id") != id || Required(d, "name") != name || titles.Name != "strings") throw new InvalidDataException("A custom quest package contains inconsistent IDs: " + folder);
                // Owned keys are prefixed by kind (q, r, s, d, c) so a quest, registration, title,
                // dialogue and monster entry with the same id never collide.
                questChanged |= Node(quest, q, "q:" + id, oldState, next, adopt); dataChanged |= Node(data, d, "r:" + id, oldState, next, adopt);
                // A title may not reuse a name that the client already gives to a different string
                // id, since that name would then point at two texts.
                foreach (XElement title in titles.Elements("string")) { string titleId = Required(title, "id"), titleName = Required(title, "name"); if (strings.Elements().Any(x => (string)x.Element("name") == titleName && (string)x.Element("id") != titleId)) throw new InvalidDataException("Custom quest text key conflicts with another title: " + titleName); stringsChanged |= Node(strings, title, "s:" + titleId, oldState, next, adopt); }
                // The quest's desc value must be the name of one of the package's own string
                // entries.
                if (!titles.Elements().Any(x => (string)x.Element("name") == Required(q, "desc"))) throw new InvalidDataException("Custom quest title is missing.");
                string htmlText = Read(Path.Combine(folder, "dialog.html")); XElement html = Xml(htmlText); if (html.Name != "HtmlPages") throw new InvalidDataException("Expected native HtmlPages for custom quest dialogue.");
                // The owned fingerprint for dialogue is the hash of the archive bytes, but
                // sameness is judged by comparing the decoded XML with the package HTML, so
                // byte-level differences alone do not force a rewrite.
                byte[] oldBytes = englishPak.Contains(dialogPath) ? englishPak.Read(dialogPath) : null; Expect(oldState, "d:" + id, oldBytes == null ? null : Hash(oldBytes), adopt); bool dialogSame = oldBytes != null && XNode.DeepEquals(Xml(DecodeHtml(oldBytes, dialog)), html);
                // When unchanged, the existing bytes are kept so the recorded hash matches what
                // stays in the archive.
                if (adopt && !dialogSame) throw new InvalidDataException("Installed dialogue differs from its custom quest folder."); byte[] encoded = dialogSame ? oldBytes : EncodeHtml(htmlText, dialog); if (!dialogSame) englishReplacements.Add(dialogPath, encoded); Own(next, "d:" + id, Hash(encoded));
                // The package CSV gets a final line break, and every line in it must start with
                // this quest's id and a comma.
                string csv = Ended(Read(Path.Combine(folder, "quest_script_monster.csv"))), old = Rows(monster, metaPackage.Id); if (Lines(csv).Any(line => !line.StartsWith(id + ",", StringComparison.Ordinal))) throw new InvalidDataException("Custom quest monster guidance has another quest ID.");
                // Old rows are hashed only when present; no rows compares as null, matching an
                // owner that recorded an empty CSV.
                Expect(oldState, "c:" + id, old.Length == 0 ? null : Hash(Utf8.GetBytes(old)), adopt);
                if (adopt && csv != old) throw new InvalidDataException("Installed custom quest monster guidance differs.");
                // All rows for the id are removed and the package rows appended at the end, so a
                // replaced block moves to the end of the file. An empty package CSV records null
                // ownership.
                if (old != csv) monster = Ended(String.Concat(Lines(monster).Where(line => !line.StartsWith(id + ",", StringComparison.Ordinal)))) + csv; Own(next, "c:" + id, csv.Length == 0 ? null : Hash(Utf8.GetBytes(csv)));
            }
            // Any key owned last run but not claimed now means a package folder disappeared; this
            // stops the run before anything is written, leaving its records in place.
            if (oldState.Owned.Keys.Except(next.Owned.Keys).Any()) throw new InvalidDataException("An installed custom quest source is missing. Restore its folder before loading more quests.");
            // Only changed trees are re-encoded, and each encode verifies its own roundtrip.
            if (questChanged) replacements.Add("quest.xml", QuestBinaryXml.Encode(quest)); if (dataChanged) replacements.Add("data_driven_quest.xml", QuestBinaryXml.Encode(data)); if (monster != originalMonster) replacements.Add("quest_script_monster.csv", Utf8.GetBytes(monster)); if (stringsChanged) englishReplacements.Add("strings/client_strings_quest.xml", QuestBinaryXml.Encode(strings));
            Dictionary<string,byte[]> paks = new Dictionary<string,byte[]>(); if (replacements.Count > 0) paks.Add(QuestArchive, questPak.Build(replacements)); if (englishReplacements.Count > 0) paks.Add(EnglishArchive, englishPak.Build(englishReplacements));
            // Thrown before any backup or write, so a refused adoption leaves the client
            // untouched.
            if (adopt && paks.Count > 0) throw new InvalidDataException("Adoption must not replace native quest archives.");
            // These original bytes serve three uses: the backup copy, the check that nothing
            // changed during preparation, and the restore on failure.
            Dictionary<string,byte[]> originals = new Dictionary<string,byte[]>(); foreach (string path in paks.Keys) originals.Add(path, File.ReadAllBytes(Path.Combine(root, path)));
            // Only when some archive must change does the run require the client closed, read
            // settings.json and make a backup; otherwise it only refreshes stamps and state.
            if (paks.Count > 0) {
                // The backup must lie outside the client root. Sync trimmed the root's trailing
                // separator, which makes the separator prefix test work.
                Closed(); QuestSettings settings = Json.Deserialize<QuestSettings>(Read(Path.Combine(modRoot, "settings.json"))); string backupRoot = BackupRootFor(root, settings.BackupRoot); if (backupRoot.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) || backupRoot == root) throw new InvalidDataException("Custom quest backups must be outside the client.");
                // Each run writes to its own folder named from the UTC time down to ticks.
                string backup = Path.Combine(backupRoot, DateTime.UtcNow.ToString("yyyyMMdd-HHmmss-fffffff")); Directory.CreateDirectory(backup);
                foreach (string path in paks.Keys) { string copy = Path.Combine(backup, path); Directory.CreateDirectory(Path.GetDirectoryName(copy)); File.WriteAllBytes(copy, originals[path]); }
                List<string> touched = new List<string>();
                // For each archive: recheck that the client is closed, confirm the file still
                // matches the original, mark it touched just before writing so a partial write is
                // restored too, then verify by reading it back.
                try { foreach (KeyValuePair<string,byte[]> item in paks) { Closed(); string target = Path.Combine(root, item.Key); if (Hash(File.ReadAllBytes(target)) != Hash(originals[item.Key])) throw new IOException("Quest archive changed during preparation."); touched.Add(item.Key); File.WriteAllBytes(target, item.Value); if (Hash(File.ReadAllBytes(target)) != Hash(item.Value)) throw new IOException("Custom quest copied hash differs."); } }
                catch { foreach (string path in touched) File.WriteAllBytes(Path.Combine(root, path), originals[path]); throw; }
                // The receipt is written only after every archive was written and verified,
                // recording quest ids and before and after hashes per file.
                File.WriteAllText(Path.Combine(backup, "receipt.json"), Json.Serialize(new{ QuestIds = ids.ToArray(), Files = paks.Keys.ToArray(), Before = originals.ToDictionary(x => x.Key, x => Hash(x.Value)), After = paks.ToDictionary(x => x.Key, x => Hash(x.Value)), ServerChanged = false }), Utf8);
            }
            // Stamps are taken after any writes so the next run's Current check matches these
            // files; a content hash is stored with them.
            foreach (string archive in new[]{ QuestArchive, EnglishArchive }) { FileInfo info = new FileInfo(Path.Combine(root, archive)); next.Archives.Add(archive, new QuestStamp{ Length = info.Length, Ticks = info.LastWriteTimeUtc.Ticks, Hash = Hash(File.ReadAllBytes(info.FullName)) }); }
            SaveState(statePath, next);
            return "Custom quests loaded (" + packages.Count + "); native archives changed: " + paks.Count + ".";
        }
    }

    /// <summary>
    /// Converts between XElement trees and a packed format: a 0x80 marker, a varint table length, a
    /// table of zero-terminated UTF-16 strings, then the element tree, whose nodes hold a name
    /// index, a flags byte and optional text, attributes and children.
    /// </summary>
    public static class QuestBinaryXml {
        /// <summary>
        /// Reads a little-endian base-128 integer, seven bits per byte, with the high bit meaning
        /// another byte follows; a sixth byte throws.
        /// </summary>
        private static uint Int(BinaryReader reader) { uint value = 0; int shift = 0; byte b; do { b = reader.ReadByte(); value |= (uint)(b & 0x7F) << shift; shift += 7; if (shift > 35) throw new InvalidDataException("Invalid packed XML integer."); } while ((b & 0x80) != 0); return value; }
        /// <summary>
        /// Writes the same encoding. Example: 300 becomes 0xAC 0x02, the low seven bits with the
        /// continue bit, then 300 &gt;&gt; 7 = 2.
        /// </summary>
        private static void Int(BinaryWriter writer, uint value) { for (; value > 0x7F; value >>= 7) writer.Write((byte)((value & 0x7F) | 0x80)); writer.Write((byte)value); }
        private static string Text(byte[] strings, uint offset) {
            // Offsets count UTF-16 units, so offset 1 starts at byte 2; the scan advances two
            // bytes at a time to the zero pair.
            int start = checked((int)offset * 2), end = start; while (end + 1 < strings.Length && (strings[end] != 0 || strings[end + 1] != 0)) end += 2;
            // A string with no terminator before the table ends throws.
            if (end + 1 >= strings.Length) throw new InvalidDataException("Invalid native XML string.");
            return Encoding.Unicode.GetString(strings, start, end - start);
        }
        private static XElement Node(BinaryReader reader, byte[] strings) {
            XElement node = new XElement(Text(strings, Int(reader))); byte flags = reader.ReadByte();
            // Flag bit 1 marks text, 2 attributes and 4 children; each part is read in that order.
            if ((flags & 1) != 0) node.Value = Text(strings, Int(reader));
            if ((flags & 2) != 0) { uint count = Int(reader); for (uint i = 0; i < count; i++) node.Add(new XAttribute(Text(strings, Int(reader)), Text(strings, Int(reader)))); }
            if ((flags & 4) != 0) { uint count = Int(reader); for (uint i = 0; i < count; i++) node.Add(Node(reader, strings)); }
            return node;
        }
        public static XElement Decode(byte[] bytes) {
            using (BinaryReader reader = new BinaryReader(new MemoryStream(bytes))) {
                if (reader.ReadByte() != 0x80) throw new InvalidDataException("Expected native binary XML.");
                byte[] strings = reader.ReadBytes(checked((int)Int(reader))); return Node(reader, strings);
            }
        }
        public static byte[] Encode(XElement root) {
            // The table starts with the empty string at offset 0, and the dictionary stores each
            // distinct string once, sharing its offset.
            MemoryStream strings = new MemoryStream(); strings.WriteByte(0); strings.WriteByte(0); Dictionary<string, uint> indices = new Dictionary<string, uint> { { "", 0 } };
            // A new string's offset is the table length in bytes divided by two at the moment it
            // is appended.
            Func<string, uint> index = value => { uint found; if (indices.TryGetValue(value, out found)) return found; found = (uint)strings.Length / 2; byte[] encoded = Encoding.Unicode.GetBytes(value); strings.Write(encoded, 0, encoded.Length); strings.WriteByte(0); strings.WriteByte(0); indices.Add(value, found); return found; };
            MemoryStream tree = new MemoryStream(); BinaryWriter writer = new BinaryWriter(tree); Action<XElement> encode = null;
            encode = node => {
                // Only direct text nodes are kept, joined into one value, and names lose any
                // namespace.
                Int(writer, index(node.Name.LocalName)); string text = String.Concat(node.Nodes().OfType<XText>().Select(t => t.Value)); List<XAttribute> attrs = node.Attributes().ToList(); List<XElement> children = node.Elements().ToList();
                writer.Write((byte)((text.Length > 0 ? 1 : 0) | (attrs.Count > 0 ? 2 : 0) | (children.Count > 0 ? 4 : 0)));
                if (text.Length > 0) Int(writer, index(text)); if (attrs.Count > 0) { Int(writer, (uint)attrs.Count); foreach (XAttribute attr in attrs) { Int(writer, index(attr.Name.LocalName)); Int(writer, index(attr.Value)); } }
                if (children.Count > 0) { Int(writer, (uint)children.Count); foreach (XElement child in children) encode(child); }
            };
            encode(root);
            // The string table is completed only after the whole tree is walked, so it is written
            // ahead of the tree in a second stream.
            MemoryStream output = new MemoryStream(); BinaryWriter final = new BinaryWriter(output); final.Write((byte)0x80); Int(final, (uint)strings.Length); final.Write(strings.ToArray()); final.Write(tree.ToArray());
            // Anything the format cannot hold, such as comments or text between child elements,
            // makes the decoded copy differ and throws instead of returning lossy bytes.
            byte[] result = output.ToArray(); if (!XNode.DeepEquals(root, Decode(result))) throw new InvalidDataException("Native XML roundtrip differs."); return result;
        }
    }
}
