/*
 * Works out which of five text and voice languages are present on disk, checks a chosen pair and
 * merges it into the launcher's saved preferences. It also manages staging folders for language
 * downloads. A voice counts as installed when at least one .pak exists under its resolved sounds
 * folder, and a text when its data archive exists. Staging paths are checked for links before use,
 * and folders are removed without following any link inside them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Cylerio {
    /// <summary>
    /// One entry of a language picker; the shown name marks a language that is not installed.
    /// </summary>
    public sealed class LanguageOption {
        public string Code;
        public string Name;
        public bool Available;
        public override string ToString() { return Available ? Name : Name + "（未安装）"; }
    }

    /// <summary>
    /// The text and voice languages the launcher handles, which of them are installed, and the
    /// saved choice in Mods/Launcher/preferences.json.
    /// </summary>
    public static class LanguageSelection {
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer();
        /// <summary>
        /// The keys are the only codes Validate accepts, and their order is the order in which
        /// Options lists them.
        /// </summary>
        private static readonly Dictionary<string, string> Names = new Dictionary<string, string> {
            { "enu", "英语" }, { "fra", "法语" }, { "rus", "俄语" }, { "chs", "简体中文" }, { "kor", "韩语" }
        };

        private static string PreferencesPath(string root) {
            return Path.Combine(root, "Mods", "Launcher", "preferences.json");
        }

        private static bool Installed(string root, string code, bool voices, string packs) {
            if (voices) {
                string sounds = Languages.Source(root, packs, Languages.Pack(root, code, "sounds", packs));
                return Directory.Exists(sounds) && Directory.EnumerateFiles(sounds, "*.pak", SearchOption.AllDirectories).Any();
            }
            // English and Korean text sit at fixed client paths. The data archives of the other
            // languages are found through Languages.Pack and Languages.Source.
            string data = code == "enu" ? "L10N/enu/data/data.pak" : code == "kor" ? "Data/Strings/Strings.pak"
                : Languages.Pack(root, code, "data/data.pak", packs);
            return File.Exists(Languages.Source(root, packs, data));
        }

        public static List<LanguageOption> Options(string root, bool voices) {
            // packs is passed as null here, unlike Validate, which takes the caller's value.
            return Names.Select(x => new LanguageOption { Code = x.Key, Name = x.Value, Available = Installed(root, x.Key, voices, null) }).ToList();
        }

        public static void Validate(string root, string text, string voice, string packs) {
            // Text is checked before voice, so a bad text code is reported even when the voice
            // code is also bad.
            foreach (bool voices in new[] { false, true }) {
                string code = voices ? voice : text, kind = voices ? "语音" : "文本";
                if (code == null || !Names.ContainsKey(code)) throw new ArgumentException("不支持的" + kind + "语言：" + code);
                if (!Installed(root, code, voices, packs))
                    throw new InvalidOperationException(Names[code] + kind + "尚未安装，请先从语言包库安装或选择其他语言。");
            }
        }

        public static Dictionary<string, object> Preferences(string root) {
            string path = PreferencesPath(root);
            return (File.Exists(path) ? Json.Deserialize<Dictionary<string, object>>(File.ReadAllText(path)) : null)
                ?? new Dictionary<string, object>();
        }

        public static string Selected(Dictionary<string, object> preferences, string key) {
            object value;
            // A missing key, a non-string value such as 3, and a blank string all give "enu".
            return preferences.TryGetValue(key, out value) && !string.IsNullOrWhiteSpace(value as string) ? (string)value : "enu";
        }

        public static void SaveFields(string root, Dictionary<string, object> fields) {
            Dictionary<string, object> preferences = Preferences(root);
            // Incoming fields overwrite keys of the same name, and every other stored key is kept.
            foreach (var field in fields) preferences[field.Key] = field.Value;
            Directory.CreateDirectory(Path.GetDirectoryName(PreferencesPath(root)));
            CustomQuests.SaveState(PreferencesPath(root), preferences);
        }
    }

    /// <summary>
    /// One pack that the language pack library offers.
    /// </summary>
    public sealed class LanguageDownload {
        public string code;
        public string kind;
    }

    public static class LanguageDownloads {
        public static List<LanguageDownload> Catalog(string root) {
            string path = Path.Combine(root, "Mods", "Languages", "catalog.json");
            // A missing catalog gives an empty list.
            return (File.Exists(path) ? new JavaScriptSerializer().Deserialize<List<LanguageDownload>>(File.ReadAllText(path)) : null)
                ?? new List<LanguageDownload>();
        }

        /// <summary>
        /// A client-relative folder named with 32 lowercase hex digits, which Languages.Sweep
        /// discards once it is a day old.
        /// </summary>
        public static string StagingFolder() {
            return "~Lang/" + Guid.NewGuid().ToString("N");
        }

        public static void NoLinks(string root, string relative) {
            string path = root;
            // Both slash kinds split the path and empty parts are dropped. Each prefix that exists
            // as a directory is checked from root downward, and root itself is never checked.
            foreach (string part in relative.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries)) {
                path = Path.Combine(path, part);
                if (Directory.Exists(path) && Languages.Linked(path))
                    throw new IOException("Language staging folders must not be links: " + relative);
            }
        }

        /// <summary>
        /// A link inside the folder is removed itself, never what it points to. A folder that
        /// cannot be deleted now is left for a later Sweep.
        /// </summary>
        public static void Discard(string folder) {
            // Only IOException and UnauthorizedAccessException are swallowed; any other exception
            // reaches the caller.
            try { Remove(new DirectoryInfo(folder)); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        private static void Remove(DirectoryInfo folder) {
            if (!folder.Exists) return;
            // A linked folder's entries are never listed, so only the link itself is deleted. The
            // closing Delete is non-recursive and relies on the folder having been emptied first.
            if (!Languages.Linked(folder.FullName))
                foreach (FileSystemInfo item in folder.EnumerateFileSystemInfos())
                    if (item is DirectoryInfo) Remove((DirectoryInfo)item); else item.Delete();
            folder.Delete();
        }
    }
}
