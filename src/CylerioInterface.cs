/*
 * Switches the interface mod among off, on and layout by rewriting client files from the variants
 * listed in Mods/CylerioUI/interface.json. SetDesired and SetTheme only record a checked choice in
 * interface-state.json. ReadState fills gaps in that file so every reader gets a valid Desired and
 * a non-null Stamps map. Apply compares the wanted state and theme, and the stamps of the files it
 * last wrote, with what was applied. When they differ it builds every new archive and loose file
 * in memory, writes them all or restores all, and then saves what it applied. It writes nothing
 * while ModCatalog.Running() is true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Cylerio {
    /// <summary>
    /// The interface mod in Mods/CylerioUI: off, skin ("on") or full HUD ("layout") with a theme.
    /// A choice is saved at once and carried into the client's files by Apply at the next game
    /// start.
    /// </summary>
    public static class CylerioInterface {
        private const string Folder = "Mods/CylerioUI";
        private static readonly string[] States = { "off", "on", "layout" };
        /// <summary>
        /// The limit is raised to 16 * 1024 * 1024 = 16,777,216 characters so that a large manifest
        /// or state file still deserializes.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 16 * 1024 * 1024 };

        private static string ManifestPath(string root) { return Path.Combine(root, Folder, "interface.json"); }
        private static string StatePath(string root) { return Path.Combine(root, Folder, "interface-state.json"); }

        public static bool Installed(string root) { return File.Exists(ManifestPath(root)); }

        public static InterfaceManifest ReadManifest(string root) {
            // A missing manifest throws from ReadAllText, and a file that deserializes to null
            // becomes InvalidDataException here.
            InterfaceManifest manifest = Json.Deserialize<InterfaceManifest>(File.ReadAllText(ManifestPath(root)));
            if (manifest == null) throw new InvalidDataException("Cylerio 界面清单为空。");
            return manifest;
        }

        public static InterfaceState ReadState(string root) {
            string path = StatePath(root);
            InterfaceState state = (File.Exists(path) ? Json.Deserialize<InterfaceState>(File.ReadAllText(path)) : null) ?? new InterfaceState();
            // Any Desired outside States, including null, becomes "on". Applied is kept as stored.
            if (!States.Contains(state.Desired)) state.Desired = "on";
            // An empty map makes Apply's stamp check pass, because All over no items is true.
            if (state.Stamps == null) state.Stamps = new Dictionary<string, InterfaceStamp>();
            return state;
        }

        public static List<InterfaceTheme> Themes(InterfaceManifest manifest) {
            return manifest.themes == null || manifest.themes.list == null ? new List<InterfaceTheme>() : manifest.themes.list;
        }

        /// <summary>
        /// The listed theme, else the manifest's default when listed, else the first theme.
        /// </summary>
        public static string Theme(InterfaceManifest manifest, string id) {
            // With themes aether and ember and default aether: id "ember" gives ember, id "x" or
            // null gives aether, and an empty list gives null. On an empty list the lambdas never
            // run, so a null manifest.themes is never read.
            List<InterfaceTheme> list = Themes(manifest);
            if (list.Any(x => x.id == id)) return id;
            if (list.Any(x => x.id == manifest.themes.@default)) return manifest.themes.@default;
            return list.Count > 0 ? list[0].id : null;
        }

        public static string AppliedTheme(InterfaceManifest manifest, InterfaceState state) {
            // This is null unless the applied state is layout, the same rule Apply uses for the
            // wanted theme, so the two compare equal for off and on.
            return state.Applied == "layout" ? Theme(manifest, state.AppliedTheme) : null;
        }

        private static void Save(string root, InterfaceState state) {
            CustomQuests.SaveState(StatePath(root), state);
        }

        public static void SetDesired(string root, string desired) {
            if (!States.Contains(desired)) throw new ArgumentException("未知的界面状态：" + desired);
            InterfaceState state = ReadState(root); state.Desired = desired; Save(root, state);
        }

        public static void SetTheme(string root, string theme) {
            // Reading the manifest throws when the mod is not installed. The theme is stored
            // whatever Desired is, but it is used only while Desired is layout.
            if (!Themes(ReadManifest(root)).Any(x => x.id == theme)) throw new ArgumentException("未知的完整 HUD 主题：" + theme);
            InterfaceState state = ReadState(root); state.Theme = theme; Save(root, state);
        }

        /// <summary>
        /// A theme's layout file for this archive member overrides the member's layout variant.
        /// </summary>
        private static string Variant(InterfaceManifest manifest, string desired, string theme, string archive, string member, InterfaceEntry entry) {
            Dictionary<string, Dictionary<string, string>> archives; Dictionary<string, string> members; string themed;
            // Example: when ember maps Textures/ui/ui.pak's hud_layout.xml to
            // themes/ember/hud_layout.xml, layout with ember returns that path, while layout with
            // aether falls back to the entry's layout variant. Loose files pass a null archive, so
            // themes never reach them. theme is null whenever the manifest has no themes, so the
            // check stops before manifest.themes is read.
            if (desired == "layout" && theme != null && archive != null && manifest.themes.layout != null &&
                manifest.themes.layout.TryGetValue(theme, out archives) && archives.TryGetValue(archive, out members) &&
                members.TryGetValue(member, out themed)) return themed;
            // A null variant means the archive member is left as it is, or the loose file is
            // deleted.
            return desired == "off" ? entry.off : desired == "on" ? entry.on : entry.layout;
        }

        private static InterfaceStamp Stamp(string path) {
            FileInfo file = new FileInfo(path);
            return new InterfaceStamp { Length = file.Length, Ticks = file.LastWriteTimeUtc.Ticks };
        }

        public static string Apply(string root) {
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            if (!Installed(root)) return "Cylerio 界面未安装。";
            InterfaceManifest manifest = ReadManifest(root); InterfaceState state = ReadState(root);
            string theme = state.Desired == "layout" ? Theme(manifest, state.Theme) : null;
            // Length and write time show whether another program rewrote a file since it was applied.
            bool stamped = state.Stamps.All(x => {
                string path = ModCatalog.ClientPath(root, x.Key);
                InterfaceStamp now = File.Exists(path) ? Stamp(path) : null;
                return now != null && x.Value != null && now.Length == x.Value.Length && now.Ticks == x.Value.Ticks;
            });
            // Example: a state holding Desired off and Applied off with no stamps counts as
            // unchanged here, because both themes are null and the empty stamp check passes.
            if (state.Applied == state.Desired && AppliedTheme(manifest, state) == theme && stamped) return "Cylerio 界面未变更（" + state.Desired + "）。";
            // This is checked only once a change is needed. The state is not saved, so a later
            // Apply tries again.
            if (ModCatalog.Running()) return "Cylerio 界面：永恒之塔正在运行；关闭所有客户端后下次开始游戏时切换。";
            // Every new byte array is built before any client file is written, so a missing
            // variant or an unreadable archive throws with the client untouched.
            var writes = new Dictionary<string, byte[]>(); var deletes = new List<string>();
            Func<string, byte[]> variantBytes = variant => File.ReadAllBytes(ModCatalog.ClientPath(root, Folder + "/" + variant));
            foreach (var archive in manifest.archives) {
                var replacements = new Dictionary<string, byte[]>();
                foreach (var member in archive.Value.entries) {
                    string variant = Variant(manifest, state.Desired, theme, archive.Key, member.Key, member.Value);
                    if (variant != null) replacements.Add(member.Key, variantBytes(variant));
                }
                // Each archive is rebuilt from its current client bytes with only the non-null
                // members replaced. A member whose variant is null keeps whatever the archive
                // holds now.
                if (replacements.Count > 0) writes.Add(archive.Key, new QuestPak(File.ReadAllBytes(ModCatalog.ClientPath(root, archive.Key))).Build(replacements));
            }
            foreach (var file in manifest.files) {
                string variant = Variant(manifest, state.Desired, theme, null, file.Key, file.Value);
                // Example: bin64/cylerio_hud.cfg is deleted for off, because its off variant is
                // null, and written from on/cylerio_hud.cfg for on. Add throws if a loose file
                // repeats an archive path, still before any write.
                if (variant != null) writes.Add(file.Key, variantBytes(variant)); else deletes.Add(file.Key);
            }
            // Include receives the same writes map. After writing, the map is checked for
            // CompanionArt.IndexPath so that file gets recorded.
            CompanionArt.Include(root, writes);
            // Every file is written, or on a failure every file touched so far is put back.
            var originals = new Dictionary<string, byte[]>();
            foreach (string relative in writes.Keys.Concat(deletes)) {
                string path = ModCatalog.ClientPath(root, relative);
                originals[relative] = File.Exists(path) ? File.ReadAllBytes(path) : null;
            }
            var touched = new List<string>();
            try {
                foreach (var item in writes) {
                    string path = ModCatalog.ClientPath(root, item.Key);
                    // The path is listed before its write, so a file left half written by a
                    // failing write is restored as well.
                    touched.Add(item.Key); Directory.CreateDirectory(Path.GetDirectoryName(path)); File.WriteAllBytes(path, item.Value);
                }
                foreach (string relative in deletes) { touched.Add(relative); File.Delete(ModCatalog.ClientPath(root, relative)); }
            } catch {
                foreach (string relative in touched) {
                    string path = ModCatalog.ClientPath(root, relative);
                    if (originals[relative] != null) File.WriteAllBytes(path, originals[relative]); else if (File.Exists(path)) File.Delete(path);
                }
                // On failure the state is not saved, so Applied and Stamps still describe the
                // restored files.
                throw;
            }
            if (writes.ContainsKey(CompanionArt.IndexPath)) GeneratedFiles.Record(root, new[] { CompanionArt.IndexPath });
            state.Applied = state.Desired; state.AppliedTheme = theme;
            // Only written files are stamped, and only after writing, so the next Apply can tell
            // whether another program changed them.
            state.Stamps = writes.Keys.ToDictionary(x => x, x => Stamp(ModCatalog.ClientPath(root, x)));
            Save(root, state);
            return "Cylerio 界面已切换为 " + state.Applied + (theme == null ? "" : "（" + theme + "）") + "：写入 " + writes.Count + " 个文件，移除 " + deletes.Count + " 个。";
        }
    }
}
