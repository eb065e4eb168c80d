/*
 * Builds a catalog of the client mods under root/Mods and switches file-based mods on and off.
 * Read combines each folder's mod.json with the shared InstalledMods.json and the import tables of
 * the game binaries, then Classify sets each entry's kind: interface, required, fixed or
 * switchable. SetDesired records only the wanted state in the mod's state.json. Apply later moves
 * files between their client locations and Mods/<name>/disabled, saving content hashes so it can
 * check them before moving anything back. Every path that gets moved is checked against the client
 * root first.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Cylerio {

    public static class ModCatalog {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// Host binaries, relative to root, whose imports decide which mod DLLs are Required; a mod
        /// that lists one of these paths itself is also locked.
        /// </summary>
        private static readonly string[] Hosts = new string[] { "bin64/Game.dll", "bin64/aion.bin" };
        /// <summary>
        /// Extensions compared in lower case; a switchable mod listing any of these stays Fixed,
        /// because such files count as shared game data.
        /// </summary>
        private static readonly string[] CoreExtensions = new string[] { ".pak", ".sig", ".key", ".exe", ".bin" };
        /// <summary>
        /// Expects root with no trailing separator, as Read and Apply pass it. With root C:\Game,
        /// "..\x.dll" resolves to C:\x.dll and throws, and an empty relative path resolves to
        /// C:\Game itself and also throws, since it lacks the trailing separator.
        /// </summary>
        public static string ClientPath(string root, string relative) {
            string target = Path.GetFullPath(Path.Combine(root, relative));
            if (!target.StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) {
                throw new InvalidDataException("模组路径超出本客户端范围。");
            }
            return target;
        }
        /// <summary>
        /// Gives one comparable form for paths from mod.json and the inventory, for example
        /// "\bin64\a.dll" becomes "bin64/a.dll"; every set and lookup here compares these forms
        /// case-insensitively.
        /// </summary>
        private static string Normal(string relative) {
            return relative.Replace('\\', '/').TrimStart('/');
        }
        /// <summary>
        /// Puts a space before an upper-case letter that follows a lower-case letter or digit, so
        /// "BetterChatUI" becomes "Better Chat UI"; runs of capitals stay together.
        /// </summary>
        private static string FolderTitle(string name) {
            return Regex.Replace(name, "(?<=[a-z0-9])(?=[A-Z])", " ");
        }
        /// <summary>
        /// Fills in a missing title, description or file list and writes mod.json back only if
        /// something was added and the original read did not fail.
        /// </summary>
        public static ModInfo ReadInfo(string folder) {
            string metaPath = Path.Combine(folder, "mod.json");
            string folderTitle = FolderTitle(Path.GetFileName(folder));
            ModInfo info = null;
            bool changed = false;
            bool writable = true;
            // A read or parse failure clears writable, so a damaged or locked mod.json is never
            // overwritten by the generated defaults.
            try { if (File.Exists(metaPath)) info = Json.Deserialize<ModInfo>(File.ReadAllText(metaPath)); }
            catch (IOException) { writable = false; }
            catch (UnauthorizedAccessException) { writable = false; }
            catch (ArgumentException) { writable = false; }
            catch (InvalidOperationException) { writable = false; }
            // A missing file counts as a change; an existing file that parses to null does not,
            // although the empty title below marks it changed anyway.
            if (info == null) { info = new ModInfo(); changed = !File.Exists(metaPath); }
            if (string.IsNullOrWhiteSpace(info.Title)) { info.Title = folderTitle; changed = true; }
            if (string.IsNullOrWhiteSpace(info.Description)) {
                info.Description = "由 " + folderTitle + " 提供的客户端功能。";
                // The break ends the loop at the first README that exists, so README.md is used
                // only when README.txt is absent, even if README.txt has no usable line.
                foreach (string file in new string[] { "README.txt", "README.md" }) {
                    string path = Path.Combine(folder, file);
                    if (File.Exists(path)) {
                        try {
                            // Lines are trimmed first; the first line longer than 25 characters
                            // that does not start with a heading mark or backtick becomes the
                            // description.
                            string text = File.ReadLines(path).Select(x => x.Trim()).FirstOrDefault(x =>
                                x.Length > 25 && !x.StartsWith("#") && !x.StartsWith("`") && !x.StartsWith("  "));
                            // Long lines are cut to 237 characters plus "...", which gives exactly
                            // 240.
                            if (text != null) info.Description = text.Length > 240 ? text.Substring(0, 237) + "..." : text;
                        } catch (IOException) { } catch (UnauthorizedAccessException) { }
                        break;
                    }
                }
                changed = true;
            }
            // An empty array lets callers enumerate Files without null checks; on its own it does
            // not mark the file as changed.
            if (info.Files == null) info.Files = new string[0];
            // Write errors are swallowed, and the filled-in info is still returned for this run.
            if (changed && writable) {
                try { File.WriteAllText(metaPath, Json.Serialize(info)); }
                catch (IOException) { }
                catch (UnauthorizedAccessException) { }
            }
            return info;
        }
        /// <summary>
        /// A missing file, unreadable JSON or a null result all give an empty inventory, so callers
        /// must still check features for null.
        /// </summary>
        public static ModInventory Inventory(string root) {
            try { return Json.Deserialize<ModInventory>(File.ReadAllText(Path.Combine(root, "Mods", "InstalledMods.json"))) ?? new ModInventory(); }
            catch (IOException) { return new ModInventory(); }
            catch (UnauthorizedAccessException) { return new ModInventory(); }
            catch (ArgumentException) { return new ModInventory(); }
            catch (InvalidOperationException) { return new ModInventory(); }
        }
        /// <summary>
        /// Maps each imported DLL name, case-insensitively, to the first host in Hosts that imports
        /// it. A missing host is skipped, but any read or parse error returns null, and Classify
        /// then locks every mod that ships a DLL.
        /// </summary>
        public static Dictionary<string, string> Imports(string root) {
            Dictionary<string, string> result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            try {
                foreach (string host in Hosts) {
                    string path = Path.Combine(root, host);
                    if (!File.Exists(path)) continue;
                    // Because existing keys are kept, a DLL imported by both hosts is credited to
                    // bin64/Game.dll.
                    foreach (string name in PeImports(File.ReadAllBytes(path)))
                        if (!result.ContainsKey(name)) result[name] = Path.GetFileName(host);
                }
                return result;
            }
            catch (IOException) { return null; }
            catch (UnauthorizedAccessException) { return null; }
            catch (InvalidDataException) { return null; }
            catch (ArgumentException) { return null; }
            catch (IndexOutOfRangeException) { return null; }
        }
        /// <summary>
        /// Reads the DLL names from a PE image's import directory. BitConverter offsets beyond the
        /// array throw ArgumentException, which Imports turns into a null result.
        /// </summary>
        private static List<string> PeImports(byte[] d) {
            Func<int, int> u16 = o => BitConverter.ToUInt16(d, o); Func<int, int> u32 = o => BitConverter.ToInt32(d, o);
            // The offset at 0x3C locates the PE header; its first four bytes read as a
            // little-endian integer must equal 0x4550, which is "PE" followed by two zero bytes.
            int peOff = u32(0x3c); if (peOff < 0 || peOff + 24 > d.Length || u32(peOff) != 0x4550) throw new InvalidDataException("不是有效的 PE 模块。");
            // The section count is at header+6 and the optional header size at header+20; the
            // section table starts right after the optional header, which itself starts 24 bytes
            // past the header.
            int sections = u16(peOff + 6); int opt = peOff + 24; int header = opt + u16(peOff + 20);
            // The data directories start at 112 in a PE32+ optional header (magic 0x20b) and at 96
            // otherwise; import is entry 1, so its RVA is at opt+120 or opt+104.
            int import = opt + (u16(opt) == 0x20b ? 112 : 96) + 8; int rva = u32(import);
            // Maps an RVA to a file offset through the 40-byte section header whose address range
            // contains it, using the larger of virtual and raw size. An RVA outside every section
            // throws.
            Func<int, int> off = r => { for (int i = 0; i < sections; i++) { int s = header + i * 40; int vs = u32(s + 8);
                int va = u32(s + 12), ps = u32(s + 16), po = u32(s + 20); if (r >= va && r < va + Math.Max(vs, ps)) return r - va + po; } throw new InvalidDataException("导入表超出模块范围。"); };
            // Import descriptors are 20 bytes with the name RVA at +12; the walk stops at the
            // first descriptor whose name RVA is zero, and each name is ASCII up to its
            // terminating zero byte.
            var names = new List<string>(); if (rva == 0) return names; int p = off(rva);
            while (u32(p + 12) != 0) { int n = off(u32(p + 12)); int e = Array.IndexOf(d, (byte)0, n);
                if (e < 0) throw new InvalidDataException("导入名称未正确结束。"); names.Add(System.Text.Encoding.ASCII.GetString(d, n, e - n)); p += 20; }
            return names;
        }
        /// <summary>
        /// Inventory and imports are read once and shared by every mod folder. Folders are visited
        /// in case-insensitive name order, so the result is sorted.
        /// </summary>
        public static List<ModEntry> Read(string root) {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            ModInventory inventory = Inventory(root); var imports = Imports(root); var mods = new List<ModEntry>();
            foreach (string folder in Directory.GetDirectories(Path.Combine(root, "Mods")).OrderBy(x => x, StringComparer.OrdinalIgnoreCase)) {
                string name = Path.GetFileName(folder);
                // Backups, reparse points such as junctions, and folders without mod.json are left
                // out of the catalog.
                if (name.Equals("Backups", StringComparison.OrdinalIgnoreCase) || (File.GetAttributes(folder) & FileAttributes.ReparsePoint) != 0 || !File.Exists(Path.Combine(folder, "mod.json"))) continue;
                var mod = new ModEntry { Name = name, Folder = folder, Info = ReadInfo(folder) };
                // The file list is the union of mod.json's Files and this mod's InstalledMods.json
                // entries, de-duplicated after normalizing.
                var files = new HashSet<string>(mod.Info.Files.Where(x => !string.IsNullOrWhiteSpace(x)).Select(Normal), StringComparer.OrdinalIgnoreCase);
                List<InstalledFile> saved; if (inventory.features != null && inventory.features.TryGetValue(name, out saved))
                    foreach (InstalledFile item in saved) if (item != null && !string.IsNullOrWhiteSpace(item.path)) files.Add(Normal(item.path));
                mod.Files = files.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
                Classify(root, mod, imports, inventory, name);
                // A switchable mod whose applied state is off has its files parked under disabled,
                // so their absence from the client is not reported as missing.
                foreach (string file in mod.Files) try {
                    if (!File.Exists(ClientPath(root, file)) && (mod.Kind != ModKind.Switchable || mod.Applied != "off")) mod.Missing.Add(file);
                } catch (ArgumentException) { mod.Missing.Add("无效的模组文件路径"); }
                catch (InvalidDataException) { mod.Missing.Add("无效的模组文件路径"); }
                // Reported only when nothing is listed and the folder holds no files besides
                // mod.json and README* and no subfolders.
                if (mod.Files.Count == 0 && !Directory.GetFiles(folder).Any(x => !Path.GetFileName(x).Equals("mod.json", StringComparison.OrdinalIgnoreCase) &&
                    !Path.GetFileName(x).StartsWith("README", StringComparison.OrdinalIgnoreCase)) && Directory.GetDirectories(folder).Length == 0) mod.Missing.Add("No mod files found");
                mods.Add(mod);
            }
            return mods;
        }
        /// <summary>
        /// The order of checks sets the precedence: interface, then DLLs imported by a host, then
        /// listed host binaries, then Fixed reasons, and only then Switchable. Each branch returns
        /// as soon as it sets a kind.
        /// </summary>
        private static void Classify(string root, ModEntry mod, Dictionary<string, string> imports, ModInventory inventory, string name) {
            // CylerioUI gets the interface handling only when that interface is installed.
            // Otherwise it is classified like any other mod.
            if (name.Equals("CylerioUI", StringComparison.OrdinalIgnoreCase) && CylerioInterface.Installed(root)) {
                mod.Kind = ModKind.Interface;
                try { InterfaceState state = CylerioInterface.ReadState(root); InterfaceManifest manifest = CylerioInterface.ReadManifest(root);
                    mod.Desired = state.Desired; mod.Applied = state.Applied; mod.Themes = CylerioInterface.Themes(manifest);
                    mod.Theme = CylerioInterface.Theme(manifest, state.Theme); mod.AppliedTheme = CylerioInterface.AppliedTheme(manifest, state); }
                catch (IOException) { mod.Desired = "on"; }
                catch (ArgumentException) { mod.Desired = "on"; }
                catch (InvalidOperationException) { mod.Desired = "on"; }
                return;
            }
            // Only the file name is looked up, so a listed DLL in any folder matches an import of
            // the same name.
            foreach (string file in mod.Files) {
                string local = Path.GetFileName(file);
                if (local.EndsWith(".dll", StringComparison.OrdinalIgnoreCase)) {
                    if (imports == null) { Lock(mod, "客户端必需", "无法读取客户端导入表，相关 DLL 保持原位。"); return; }
                    string host; if (imports.TryGetValue(local, out host))
                        { Lock(mod, "被 " + host.ToUpperInvariant() + " 需要", host + " 在游戏启动时会加载 " + local + "。移除会导致永恒之塔无法启动。"); return; }
                }
            }
            // mod.Files are already normalized, so an exact case-insensitive match against Hosts
            // works.
            string builtIn = Hosts.FirstOrDefault(h => mod.Files.Any(x => string.Equals(x, h, StringComparison.OrdinalIgnoreCase)));
            if (builtIn != null) { Lock(mod, "属于 " + Path.GetFileName(builtIn).ToUpperInvariant(),
                "内置于 " + Path.GetFileName(builtIn) + "。仅能通过其自身还原脚本移除。"); return; }
            // Only mods whose mod.json sets Switch to "files" can become switchable; SwitchProblem
            // returns null when nothing blocks switching.
            string fixedReason = string.Equals(mod.Info.Switch, "files", StringComparison.OrdinalIgnoreCase) ? SwitchProblem(root, mod, inventory) : "已写入游戏文件；启动器无可切换开关。";
            if (fixedReason != null) { mod.Kind = ModKind.Fixed; mod.Lock = "始终启用"; mod.Reason = fixedReason; return; }
            // An unreadable state.json holds back only this mod, which then stays as it is.
            ModSwitchState switchState; try { switchState = ReadSwitch(mod.Folder); }
            catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException || ex is ArgumentException || ex is InvalidOperationException)
                { mod.Kind = ModKind.Fixed; mod.Lock = "状态无法读取"; mod.Reason = "state.json 无法读取：" + ex.Message; return; }
            // Desired and Applied come back from ReadSwitch as "on" or "off".
            mod.Kind = ModKind.Switchable; mod.Desired = switchState.Desired; mod.Applied = switchState.Applied;
        }
        private static void Lock(ModEntry mod, string label, string reason) { mod.Kind = ModKind.Required; mod.Lock = label; mod.Reason = reason; }
        /// <summary>
        /// Files under Mods/ live in the mod's own folder and stay in place; all other listed files
        /// are the ones Apply moves.
        /// </summary>
        public static List<string> Movable(ModEntry mod) {
            return mod.Files.Where(x => !x.StartsWith("Mods/", StringComparison.OrdinalIgnoreCase)).ToList();
        }
        /// <summary>
        /// Returns the first reason that keeps the mod Fixed, or null. A file also listed by
        /// another feature in the inventory blocks switching, because moving it would remove that
        /// feature's file too.
        /// </summary>
        private static string SwitchProblem(string root, ModEntry mod, ModInventory inventory) {
            var movable = Movable(mod);
            if (movable.Count == 0) return "其 mod.json 未列出 Mods 以外的可切换文件。";
            foreach (string relative in movable) { try { ClientPath(root, relative); }
                catch (InvalidDataException) { return "列出的文件超出本客户端范围。"; }
                if (CoreExtensions.Contains(Path.GetExtension(relative).ToLowerInvariant()))
                    return relative + " 属于共享游戏数据；此模组保持开启。";
                foreach (var item in inventory.features ?? new Dictionary<string, List<InstalledFile>>())
                    if (!item.Key.Equals(mod.Name, StringComparison.OrdinalIgnoreCase) && item.Value != null &&
                        item.Value.Any(x => x != null && string.Equals(Normal(x.path ?? ""), relative, StringComparison.OrdinalIgnoreCase)))
                        return relative + " is shared with " + item.Key + "."; }
            return null;
        }
        private static string SwitchPath(string folder) {
            return Path.Combine(folder, "state.json");
        }
        /// <summary>
        /// A missing state.json means on/on with nothing parked; any value other than "off", null
        /// included, becomes "on". Parse errors propagate to the caller.
        /// </summary>
        public static ModSwitchState ReadSwitch(string folder) {
            string path = SwitchPath(folder);
            var state = File.Exists(path) ? Json.Deserialize<ModSwitchState>(File.ReadAllText(path)) : new ModSwitchState();
            if (state == null) state = new ModSwitchState();
            if (state.Desired != "off") state.Desired = "on";
            if (state.Applied != "off") state.Applied = "on";
            if (state.Parked == null) state.Parked = new Dictionary<string, string>();
            return state;
        }
        /// <summary>
        /// Writes state.json.new as UTF-8 without a BOM, then replaces or moves it into place, so a
        /// failed write leaves the previous state.json intact.
        /// </summary>
        private static void SaveSwitch(string folder, ModSwitchState state) {
            string path = SwitchPath(folder), temp = path + ".new";
            File.WriteAllText(temp, Json.Serialize(state), new System.Text.UTF8Encoding(false));
            if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path);
        }
        public static void SetTheme(string root, ModEntry mod, string theme) {
            if (mod.Kind != ModKind.Interface) throw new InvalidOperationException(mod.Info.Title + " 没有配色主题。");
            CylerioInterface.SetTheme(root, theme); mod.Theme = theme;
        }
        /// <summary>
        /// Only the wanted state is recorded here; files move when Apply runs. The on/off check
        /// covers file-switched mods only, and the in-memory entry is updated to match.
        /// </summary>
        public static void SetDesired(string root, ModEntry mod, string desired) {
            if (mod.Kind == ModKind.Interface) { CylerioInterface.SetDesired(root, desired); mod.Desired = desired; return; }
            if (mod.Kind != ModKind.Switchable) throw new InvalidOperationException(mod.Info.Title + " 无法从启动器切换。");
            if (desired != "on" && desired != "off") throw new ArgumentException("Unknown mod state: " + desired);
            ModSwitchState state = ReadSwitch(mod.Folder); state.Desired = desired; SaveSwitch(mod.Folder, state); mod.Desired = desired;
        }
        /// <summary>
        /// Checks both process names and disposes each Process object; true while any of them has
        /// not exited.
        /// </summary>
        internal static bool Running() { foreach (string n in new string[] { "aion", "aion.bin" })
            foreach (var p in Process.GetProcessesByName(n)) { using (p) { if (!p.HasExited) return true; } } return false; }
        /// <summary>
        /// Parked hashes come from this method and are compared exactly, while installedSha256 is
        /// compared case-insensitively.
        /// </summary>
        private static string Hash(string path) { return CustomQuests.Hash(File.ReadAllBytes(path)); }
        private static void Move(string from, string to) {
            Directory.CreateDirectory(Path.GetDirectoryName(to)); File.Move(from, to); }
        /// <summary>
        /// Catalogs the client again so classification is current, then works through each
        /// switchable mod independently; a failure rolls back only that mod's moves.
        /// </summary>
        public static string Apply(string root) {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar); List<ModEntry> movable = Read(root).Where(x => x.Kind == ModKind.Switchable).ToList();
            ModInventory inventory = Inventory(root); var report = new List<string>();
            foreach (ModEntry mod in movable) {
                // Mods that are already in their wanted state are reported and skipped.
                ModSwitchState state = ReadSwitch(mod.Folder); if (state.Desired == state.Applied) { report.Add(mod.Info.Title + " 未变更（" + state.Desired + "）。"); continue; }
                // The running check repeats before every single move, so a client that starts
                // mid-switch stops the run and the rollback follows.
                if (Running()) { report.Add(mod.Info.Title + ": Aion is running; it switches when every client is closed."); continue; }
                var moves = new List<string[]>();
                try {
                    // Turning off parks each movable file under Mods/<name>/disabled/<relative>;
                    // for example, Data/x.xml goes to Mods/<name>/disabled/Data/x.xml.
                    if (state.Desired == "off") {
                        List<InstalledFile> owned = null; if (inventory.features != null) inventory.features.TryGetValue(mod.Name, out owned);
                        foreach (string relative in Movable(mod)) { string from = ClientPath(root, relative), to = ClientPath(root, "Mods/" + mod.Name + "/disabled/" + relative);
                            if (!File.Exists(from)) throw new FileNotFoundException(relative + " 缺失；未做任何切换。");
                            if (File.Exists(to)) throw new IOException(relative + " 的禁用副本已存在；未做任何切换。");
                            // If the inventory recorded a hash at install time, a file changed
                            // since then aborts the switch instead of parking edited content.
                            string hash = Hash(from); InstalledFile original = owned == null ? null : owned.FirstOrDefault(x => x != null && string.Equals(Normal(x.path ?? ""), relative, StringComparison.OrdinalIgnoreCase));
                            if (original != null && !string.IsNullOrEmpty(original.installedSha256) && !string.Equals(original.installedSha256, hash, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException(relative + " 自安装后已变化；未做任何切换。");
                            if (Running()) throw new InvalidOperationException("切换 " + mod.Info.Title + " 时永恒之塔已启动。");
                            // Each pair is stored as (current location, original location), so
                            // rollback moves the file back.
                            Move(from, to); moves.Add(new string[] { to, from }); state.Parked[relative] = hash;
                        }
                    } else {
                        // Turning on requires the client slot to be empty and the parked copy to
                        // still have its recorded hash.
                        foreach (var pair in state.Parked) {
                            string from = ClientPath(root, pair.Key), to = ClientPath(root, "Mods/" + mod.Name + "/disabled/" + pair.Key);
                            if (File.Exists(from)) throw new IOException(pair.Key + " 在模组关闭期间又被安装；未做任何切换。");
                            if (!File.Exists(to) || Hash(to) != pair.Value) throw new InvalidDataException(pair.Key + " 的禁用副本缺失或已变化；未做任何切换。");
                            if (Running()) throw new InvalidOperationException("切换 " + mod.Info.Title + " 时永恒之塔已启动。");
                            Move(to, from); moves.Add(new string[] { from, to });
                        } state.Parked.Clear();
                    }
                    // The state is saved only after every move succeeds; a save failure is caught
                    // below and the moves are undone, so files and state.json still match.
                    state.Applied = state.Desired; SaveSwitch(mod.Folder, state); report.Add(mod.Info.Title + " " + state.Applied + "：已移动 " + moves.Count + " 个文件。");
                } catch (Exception ex) {
                    // Other exception types propagate without a rollback.
                    if (!(ex is IOException) && !(ex is UnauthorizedAccessException) && !(ex is InvalidDataException) && !(ex is InvalidOperationException)) throw;
                    // Undoes the moves in reverse order.
                    for (int index = moves.Count - 1; index >= 0; index--) Move(moves[index][0], moves[index][1]);
                    report.Add(mod.Info.Title + " 未能切换：" + ex.Message);
                }
            }
            // The report is empty only when there were no switchable mods; otherwise lines are
            // joined with CRLF.
            return report.Count == 0 ? "没有可切换的文件模组。" : string.Join("\r\n", report);
        }
    }
}
