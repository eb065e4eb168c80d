/*
 * Starts a WPF launcher for a game client installed two folders above the launcher, and runs the
 * sequence that prepares and starts that client. Launcher.Start reads the saved preferences and
 * connection settings, applies mods, interface, quests, art and language in a fixed order, then
 * starts the client and polls until its window appears. LauncherWindow loads its layout from an
 * embedded XAML resource, binds check boxes and server fields to the saved settings, and runs
 * Start on a pool thread while Status marshals each report back to the UI thread. QuestPak reads a
 * ZIP-shaped quest archive whose record signatures are replaced and whose member bodies begin with
 * key-masked bytes. It picks the key table by checking a member's CRC, reads or locates members,
 * and rebuilds the archive with replaced members before parsing the result again. The Interface
 * classes at the end are plain data holders for a manifest and its applied state.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.IO.Compression;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Controls.Primitives;
using System.Diagnostics;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Markup;

namespace Cylerio
{
    /// <summary>
    /// The program's start, and the game start that the 开始游戏 button runs. Holds no WPF field,
    /// so the game start runs without a window.
    /// </summary>
    public static class Launcher {
        /// <summary>
        /// Shared by ReadConnection and ReadPreferences, which turn connection.json and the saved
        /// preference object into typed settings.
        /// </summary>
        static readonly JavaScriptSerializer Json = new JavaScriptSerializer();

        /// <summary>
        /// WPF requires the thread that creates the Application and Window to be a single-threaded
        /// apartment.
        /// </summary>
        [STAThread]
        public static void Main(string[] args) {
            // The launcher is installed in the client's Mods/Launcher.
            string root = Path.GetFullPath(args.Length > 0 ? args[0]
                : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..")).TrimEnd(Path.DirectorySeparatorChar);
            // With no argument and a base directory of C:\Game\Mods\Launcher\, root resolves to
            // C:\Game with no trailing separator. Run blocks until the application shuts down.
            new Application().Run(new LauncherWindow(root).Window);
        }

        /// <summary>
        /// The quotes keep a path containing spaces as one argument to explorer.
        /// </summary>
        public static void Open(string path) { Process.Start("explorer.exe", "\"" + path + "\""); }

        /// <summary>
        /// The same file is read by ReadConnection and written by the SaveServer button.
        /// </summary>
        public static string ConnectionPath(string root) { return Path.Combine(root, "Mods", "Launcher", "connection.json"); }

        public static ConnectionSettings ReadConnection(string root) {
            // File.ReadAllText throws when the file is missing; both callers catch this and show
            // the message.
            return Json.Deserialize<ConnectionSettings>(File.ReadAllText(ConnectionPath(root)));
        }

        /// <summary>
        /// The value of a client switch such as -ip:, in any case; empty when it is absent.
        /// </summary>
        public static string Switch(string arguments, string name) {
            // The name is inserted into the pattern unescaped, and the switch must follow the
            // start or whitespace. For "-ip:example -PORT:2106" and name "port" the result is
            // "2106". Only the first match counts, and group 1 is empty when nothing matches.
            return Regex.Match(arguments, @"(?i)(?:^|\s)-" + name + @":([^\s]+)").Groups[1].Value;
        }

        public static Preferences ReadPreferences(string root) {
            // The object kept by LanguageSelection is converted to Preferences rather than read
            // from a file here.
            return Json.ConvertToType<Preferences>(LanguageSelection.Preferences(root));
        }

        /// <summary>
        /// Carries out the saved choices, then starts the client and waits for its window. Each
        /// step's report goes to report; a step that throws stops the start, its message is
        /// reported and null is returned.
        /// </summary>
        public static Process Start(string root, Action<string> report) {
            try {
                // Both settings are read before any step runs, so a missing or unreadable file
                // stops the start before anything in the client folder is changed.
                Preferences preferences = ReadPreferences(root);
                ConnectionSettings connection = ReadConnection(root);
                // Each Apply, Sync or Refresh returns a summary line, which is passed on as it is.
                report(ModCatalog.Apply(root));
                report(CylerioInterface.Apply(root));
                // The quest step is skipped entirely when the client has no
                // Mods/CustomQuests/Quests folder.
                if (Directory.Exists(Path.Combine(root, "Mods", "CustomQuests", "Quests"))) report(CustomQuests.Sync(root, false));
                report(CompanionArt.Refresh(root));
                // Sweep runs before Prepare; the LanguageResult then supplies the summary, the
                // locale for the arguments and the mod text environment.
                Languages.Sweep(root);
                LanguageResult language = Languages.Prepare(root, preferences.TextLanguage, preferences.VoiceLanguage);
                report(language.Summary);
                if (preferences.Fullscreen) {
                    // Fullscreen uses the display's native size, such as 2560×1440, rather than a
                    // saved size.
                    int width, height; DisplaySettings.GetNativeResolution(out width, out height);
                    DisplaySettings.Apply(root, width, height); report("全屏：" + width + "×" + height + "。");
                }
                // A connection file without Arguments gives an empty string, so Switch and later
                // steps never see null.
                string arguments = connection.Arguments ?? "";
                string ip = Switch(arguments, "ip");
                // The arguments are rewritten only when they carry an -ip: switch.
                if (ip.Length > 0) arguments = ServerConnection.ResolveClientArguments(arguments, ip);
                // UseShellExecute must be false for environment variables set on the start info to
                // reach the client.
                var start = new ProcessStartInfo(Path.Combine(root, "bin64", "aion.bin"), Languages.Arguments(arguments, language.Locale)) {
                    UseShellExecute = false, WorkingDirectory = Path.Combine(root, "bin64") };
                Languages.SetModTextEnvironment(start, root, language);
                Process client = Process.Start(start);
                report("正在启动永恒之塔……");
                // Checks every 250 ms; the loop ends when a visible window owned by the process
                // appears or the process exits. A client that stays open without showing a window
                // keeps the loop waiting.
                while (!client.WaitForExit(250)) {
                    IntPtr window = ClientWindow.Find(client.Id);
                    if (window != IntPtr.Zero && ClientWindow.IsWindowVisible(window)) { report("永恒之塔已启动。"); return client; }
                }
                // Reached only when the client exits before a visible window is found; the catch
                // below turns this into a report and a null result.
                throw new InvalidOperationException("永恒之塔在打开窗口前已退出（代码 " + client.ExitCode + "）。");
            } catch (Exception e) { report(e.Message); return null; }
        }
    }

    /// <summary>
    /// The launcher's window: 开始游戏, the mods page, the language pickers, the login server and
    /// the two start preferences.
    /// </summary>
    sealed class LauncherWindow {
        /// <summary>
        /// Built from the XAML resource in the constructor; Main passes it to Application.Run.
        /// </summary>
        public readonly Window Window;
        readonly string root;
        readonly LanguageSelector languages;
        /// <summary>
        /// Guards against a second start while one runs. ModsPage reads it through the lambda, and
        /// it is changed only on the UI thread.
        /// </summary>
        bool busy;

        /// <summary>
        /// Returns null when no element has that name or its type differs, and callers use the
        /// result directly, so the XAML must define each named element with the expected type.
        /// </summary>
        T Find<T>(string name) where T : class { return Window.FindName(name) as T; }

        public LauncherWindow(string root) {
            this.root = root;
            // The resource's root element must be a Window, or the cast throws; the stream is
            // disposed once the tree is loaded.
            using (Stream stream = typeof(LauncherWindow).Assembly.GetManifestResourceStream("Cylerio.Launcher.xaml")) Window = (Window)XamlReader.Load(stream);
            LanguageSelector.Theme(Window);
            languages = new LanguageSelector(root, false);
            Find<ContentControl>("LanguageHost").Content = languages.View;
            // Passing busy as a lambda lets ModsPage see its current value each time, not the
            // value at construction.
            var mods = new ModsPage(Window, root, () => busy, ModCatalog.Running);
            Find<Button>("OpenMods").Click += delegate { mods.Open(); };
            Find<Button>("StartGame").Click += delegate { StartGame(); };
            Preferences preferences;
            try { preferences = Launcher.ReadPreferences(root); }
            catch (Exception e) { preferences = new Preferences(); Status(e.Message); }
            foreach (string name in new[] { "Fullscreen", "CloseAfter" }) {
                // field is a copy of the loop variable, so each save handler writes the key of its
                // own box.
                var box = Find<CheckBox>(name); string field = name;
                // The initial value is set before the handlers are attached, so loading does not
                // save anything back.
                box.IsChecked = name == "Fullscreen" ? preferences.Fullscreen : preferences.CloseAfter;
                RoutedEventHandler save = delegate {
                    // Only the changed key is saved; an indeterminate box (null) is stored as
                    // false.
                    try { LanguageSelection.SaveFields(root, new Dictionary<string, object> { { field, box.IsChecked == true } }); }
                    catch (Exception e) { Status(e.Message); }
                };
                box.Checked += save; box.Unchecked += save;
            }
            try {
                // The host and port boxes show the -ip: and -port: switches of the saved
                // arguments; Probe runs only when they were read.
                string arguments = Launcher.ReadConnection(root).Arguments ?? "";
                Find<TextBox>("ServerHost").Text = Launcher.Switch(arguments, "ip");
                Find<TextBox>("ServerPort").Text = Launcher.Switch(arguments, "port");
                Probe();
            } catch (Exception e) { Status(e.Message); }
            Find<Button>("SaveServer").Click += delegate {
                try {
                    // A port that is not a number is saved as 0.
                    int port; if (!int.TryParse(Find<TextBox>("ServerPort").Text, out port)) port = 0;
                    ServerConnection.Save(Launcher.ConnectionPath(root), Find<TextBox>("ServerHost").Text.Trim(), port);
                    Status("登录服务器已保存。"); Probe();
                } catch (Exception e) { Status(e.Message); }
            };
        }

        /// <summary>
        /// Dispatcher.Invoke lets Start's pool thread report; it blocks the caller until the text
        /// is set, and runs directly when already on the UI thread.
        /// </summary>
        void Status(string text) { Window.Dispatcher.Invoke(new Action(() => Find<TextBlock>("Status").Text = text)); }

        void Probe() {
            // Text is read here on the UI thread, because the pool task below may not touch the
            // controls.
            string host = Find<TextBox>("ServerHost").Text.Trim(), portText = Find<TextBox>("ServerPort").Text;
            var line = Find<TextBlock>("ServerState");
            line.Text = "正在检查服务器……";
            Task.Run(() => {
                int port; bool reached;
                // A port that does not parse, or any exception from the probe, counts as not
                // reached; 3000 is passed as the probe's limit.
                try { reached = int.TryParse(portText, out port) && ServerConnection.Probe(host, port, 3000); } catch (Exception) { reached = false; }
                Window.Dispatcher.Invoke(new Action(() => line.Text = reached ? "服务器可以连接。" : "服务器没有响应。"));
            });
        }

        void StartGame() {
            // A click while a start is running does nothing.
            if (busy) return;
            // The pickers and the start button stay disabled until the dispatcher callback below
            // re-enables them.
            busy = true; languages.SetEnabled(false); Find<Button>("StartGame").IsEnabled = false;
            Task.Run(() => {
                Process client = Launcher.Start(root, Status);
                // CloseAfter is read again after the start, so a change made while the client was
                // starting is honoured. A failed start never closes the window.
                bool close = client != null && Launcher.ReadPreferences(root).CloseAfter;
                Window.Dispatcher.Invoke(new Action(() => {
                    busy = false; languages.SetEnabled(true); Find<Button>("StartGame").IsEnabled = true;
                    if (close) Window.Close();
                }));
            });
        }
    }

    // Quest archives are ZIP records with their own signatures, and the first
    // bytes of each member body are XORed with a key table. Rebuilt archives
    // are validated in memory before they are returned.
    public sealed class QuestPak {
        /// <summary>
        /// Local holds a member's whole local record as read, header included, still masked. Header
        /// is that header's length, so the body starts at Local[Header]. Size is the stored body
        /// length, Length the restored length and Crc the CRC of the restored bytes.
        /// </summary>
        private sealed class Record {
            public string Name; public byte[] Local, Central;
            public int Header, Size, Length; public ushort Method;
            public uint Crc;
        }
        /// <summary>
        /// Keeps archive order, which Locate's offsets and Build's output order depend on.
        /// </summary>
        readonly List<Record> records = new List<Record>();
        readonly Dictionary<string, Record> byName =
            new Dictionary<string, Record>(StringComparer.Ordinal);
        /// <summary>
        /// end holds the end record from its signature to the end of the data; version is 1 or 2
        /// once the constructor finishes.
        /// </summary>
        readonly byte[] end; readonly int version;
        static readonly uint[] CrcTable = MakeCrcTable();

        /// <summary>
        /// BitConverter follows the machine's byte order, which matches the archive's little-endian
        /// fields on little-endian hosts.
        /// </summary>
        static ushort U16(byte[] b, int p) { return BitConverter.ToUInt16(b, p); }
        static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
        static void Put(byte[] b, int p, uint n) {
            Array.Copy(BitConverter.GetBytes(n), 0, b, p, 4);
        }
        static byte[] Slice(byte[] b, int p, int n) {
            byte[] r = new byte[n]; Array.Copy(b, p, r, 0, n); return r;
        }

        /// <summary>
        /// Builds the standard reflected CRC-32 table with polynomial 0xedb88320, as ZIP uses.
        /// </summary>
        static uint[] MakeCrcTable() {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }
        static uint Crc(byte[] bytes) {
            // Starts from all ones and inverts at the end; an empty array gives 0.
            uint c = 0xffffffff;
            foreach (byte b in bytes) c = CrcTable[(c ^ b) & 255] ^ (c >> 8);
            return ~c;
        }
        static byte[] Payload(Record r, int version) {
            // Slice copies, so unmasking never changes Local.
            byte[] p = Slice(r.Local, r.Header, r.Size);
            byte[] key = QuestPakKeys.Keys[version - 1];
            // Version 1 starts at (Size & 31) * 32, version 2 at Size & 1023. A body of 100 bytes
            // gives 4 * 32 = 128 or 100. The furthest index is 1023 + 31 = 1054, inside the
            // 1056-byte tables.
            int offset = version == 1 ? (r.Size & 31) * 32 : r.Size & 1023;
            // Only the first 32 bytes, or fewer for a shorter body, are masked, and this happens
            // before inflating.
            for (int i = 0; i < Math.Min(32, p.Length); i++) p[i] ^= key[offset + i];
            // Method 0 is stored as is and 8 is raw deflate; any other method throws.
            if (r.Method == 0) return p;
            if (r.Method != 8)
                throw new InvalidDataException("Unsupported quest archive compression.");
            using (DeflateStream flate = new DeflateStream(new MemoryStream(p),
                    CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream()) {
                flate.CopyTo(output); return output.ToArray();
            }
        }

        public QuestPak(byte[] raw) {
            int p = 0;
            // Local headers follow the ZIP layout with a different signature: flags at 6, method
            // at 8, CRC at 14, sizes at 18 and 22, and name and extra lengths at 26 and 28.
            while (U32(raw, p) == 0xfbfcb4af) {
                // Flag bit 3 means the sizes follow the body, so the size at 18 could not be used
                // to find the next record.
                if ((U16(raw, p + 6) & 8) != 0)
                    throw new InvalidDataException("Quest archive descriptors are unsupported.");
                // checked makes a size above int.MaxValue throw OverflowException instead of
                // turning negative.
                int size = checked((int)U32(raw, p + 18));
                int header = 30 + U16(raw, p + 26) + U16(raw, p + 28);
                string name = Encoding.UTF8.GetString(raw, p + 30, U16(raw, p + 26));
                // Names are compared ordinally, so "a.xml" and "A.xml" are two members, while an
                // exact repeat is rejected.
                if (byName.ContainsKey(name))
                    throw new InvalidDataException("Duplicate quest archive member.");
                var record = new Record {
                    Name = name, Local = Slice(raw, p, header + size), Header = header,
                    Method = U16(raw, p + 8), Crc = U32(raw, p + 14), Size = size,
                    Length = checked((int)U32(raw, p + 22)) };
                records.Add(record); byName.Add(name, record);
                p += header + size;
            }

            int entries = 0;
            // Central entries have name, extra and comment lengths at 28, 30 and 32; each must
            // name a local member once.
            while (U32(raw, p) == 0xfdfeb4af) {
                int header = 46 + U16(raw, p + 28) + U16(raw, p + 30)
                    + U16(raw, p + 32);
                string name = Encoding.UTF8.GetString(raw, p + 46, U16(raw, p + 28));
                Record r;
                if (!byName.TryGetValue(name, out r) || r.Central != null)
                    throw new InvalidDataException("Invalid quest archive central entry.");
                r.Central = Slice(raw, p, header);
                p += header; entries++;
            }
            // The index is accepted only when every local member has a central entry and the end
            // record, with its comment length at 20, ends exactly at the last byte.
            if (U32(raw, p) != 0xf9fab4af || entries != records.Count
                    || p + 22 + U16(raw, p + 20) != raw.Length)
                throw new InvalidDataException("Invalid native quest archive index.");
            end = Slice(raw, p, raw.Length - p);

            // Try each key table and keep the first one that restores a sample
            // member with the expected length and CRC.
            Record sample = records.First(r => r.Size > 0);
            for (int candidate = 1; candidate <= 2; candidate++) {
                try {
                    byte[] bytes = Payload(sample, candidate);
                    if (bytes.Length == sample.Length && Crc(bytes) == sample.Crc) {
                        version = candidate; break;
                    }
                } catch (InvalidDataException) {}
            }
            if (version == 0) throw new InvalidDataException("Unknown quest archive encoding.");
        }

        public bool Contains(string name) { return byName.ContainsKey(name); }
        public IEnumerable<string> Names {
            get { foreach (Record r in records) yield return r.Name; } }
        public byte[] Read(string name) {
            // An unknown name throws KeyNotFoundException from the dictionary.
            Record r = byName[name]; byte[] bytes = Payload(r, version);
            if (bytes.Length != r.Length || Crc(bytes) != r.Crc)
                throw new InvalidDataException("Quest archive CRC mismatch: " + name);
            return bytes;
        }
        // Locates a member's compressed body within the archive together with
        // the key bytes that mask it.
        public QuestPakLocation Locate(string name) {
            // Local records lie back to back from offset 0, as the constructor requires, so
            // summing earlier Local lengths gives this record's start. A first record of 120 bytes
            // and a Header of 40 give Offset 160.
            Record r = byName[name]; uint before = 0;
            foreach (Record x in records) {
                if (object.ReferenceEquals(x, r)) break;
                before = checked(before + (uint)x.Local.Length);
            }
            byte[] key = QuestPakKeys.Keys[version - 1];
            int offset = version == 1 ? (r.Size & 31) * 32 : r.Size & 1023;
            return new QuestPakLocation { Offset = checked(before + (uint)r.Header),
                Compressed = (uint)r.Size, Size = (uint)r.Length, Crc = r.Crc,
                Method = r.Method,
                Key = key.Skip(offset).Take(Math.Min(32, r.Size)).ToArray() };
        }

        // Turns a standard ZIP into the quest archive format: masks the start
        // of each member body and rewrites the record signatures.
        internal static byte[] NativeZip(byte[] bytes, int version) {
            byte[] key = QuestPakKeys.Keys[version - 1];
            int p = 0;
            // 0x04034b50, 0x02014b50 and 0x06054b50 are the standard ZIP local, central and end
            // signatures.
            while (U32(bytes, p) == 0x04034b50) {
                if ((U16(bytes, p + 6) & 8) != 0)
                    throw new InvalidDataException("Generated quest archive uses data descriptors.");
                int size = checked((int)U32(bytes, p + 18));
                int body = p + 30 + U16(bytes, p + 26) + U16(bytes, p + 28);
                int o = version == 1 ? (size & 31) * 32 : size & 1023;
                // XOR with the same key bytes that Payload uses, so Payload restores the deflated
                // body.
                for (int i = 0; i < Math.Min(32, size); i++) bytes[body + i] ^= key[o + i];
                Put(bytes, p, 0xfbfcb4af); p = body + size;
            }
            while (U32(bytes, p) == 0x02014b50) {
                Put(bytes, p, 0xfdfeb4af);
                p += 46 + U16(bytes, p + 28) + U16(bytes, p + 30) + U16(bytes, p + 32);
            }
            if (U32(bytes, p) != 0x06054b50)
                throw new InvalidDataException("Invalid generated quest archive.");
            Put(bytes, p, 0xf9fab4af);
            return bytes;
        }

        public byte[] Build(Dictionary<string, byte[]> replacements) {
            byte[] zipBytes;
            using (MemoryStream output = new MemoryStream()) {
                // leaveOpen keeps the stream usable after disposal writes the central directory,
                // so ToArray sees a complete ZIP.
                using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    foreach (var item in replacements) {
                        ZipArchiveEntry entry = zip.CreateEntry(item.Key,
                            CompressionLevel.Optimal);
                        using (Stream target = entry.Open())
                            target.Write(item.Value, 0, item.Value.Length);
                    }
                zipBytes = output.ToArray();
            }
            // Parsing the converted archive finds each new member's local and central bytes; like
            // any parse, it needs at least one member with a nonzero size.
            QuestPak native = new QuestPak(NativeZip(zipBytes, version));
            // Existing members keep their places, with replacements written in place; new names
            // are appended in the order the dictionary gives.
            List<Record> all = new List<Record>(records);
            foreach (Record r in native.records)
                if (!Contains(r.Name)) all.Add(r);
            using (MemoryStream body = new MemoryStream()) {
                Dictionary<string, uint> offsets = new Dictionary<string, uint>();
                foreach (Record r in all) {
                    // Offsets are taken as each local record is written, for the central entries
                    // below.
                    offsets.Add(r.Name, (uint)body.Position);
                    Record source;
                    if (!native.byName.TryGetValue(r.Name, out source)) source = r;
                    body.Write(source.Local, 0, source.Local.Length);
                }
                uint central = (uint)body.Position;
                foreach (Record r in all) {
                    Record source;
                    if (!native.byName.TryGetValue(r.Name, out source)) source = r;
                    // Cloned so that patching the offset at 42 leaves the source record's Central
                    // unchanged.
                    byte[] header = (byte[])source.Central.Clone();
                    Put(header, 42, offsets[r.Name]);
                    body.Write(header, 0, header.Length);
                }
                uint length = (uint)body.Position - central;
                byte[] record = (byte[])end.Clone();
                // Both the disk and total entry counts are set; above 65535 members, checked
                // throws. The comment in end is kept.
                Array.Copy(BitConverter.GetBytes(checked((ushort)all.Count)), 0,
                    record, 8, 2);
                Array.Copy(BitConverter.GetBytes(checked((ushort)all.Count)), 0,
                    record, 10, 2);
                // Central directory size at 12 and its start at 16.
                Put(record, 12, length); Put(record, 16, central);
                body.Write(record, 0, record.Length);
                byte[] saved = body.ToArray();
                // Parsing the result again checks the signatures, index and key detection.
                QuestPak check = new QuestPak(saved);
                foreach (var item in replacements)
                    if (!check.Read(item.Key).SequenceEqual(item.Value))
                        throw new InvalidDataException("Generated quest archive payload differs.");
                // Unreplaced members must keep byte-identical local records.
                foreach (Record r in records)
                    if (!replacements.ContainsKey(r.Name) &&
                            !r.Local.SequenceEqual(check.byName[r.Name].Local))
                        throw new InvalidDataException("Unrelated compressed quest archive member changed.");
                return saved;
            }
        }
    }

    // The client's own key tables are not part of this launcher. These two tables, for archive
    // versions 1 and 2, are the project's own fixed bytes, and every archive made here uses them.
    // Each covers the furthest byte Payload reads: offset 1023 plus 32.
    static class QuestPakKeys {
        /// <summary>
        /// Indexed by version - 1, so Keys[0] serves version 1.
        /// </summary>
        internal static readonly byte[][] Keys = { Table(0x5a, 131), Table(0xc3, 197) };
        static byte[] Table(int seed, int step) {
            // 1056 is 1024 + 32, the reach noted above.
            byte[] table = new byte[1056];
            // Shift binds tighter than XOR and looser than addition, so each entry is (seed + i *
            // step) ^ (i >> 3), truncated to its low 8 bits.
            for (int i = 0; i < table.Length; i++) table[i] = (byte)(seed + i * step ^ i >> 3);
            return table;
        }
    }

    // Interface mod manifest: themes, archive entries and loose files.
    public sealed class InterfaceEntry { public string off, on, layout; }
    public sealed class InterfaceArchive {
        public Dictionary<string, InterfaceEntry> entries = new Dictionary<string, InterfaceEntry>(); }
    public sealed class InterfaceTheme { public string id, name; }
    public sealed class InterfaceThemes {
        public string @default; public List<InterfaceTheme> list = new List<InterfaceTheme>();
        /// <summary>
        /// Three levels of string keys leading to a string value.
        /// </summary>
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> layout =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(); }
    public sealed class InterfaceManifest {
        public string name, version; public InterfaceThemes themes;
        public Dictionary<string, InterfaceArchive> archives = new Dictionary<string, InterfaceArchive>();
        public Dictionary<string, InterfaceEntry> files = new Dictionary<string, InterfaceEntry>(); }

    public sealed class InterfaceStamp { public long Length, Ticks; }
    public sealed class InterfaceState {
        /// <summary>
        /// Desired starts as "on"; the other fields stay null until assigned.
        /// </summary>
        public string Desired = "on", Applied, Theme, AppliedTheme;
        public InterfaceStamp Graphics;
        public Dictionary<string, InterfaceStamp> Stamps = new Dictionary<string, InterfaceStamp>(); }
}
