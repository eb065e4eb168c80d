/*
 * Builds a composed localization in the client's prepared language slot by merging translated
 * text, fonts, textures, voices and movies from selected packs over the English resources. Prepare
 * validates the selection and gathers every input path. It reuses the saved state when each input
 * and output still carries its recorded length and timestamp. Otherwise it writes all outputs into
 * a staging or external folder, stamping each one into a LanguageState. Translations merges
 * strings, dialogue pages, font faces and the login notice, keeping English wherever names, ids,
 * commands or markup disagree. Install backs up owned files, copies the staged files into the
 * client and rolls back on failure, while Sweep removes old work folders.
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

namespace Cylerio
{
    public static class Languages
    {
        /// <summary>
        /// Client-relative folder that holds state.json, settings.json, the Packs tree that Source
        /// can redirect, and the Preserved backups.
        /// </summary>
        public const string Folder = "Mods/Languages";
        public const string Locale = "fra";
        /// <summary>
        /// Every generated output lives under Active. A saved ownership record may also name paths
        /// under LegacyActive, and Prepare rejects any other prefix.
        /// </summary>
        private const string Active = @"L10N/" + Locale;
        private const string LegacyActive = @"L10N/afl";
        private const string English = @"L10N/enu/data/data.pak";
        /// <summary>
        /// These revisions are stored in the state. A saved state with a different value fails
        /// Current, so raising one forces the next Prepare to rebuild instead of reusing.
        /// </summary>
        private const int RussianQuestDialogueRevision = 1;
        private const int ChineseDialogueRevision = 3;
        private const int ModTextRevision = 1;
        private const string ModTextMember = "cylerio/mod-text.tsv";
        private const string WebTextMember = "cylerio/web-text.json";
        private const string NpcFunctionMember = "cylerio/npc-functions.json";
        /// <summary>
        /// One mebibyte limit per runtime catalog member, checked against the located size before
        /// the member is read.
        /// </summary>
        private const int MaxModTextBytes = 1048576;
        private const string RussianQuestDialogueFont = "af_rus_quest_dialogue";
        private const string BundledTextFolder = "Mods/Launcher/CylerioText";
        private const string LoginNoticeLayout = @"ui/loginnotice.xml";
        private const string LoginNoticeMember = "cylerio/login-notice.json";
        private const int MaxLoginNoticeBytes = 16 * 1024;
        /// <summary>
        /// Matches quest dialogue members such as "dialogs/quest_q1234.html", either at the start
        /// or after a slash, ignoring case.
        /// </summary>
        private static readonly Regex QuestDialoguePath = new Regex(@"(?:^|/)quest_q[0-9]+\.html$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
        /// <summary>
        /// Captures a &lt;p&gt; opening tag, text containing no '&lt;' with at least one non-space
        /// character, and the closing tag. Paragraphs holding child tags never match, so the
        /// Russian font wrapper can't split existing markup.
        /// </summary>
        private static readonly Regex DialogueParagraph = new Regex(@"(?is)(<p\b[^>]*>)([^<]*[^\s<][^<]*)(</p\s*>)");
        /// <summary>
        /// Matches one whole tag and treats quoted attribute values as opaque, so a '&gt;' inside
        /// quotes does not end the tag.
        /// </summary>
        private static readonly Regex DialogueMarkup = new Regex(@"<(?:[^<>""']|""[^""]*""|'[^']*')*>");
        /// <summary>
        /// Formatting tokens that must survive translation: bracketed [%...] placeholders, %name or
        /// %name1 variables, a literal %% and escaped \n, \r or \t. For example "%0" matches
        /// through the digit branch.
        /// </summary>
        private static readonly Regex DialogueFormats = new Regex(
            @"\[%[^\]]+\]|%(?:[A-Za-z_]*\d+|[A-Za-z_]+)|%%|\\[nrt]");
        /// <summary>
        /// Strict UTF-8 without a byte order mark. Invalid bytes throw instead of being replaced,
        /// so a corrupt catalog fails loudly.
        /// </summary>
        private static readonly UTF8Encoding Utf8 = new UTF8Encoding(false, true);
        /// <summary>
        /// Raises the serializer's default length limit to 64 MiB so large state files and catalogs
        /// deserialize.
        /// </summary>
        private static readonly JavaScriptSerializer Json = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 * 1024 };
        private static readonly Regex NpcFunctions = new Regex(
            @"(?is)<npcfuncs\b[^>]*>.*?</npcfuncs\s*>");
        /// <summary>
        /// Matches a leaf element whose closing tag repeats its name through backreference \2.
        /// Group 1 is the opening tag, group 3 the tag-free label and group 4 the closing tag.
        /// </summary>
        private static readonly Regex NpcFunction = new Regex(
            @"(?is)(<([A-Za-z_][\w.-]*)\b[^>]*>)([^<>]*)(</\2\s*>)");

        /// <summary>
        /// Joins a slash-separated logical path under root using the platform separator.
        /// </summary>
        private static string PathAt(string root, string relative)
        {
            return Path.Combine(root,
                relative.Replace('/', Path.DirectorySeparatorChar));
        }

        /// <summary>
        /// Resolves a logical path to a disk path. Paths under Mods/Languages/Packs/ go to the
        /// packs folder when one is given, with that prefix removed:
        /// "Mods/Languages/Packs/rus/data/data.pak" with packs "D:\p" becomes
        /// "D:\p\rus\data\data.pak". Every other path stays under root.
        /// </summary>
        internal static string Source(
            string root, string packs, string relative)
        {
            var prefix = Folder + @"/Packs/";
            if (packs == null || !relative.StartsWith(
                    prefix, StringComparison.Ordinal))
                return PathAt(root, relative);
            return PathAt(packs, relative.Substring(prefix.Length));
        }

        /// <summary>
        /// Prefers a mod pack folder or file for the code. If none exists, it falls back to the
        /// client's L10N/&lt;code&gt;/&lt;part&gt;. The slot locale always keeps the pack path,
        /// because L10N/fra is the folder this class writes its outputs into.
        /// </summary>
        internal static string Pack(
            string root, string code, string part, string packs)
        {
            var candidate = Folder + @"/Packs/" + code + "/" + part;
            if (Directory.Exists(Source(root, packs, candidate)) ||
                File.Exists(Source(root, packs, candidate)))
                return candidate;
            return code == Locale ? candidate : @"L10N/" + code + "/" + part;
        }

        public static List<LanguageOption> Options(string root, bool voices)
        {
            return LanguageSelection.Options(root, voices);
        }

        public static void Validate(
            string root, string text, string voice, string packs = null)
        {
            LanguageSelection.Validate(root, text, voice, packs);
        }

        /// <summary>
        /// Only English or the slot locale can be launched. Every existing -lang: switch (at the
        /// start or after whitespace, any case) is removed before one uppercase switch is appended.
        /// For example "-ip:1 -lang:ENG" with "fra" becomes "-ip:1 -lang:FRA".
        /// </summary>
        public static string Arguments(string arguments, string locale)
        {
            if (locale != "enu" && locale != Locale)
                throw new ArgumentException("Unsupported prepared locale.");
            return Regex.Replace(arguments,
                @"(?i)(?:^|\s)-lang:[^\s]+", "").Trim() +
                " -lang:" + locale.ToUpperInvariant();
        }

        /// <summary>
        /// Treats any reparse point, such as a symbolic link or junction, as a link.
        /// </summary>
        internal static bool Linked(string path)
        {
            return (File.GetAttributes(path) &
                FileAttributes.ReparsePoint) != 0;
        }

        /// <summary>
        /// Scans four containers for leftover work folders and discards each one named by 8 or 32
        /// lowercase hex digits and last written at least a day ago. IO and access errors are
        /// swallowed per container, so one unreadable container does not stop the others.
        /// </summary>
        public static void Sweep(string root)
        {
            var install = Path.Combine(Path.GetTempPath(), "CylerioLanguages");
            var roots = new[] {
                Path.Combine(install, "Backups"),
                install,
                Path.Combine(Environment.GetFolderPath(
                    Environment.SpecialFolder.LocalApplicationData),
                    "Cylerio", "LanguageBackups"),
                PathAt(root, "~Lang")
            };
            foreach (var container in roots)
            {
                try
                {
                    // Linked containers and folders are skipped so that discarding never follows a
                    // link into another tree.
                    if (!Directory.Exists(container) || Linked(container)) continue;
                    foreach (var directory in Directory.GetDirectories(container))
                    {
                        // The 32-digit form matches Guid "N" names. The one-day age check leaves
                        // recently written folders in place.
                        if (!Regex.IsMatch(Path.GetFileName(directory),
                                @"^(?:[0-9a-f]{8}|[0-9a-f]{32})$") ||
                            Linked(directory) ||
                            DateTime.UtcNow - Directory.GetLastWriteTimeUtc(directory) <
                            TimeSpan.FromDays(1)) continue;
                        LanguageDownloads.Discard(directory);
                    }
                }
                catch (IOException)
                {
                }
                catch (UnauthorizedAccessException)
                {
                }
            }
        }

        /// <summary>
        /// Captures the length and UTC last-write ticks only. Write and Copy fill in the hash
        /// afterwards.
        /// </summary>
        private static LanguageStamp Stamp(string path)
        {
            var file = new FileInfo(path);
            return new LanguageStamp
            {
                Length = file.Length,
                Ticks = file.LastWriteTimeUtc.Ticks
            };
        }

        /// <summary>
        /// A null stamp on either side counts as different, so a missing record always forces a
        /// rebuild or a failure.
        /// </summary>
        private static bool Same(LanguageStamp a, LanguageStamp b)
        {
            return a != null && b != null && a.Length == b.Length && a.Ticks == b.Ticks;
        }

        /// <summary>
        /// Lowercase hex SHA-256 of the file contents, 64 characters long.
        /// </summary>
        private static string HashFile(string path)
        {
            using (var sha = SHA256.Create())
            using (var file = File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(file))
                    .Replace("-", "").ToLowerInvariant();
        }

        private static string Relative(string root, string file)
        {
            return file.Substring(root.TrimEnd(
                Path.DirectorySeparatorChar).Length + 1).Replace('\\', '/');
        }

        /// <summary>
        /// Recursively lists logical paths (relative + "/" + name), with each folder's files listed
        /// before its subfolders. A missing folder yields an empty list. A linked folder or file
        /// throws, so links cannot bring outside content into the inputs.
        /// </summary>
        private static IEnumerable<string> Files(
            string root, string relative, string packs = null)
        {
            var path = Source(root, packs, relative);
            if (!Directory.Exists(path)) return new string[0];
            if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Language folders must not be directory links.");
            var result = new List<string>();
            foreach (var item in Directory.GetFiles(path))
            {
                if ((File.GetAttributes(item) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Language files must not be links.");
                result.Add(relative + "/" + Path.GetFileName(item));
            }
            foreach (var item in Directory.GetDirectories(path))
                result.AddRange(Files(root, relative + "/" +
                    Path.GetFileName(item), packs));
            return result;
        }

        /// <summary>
        /// Collects every file whose stamp decides reuse. English data, base and texture paks are
        /// always included, plus the English string XML files and loading bitmaps. The list is
        /// de-duplicated ignoring case and sorted ordinally, so the same selection always gives the
        /// same order.
        /// </summary>
        private static List<string> Inputs(
            string root, string text, string voice, string packs)
        {
            var result = new List<string> {
                English,
                @"L10N/enu/enu.pak",
                @"L10N/enu/textures/textures.pak"
            };
            result.AddRange(Files(root, @"L10N/enu/data/Strings")
                .Where(x => x.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)));
            result.AddRange(Files(root, @"L10N/enu/textures/Loading")
                .Where(x => x.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase)));
            if (text == "kor")
            {
                result.AddRange(new[] {
                    @"Data/Strings/Strings.pak",
                    // Korean keeps its native Hangul font atlases, including
                    // the small graphic glyphs used by quest UI text.
                    @"Data/fonts/fonts.pak",
                    @"Data/ui/ui.pak"
                });
                // Korean dialogue lives under Data/Dialogs and its ui catalog
                // lives under Data/ui.
                result.AddRange(Files(root, @"Data/Dialogs")
                    .Where(x => x.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)));
            }
            // For Korean the pack's data.pak is optional, because Korean text comes from the
            // client's Data tables. For every other non-English text the pack path is added
            // unconditionally, and its textures pak only when present.
            if (text != "enu")
            {
                var pack = Pack(root, text, "data/data.pak", packs);
                if (text != "kor" ||
                    File.Exists(Source(root, packs, pack)))
                    result.Add(pack);
                var textures = Pack(root, text, "textures/textures.pak", packs);
                if (File.Exists(Source(root, packs, textures))) result.Add(textures);
            }
            // Sound paks come from the voice pack, or from the client's L10N/<voice>/sounds when
            // no mod pack folder exists.
            result.AddRange(Files(root, Pack(root, voice, "sounds", packs), packs)
                .Where(x => x.EndsWith(".pak", StringComparison.OrdinalIgnoreCase)));
            // Movies fall back to the original English videos when the voice source has no movie
            // folder.
            var movies = Pack(root, voice, "data/cutscene/movie", packs);
            if (!Directory.Exists(Source(root, packs, movies)))
                movies = @"L10N/enu/data/cutscene/movie";
            result.AddRange(Files(root, movies, packs)
                .Where(x => x.EndsWith(".bik", StringComparison.OrdinalIgnoreCase)));
            return result.Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(x => x, StringComparer.Ordinal).ToList();
        }

        /// <summary>
        /// Reuse requires state version 2, the current revisions, the same input count, and each
        /// current input recorded with identical length and timestamp. Because the counts match and
        /// every current input is found, the recorded input set equals the current one. Each
        /// recorded output must also still exist with its recorded stamp.
        /// </summary>
        private static bool Current(string root, LanguageState state,
            List<string> inputs, string packs)
        {
            if (state == null || state.Version != 2 ||
                state.Inputs.Count != inputs.Count) return false;
            if (state.ModTextRevision != ModTextRevision) return false;
            if (state.Text == "rus" &&
                state.RussianQuestDialogueRevision != RussianQuestDialogueRevision)
                return false;
            if (state.Text == "chs" &&
                state.ChineseDialogueRevision != ChineseDialogueRevision)
                return false;
            foreach (var input in inputs)
                if (!state.Inputs.ContainsKey(input) ||
                    !Same(state.Inputs[input], Stamp(Source(root, packs, input)))) return false;
            foreach (var item in state.Outputs)
                if (!File.Exists(PathAt(root, item.Key)) ||
                    !Same(item.Value, Stamp(PathAt(root, item.Key)))) return false;
            return true;
        }

        /// <summary>
        /// Throws while any process with either listed name is still running. Each process handle
        /// is disposed as it is checked. Install calls this again before every file it replaces.
        /// </summary>
        private static void Closed()
        {
            foreach (var name in new[] { "aion", "aion.bin" })
                foreach (var process in Process.GetProcessesByName(name))
                    using (process)
                        if (!process.HasExited)
                            throw new InvalidOperationException(
                                "Close Aion normally before preparing a different language. An unchanged prepared language can be reused.");
        }

        /// <summary>
        /// Indexes rows by their &lt;name&gt; child, ignoring case. The first row with a name wins,
        /// and rows without a name are left out.
        /// </summary>
        private static Dictionary<string, XElement> Rows(XElement tree)
        {
            var result = new Dictionary<string, XElement>(StringComparer.OrdinalIgnoreCase);
            foreach (var element in tree.Elements())
            {
                var name = (string)element.Element("name");
                if (name != null && !result.ContainsKey(name)) result.Add(name, element);
            }
            return result;
        }

        /// <summary>
        /// Walks the English rows and keeps their order and ids. A row takes the native body only
        /// when a native row with the same name has the same id and a body, and the English body
        /// holds no URL, [%web: or [%shoplink. Otherwise it counts as a fallback. For example,
        /// English STR_X id 5 with native STR_X id 6 stays English.
        /// </summary>
        private static byte[] Strings(byte[] current, byte[] translation, LanguageState state)
        {
            var english = QuestBinaryXml.Decode(current);
            var native = Rows(QuestBinaryXml.Decode(translation));
            foreach (var row in english.Elements())
            {
                var name = (string)row.Element("name");
                // For Russian, these two HTML attribute rows always keep their English body.
                if (state.Text == "rus" &&
                    (name == "STR_HTML_DIALOG_BODY_ATTRIBUTE" ||
                        name == "STR_HTML_QUEST_BODY_ATTRIBUTE"))
                {
                    state.FallbackStrings++;
                    continue;
                }
                var source = name != null && native.TryGetValue(name, out var value) ? value : null;
                var exact = source != null &&
                    (string)source.Element("id") == (string)row.Element("id");
                if (!exact || source.Element("body") == null ||
                    Regex.IsMatch(row.Element("body")?.Value ?? "",
                        @"(?i)https?://|\[%web:|\[%shoplink"))
                {
                    state.FallbackStrings++;
                    continue;
                }
                var body = row.Element("body");
                // An English row without a body gets an empty one, so a native body can still be
                // copied in.
                if (body == null)
                {
                    body = new XElement("body");
                    row.Add(body);
                }
                // Copies each native node, so the native tree is never modified.
                body.ReplaceNodes(source.Element("body").Nodes().Select(Clone));
                state.Strings++;
            }
            // For Chinese, a native-only Hippolyta row is appended as a copy and counted as a
            // translated string.
            if (state.Text == "chs" &&
                native.TryGetValue("STR_DIC_N_Hippolyta", out var hippolyta) &&
                !Rows(english).ContainsKey("STR_DIC_N_Hippolyta"))
            {
                english.Add(new XElement(hippolyta));
                state.Strings++;
            }
            return QuestBinaryXml.Encode(english);
        }

        /// <summary>
        /// Elements are deep-copied and text is copied as plain text, so a CDATA section becomes
        /// ordinary text. Any other node is treated as a comment.
        /// </summary>
        private static XNode Clone(XNode node)
        {
            if (node is XElement element) return new XElement(element);
            if (node is XText text) return new XText(text.Value);
            return new XComment(((XComment)node).Value);
        }

        /// <summary>
        /// For each English shader it takes the native shader with the same name, or the native
        /// "default" shader, and uses that shader's first font. Only English fonts whose face
        /// matches a .ttf in the English pack are renamed, through their name and editor_name, so
        /// sizes and colours stay English.
        /// </summary>
        private static byte[] FontFaces(byte[] current, byte[] translation,
            HashSet<string> nativeFaces, bool russian)
        {
            var english = QuestBinaryXml.Decode(current);
            var native = QuestBinaryXml.Decode(translation);
            var shaders = native.Elements("fontshader")
                .Where(x => x.Attribute("name") != null)
                .GroupBy(x => (string)x.Attribute("name"))
                .ToDictionary(x => x.Key, x => x.First());
            shaders.TryGetValue("default", out var nativeDefault);
            foreach (var shader in english.Elements("fontshader"))
            {
                if (!shaders.TryGetValue((string)shader.Attribute("name") ?? "",
                        out var nativeShader))
                    nativeShader = nativeDefault;
                var source = nativeShader == null ? null
                    : nativeShader.Element("font");
                if (source == null) continue;
                foreach (var font in shader.Elements("font"))
                {
                    if (!nativeFaces.Contains((string)font.Attribute("name") ?? ""))
                        continue;
                    foreach (var name in new[] { "name", "editor_name" })
                        if (source.Attribute(name) != null)
                            font.SetAttributeValue(name, (string)source.Attribute(name));
                }
            }
            // Russian adds a copy of quest_summary under the custom font name with logical size
            // -15 and a fixed colour. Single throws unless exactly one quest_summary shader
            // exists.
            if (russian)
            {
                var custom = new XElement(english.Elements("fontshader")
                    .Single(x => (string)x.Attribute("name") == "quest_summary"));
                custom.SetAttributeValue("name", RussianQuestDialogueFont);
                var font = custom.Element("font");
                font.SetAttributeValue("logical_size", "-15");
                font.SetAttributeValue("color", "48,36,5,255");
                english.Add(custom);
            }
            return QuestBinaryXml.Encode(english);
        }

        /// <summary>
        /// Returns the first value of name= in either quote style, with the closing quote matched
        /// by backreference, or null when the attribute is absent. The name is inserted into the
        /// pattern as given.
        /// </summary>
        private static string Attribute(string text, string name)
        {
            var match = Regex.Match(text,
                @"(?is)\b" + name + @"\s*=\s*([""'])(.*?)\1");
            return match.Success ? match.Groups[2].Value : null;
        }
        /// <summary>
        /// Builds an order-free signature of all action-like attributes, with lowercased names,
        /// sorted and joined by newlines. For example href="x" cmd='y' gives "cmd=y\nhref=x", so
        /// two fragments compare equal when they carry the same commands in any order.
        /// </summary>
        private static string Commands(string text)
        {
            return string.Join("\n", Regex.Matches(text,
                @"(?is)\b(href|action|cmd|command|event)\s*=\s*([""'])(.*?)\2")
                .Cast<Match>()
                .Select(x => x.Groups[1].Value.ToLowerInvariant() + "=" +
                    x.Groups[3].Value)
                .OrderBy(x => x, StringComparer.Ordinal));
        }
        /// <summary>
        /// True when both strings have the same tags in the same order and the same multiset of
        /// formatting tokens in any order. For example "Hi %0&lt;br&gt;" and "Salut&lt;br&gt; %0"
        /// match.
        /// </summary>
        private static bool SameDialogueMarkup(string original, string translated)
        {
            return DialogueMarkup.Matches(original).Cast<Match>().Select(x => x.Value)
                    .SequenceEqual(DialogueMarkup.Matches(translated).Cast<Match>()
                        .Select(x => x.Value), StringComparer.Ordinal) &&
                DialogueFormats.Matches(original).Cast<Match>().Select(x => x.Value)
                    .OrderBy(x => x, StringComparer.Ordinal)
                    .SequenceEqual(DialogueFormats.Matches(translated)
                        .Cast<Match>().Select(x => x.Value)
                        .OrderBy(x => x, StringComparer.Ordinal),
                        StringComparer.Ordinal);
        }

        /// <summary>
        /// Replaces labels inside npcfuncs blocks using the catalog, looked up by the trimmed
        /// label. A replacement is kept only when SameDialogueMarkup accepts it; otherwise the
        /// original element stays. A null catalog returns the text unchanged.
        /// </summary>
        private static string ChineseNpcFunctions(string original,
            Dictionary<string, string> labels)
        {
            if (labels == null) return original;
            return NpcFunctions.Replace(original, block => NpcFunction.Replace(
                block.Value, action =>
                {
                    var label = action.Groups[3].Value;
                    string translated;
                    if (label.Trim().Length == 0 ||
                        !labels.TryGetValue(label.Trim(), out translated))
                        return action.Value;
                    // A verified translation may include leading/trailing
                    // spacing. Preserve that native spacing around the label.
                    var leading = label.Substring(0,
                        label.Length - label.TrimStart(new char[0]).Length);
                    var trailing = label.Substring(
                        label.TrimEnd(new char[0]).Length);
                    var item = action.Groups[1].Value + leading +
                        translated.Trim() + trailing + action.Groups[4].Value;
                    return SameDialogueMarkup(action.Value, item)
                        ? item : action.Value;
                }));
        }

        /// <summary>
        /// Decodes both HTML members and applies the NPC labels to the English copy. It then
        /// indexes the native pages by name, using the first page for each name, and rewrites each
        /// English page. Unchanged output returns the original bytes rather than re-encoding them.
        /// Decoding or format errors keep the English bytes and record the member in
        /// SkippedDialogues, while any other exception propagates.
        /// </summary>
        private static byte[] Dialogue(byte[] current, byte[] translation,
            string name, LanguageState state,
            Dictionary<string, string> npcLabels = null)
        {
            try
            {
                var english = CustomQuests.DecodeHtml(current, name);
                var native = CustomQuests.DecodeHtml(translation, name);
                var original = ChineseNpcFunctions(english, npcLabels);
                var pages = new Regex(@"(?is)(<HtmlPage\b[^>]*>)(.*?)(</HtmlPage>)");
                var contents = new Regex(@"(?is)(<Contents\b[^>]*>)(.*?)(</Contents>)");
                var acts = new Regex(@"(?is)(<Act\b[^>]*>)(.*?)(</Act>)");
                var translatedPages = new Dictionary<string, string>();
                var russianQuest = state.Text == "rus" &&
                    QuestDialoguePath.IsMatch(name);
                foreach (Match item in pages.Matches(native))
                {
                    var pageName = Attribute(item.Groups[1].Value, "name");
                    if (pageName != null && !translatedPages.ContainsKey(pageName))
                        translatedPages.Add(pageName, item.Groups[2].Value);
                }
                var restored = pages.Replace(original, page => {
                    string translated;
                    var id = Attribute(page.Groups[1].Value, "name");
                    if (id == null || !translatedPages.TryGetValue(id, out translated))
                    {
                        state.FallbackPages++;
                        return page.Value;
                    }
                    // Chinese takes the whole translated page when its tags and tokens match the
                    // English page, and counts it only when it has Contents.
                    if (state.Text == "chs" &&
                        SameDialogueMarkup(page.Groups[2].Value, translated))
                    {
                        if (contents.IsMatch(translated)) state.DialoguePages++;
                        return page.Groups[1].Value + translated + page.Groups[3].Value;
                    }
                    var body = page.Groups[2].Value;
                    // Every English Contents block on the page is paired with the first Contents
                    // block of the translated page. It is replaced only when both carry the same
                    // command signature.
                    body = contents.Replace(body, content =>
                    {
                        var match = contents.Match(translated);
                        if (!match.Success || Commands(content.Groups[2].Value) !=
                            Commands(match.Groups[2].Value))
                        {
                            state.FallbackPages++;
                            return content.Value;
                        }
                        state.DialoguePages++;
                        var replacement = match.Groups[2].Value;
                        // The id is non-null here because pages without one returned earlier.
                        // Russian quest dialogue wraps each plain paragraph in the custom font,
                        // except on the summary page and on pages whose name ends with
                        // _quest_desc.
                        if (russianQuest && id != "quest_summary" &&
                            !id.EndsWith("_quest_desc", StringComparison.Ordinal))
                            replacement = DialogueParagraph.Replace(replacement, p =>
                                p.Groups[1].Value +
                                "<font font_xml=\"" + RussianQuestDialogueFont + "\">" +
                                p.Groups[2].Value + "</font>" + p.Groups[3].Value);
                        return content.Groups[1].Value + replacement + content.Groups[3].Value;
                    });
                    // Act blocks are paired by href with the first translated act that has the
                    // same href. An act without an href, without a partner, or with different
                    // commands stays English.
                    body = acts.Replace(body, act =>
                    {
                        var href = Attribute(act.Groups[1].Value, "href");
                        if (href == null) return act.Value;
                        var translatedAct = acts.Matches(translated).Cast<Match>()
                            .FirstOrDefault(x => Attribute(x.Groups[1].Value, "href") == href);
                        if (translatedAct == null ||
                            Commands(act.Value) != Commands(translatedAct.Value)) return act.Value;
                        return act.Groups[1].Value + translatedAct.Groups[2].Value + act.Groups[3].Value;
                    });
                    return page.Groups[1].Value + body + page.Groups[3].Value;
                });
                // The comparison is against the decoded English, so labels changed only by the NPC
                // catalog still cause re-encoding.
                return restored == english ? current :
                    CustomQuests.EncodeHtml(restored, name);
            }
            catch (Exception error)
            {
                if (error is XmlException ||
                    error is InvalidDataException)
                {
                    state.FallbackPages++;
                    state.SkippedDialogues.Add(name + ": " + error.Message);
                    return current;
                }
                throw;
            }
        }

        /// <summary>
        /// Maps English pack member names to replacement bytes. Other languages read matching
        /// members from the text pack, while Korean reads the client's own Data tables. The login
        /// notice is then localized, and fewer than 1000 translated strings rejects the whole pack
        /// as mismatched.
        /// </summary>
        private static Dictionary<string, byte[]> Translations(
            string root, string text, QuestPak english, LanguageState state,
            QuestPak textPack)
        {
            var result = new Dictionary<string, byte[]>();
            if (text == "enu") return result;
            if (text != "kor")
            {
                // Looks up members by lowercase name. Two pack names that differ only in case make
                // ToDictionary throw.
                var supported = textPack.Names.ToDictionary(x => x.ToLowerInvariant());
                // Chinese may include a normalized identifier -> translation
                // catalog for original-client NPC function labels. It is
                // deliberately not consulted for official French or Korean.
                Dictionary<string, string> chineseNpcFunctions = null;
                // The catalog must be a non-empty JSON object whose keys and values are all
                // non-blank, or preparation stops.
                if (text == "chs" && textPack.Contains(NpcFunctionMember))
                {
                    chineseNpcFunctions = Json.Deserialize<Dictionary<string, string>>(
                        Utf8.GetString(textPack.Read(NpcFunctionMember)));
                    if (chineseNpcFunctions == null ||
                        chineseNpcFunctions.Count == 0 ||
                        chineseNpcFunctions.Any(row =>
                            string.IsNullOrWhiteSpace(row.Key) ||
                            string.IsNullOrWhiteSpace(row.Value)))
                        throw new InvalidDataException(
                            "Invalid NPC function translation catalog.");
                }
                // English members without a counterpart in the pack are left out of the result and
                // keep their English bytes.
                foreach (var item in english.Names)
                {
                    if (!supported.TryGetValue(item.ToLowerInvariant(), out var match)) continue;
                    if (item.StartsWith("strings/", StringComparison.OrdinalIgnoreCase) &&
                        item.EndsWith(".xml", StringComparison.OrdinalIgnoreCase))
                        result[item] = Strings(english.Read(item), textPack.Read(match), state);
                    else if (item.StartsWith("dialogs/", StringComparison.OrdinalIgnoreCase) &&
                        item.EndsWith(".html", StringComparison.OrdinalIgnoreCase))
                        result[item] = Dialogue(english.Read(item), textPack.Read(match),
                            item, state, chineseNpcFunctions);
                    else if (text == "chs" && item == "help/tutorial.html")
                        result[item] = textPack.Read(match);
                    else if (item == "fonts/fontshader.xml")
                        result[item] = FontFaces(english.Read(item), textPack.Read(match),
                            new HashSet<string>(english.Names.Where(x =>
                                x.StartsWith("fonts/", StringComparison.OrdinalIgnoreCase) &&
                                x.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase))
                                .Select(Path.GetFileNameWithoutExtension),
                                StringComparer.OrdinalIgnoreCase),
                            text == "rus");
                }
                // Every font file in the text pack is added, even when English lacks it. UI pages
                // are added only when English already has a member with that exact name.
                foreach (var item in textPack.Names.Where(x =>
                    x.StartsWith("fonts/", StringComparison.OrdinalIgnoreCase) &&
                    x.EndsWith(".ttf", StringComparison.OrdinalIgnoreCase)))
                    result[item] = textPack.Read(item);
                foreach (var item in textPack.Names.Where(x =>
                    x.StartsWith("ui/", StringComparison.OrdinalIgnoreCase) &&
                    x.EndsWith(".html", StringComparison.OrdinalIgnoreCase)))
                    if (english.Contains(item)) result[item] = textPack.Read(item);
            }
            else
            {
                // The Korean string table lists members without the "strings/" prefix, which
                // Substring(8) strips from the English name.
                var korean = new QuestPak(File.ReadAllBytes(PathAt(root,
                    @"Data/Strings/Strings.pak")));
                var table = korean.Names.ToDictionary(x => x.ToLowerInvariant());
                var koreanText = 0;
                foreach (var item in english.Names.Where(x =>
                    x.StartsWith("strings/", StringComparison.OrdinalIgnoreCase) &&
                    x.EndsWith(".xml", StringComparison.OrdinalIgnoreCase)))
                {
                    if (!table.TryGetValue(item.Substring(8).ToLowerInvariant(), out var id))
                        continue;
                    var native = korean.Read(id);
                    // Counts Hangul syllables across the decoded tables. Fewer than 10000 means
                    // the base tables are not Korean and preparation stops.
                    koreanText += Regex.Matches(QuestBinaryXml.Decode(native).Value,
                        "[가-힣]").Count;
                    result[item] = Strings(english.Read(item), native, state);
                }
                if (koreanText < 10000)
                    throw new InvalidDataException(
                        "The base tables are not the expected Korean localization.");
                // For "Data/Dialogs/x.pak", LastIndexOf('/') is 12, so Substring(5, 8) gives
                // "Dialogs/". Inner names then compare in lowercase against English "dialogs/..."
                // members.
                foreach (var item in state.Inputs.Keys
                    .Where(x => x.StartsWith("Data/Dialogs/",
                        StringComparison.OrdinalIgnoreCase)))
                {
                    var pak = new QuestPak(File.ReadAllBytes(PathAt(root, item)));
                    var prefix = item.Substring(5,
                        item.LastIndexOf('/') - 4);
                    var names = pak.Names.ToDictionary(
                        x => (prefix + x).ToLowerInvariant());
                    foreach (var dialog in english.Names.Where(x =>
                        x.EndsWith(".html", StringComparison.OrdinalIgnoreCase)))
                        if (names.TryGetValue(dialog.ToLowerInvariant(), out var native))
                            result[dialog] = Dialogue(english.Read(dialog),
                                pak.Read(native), dialog, state);
                }
                var koreanFonts = new QuestPak(File.ReadAllBytes(PathAt(
                    root, @"Data/fonts/fonts.pak")));
                var koreanUi = new QuestPak(File.ReadAllBytes(PathAt(
                    root, @"Data/ui/ui.pak")));
                // Korean font and UI layout members are taken verbatim from the client's own paks.
                foreach (var item in new[] { "fontshader.xml", "graphicchar.xml" })
                    result["fonts/" + item] = koreanFonts.Read(item);
                result["ui/ui_font.xml"] = koreanUi.Read("ui_font.xml");
            }
            // The pack's recorded size is checked before reading. A null result means the English
            // notice no longer matches the catalog's hash, so it stays English.
            if (textPack != null && textPack.Contains(LoginNoticeMember) &&
                english.Contains(LoginNoticeLayout))
            {
                if (textPack.Locate(LoginNoticeMember).Size > MaxLoginNoticeBytes)
                    throw new InvalidDataException(
                        "Login notice translation is too large.");
                var noticeTranslation = LocalizeLoginNotice(
                    english.Read(LoginNoticeLayout),
                    textPack.Read(LoginNoticeMember));
                if (noticeTranslation != null)
                    result[LoginNoticeLayout] = noticeTranslation;
            }
            if (state.Strings < 1000)
                throw new InvalidDataException(
                    "This text pack does not match the installed client's native string keys and IDs.");
            return result;
        }

        /// <summary>
        /// Writes the bytes, stamps the file and hashes the bytes. Outputs.Add throws on a repeated
        /// relative path, so each output is written once.
        /// </summary>
        private static void Write(string root, string relative, byte[] bytes, LanguageState state)
        {
            var path = PathAt(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
            var stamp = Stamp(path);
            stamp.Hash = CustomQuests.Hash(bytes);
            state.Outputs.Add(relative, stamp);
        }
        /// <summary>
        /// For example "cylerio/mod-text.tsv" maps to "L10N/fra/data/cylerio/mod-text.tsv".
        /// </summary>
        private static string RuntimeTextPath(string member)
        {
            return @"L10N/" + Locale + @"/data/" + member;
        }
        /// <summary>
        /// Copies the optional mod and web catalogs from the text pack into the slot. The TSV
        /// catalog must begin with the AFTEXT1 header line. The JSON catalog must be a non-empty
        /// object with non-blank keys and values.
        /// </summary>
        private static void WriteRuntimeText(string work, QuestPak source,
            LanguageState state)
        {
            if (source == null) return;
            foreach (var member in new[] { ModTextMember, WebTextMember })
            {
                if (!source.Contains(member)) continue;
                if (source.Locate(member).Size > MaxModTextBytes)
                    throw new InvalidDataException(
                        "Mod text catalog is too large: " + member);
                var bytes = source.Read(member);
                var text = Utf8.GetString(bytes);
                if (member == ModTextMember &&
                    !text.StartsWith("AFTEXT1\n", StringComparison.Ordinal))
                    throw new InvalidDataException(
                        "Unsupported native mod text catalog.");
                if (member == WebTextMember)
                {
                    var rows = Json.Deserialize<Dictionary<string, string>>(text);
                    if (rows == null || rows.Count == 0 ||
                        rows.Any(row => string.IsNullOrWhiteSpace(row.Key) ||
                            string.IsNullOrWhiteSpace(row.Value)))
                        throw new InvalidDataException(
                            "Invalid web mod text catalog.");
                }
                Write(work, RuntimeTextPath(member), bytes, state);
            }
        }
        /// <summary>
        /// Clears any inherited catalog variable before setting it. A prepared state points it at
        /// its own output when one was written. Plain English (null state) points it at a bundled
        /// file when present, and a prepared state without that catalog leaves it unset.
        /// </summary>
        public static void SetModTextEnvironment(ProcessStartInfo start,
            string root, LanguageResult result)
        {
            var state = result.State;
            start.EnvironmentVariables["CYLERIO_TEXT_LANGUAGE"] =
                state == null ? "enu" : state.Text;
            foreach (var item in new[] {
                new { Name = "CYLERIO_MOD_TEXT", Member = ModTextMember },
                new { Name = "CYLERIO_WEB_TEXT", Member = WebTextMember }
            })
            {
                var relative = RuntimeTextPath(item.Member);
                start.EnvironmentVariables.Remove(item.Name);
                if (state != null && state.Outputs.ContainsKey(relative))
                    start.EnvironmentVariables[item.Name] = PathAt(root, relative);
                else if (state == null)
                {
                    var fallback = PathAt(root,
                        BundledTextFolder + "/" + item.Member);
                    if (File.Exists(fallback))
                        start.EnvironmentVariables[item.Name] = fallback;
                }
            }
        }

        public static LanguageResult Prepare(string root, string text, string voice,
            string output = null, string packs = null)
        {
            // Normalizes root without a trailing separator, so the later prefix comparisons
            // against root plus a separator are exact.
            root = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            Validate(root, text, voice, packs);
            // English text with English voices prepares nothing and returns no state.
            if (text == "enu" && voice == "enu")
                return new LanguageResult { Locale = "enu",
                    Summary = "English text and voices; original English resources." };
            var statePath = PathAt(root, Folder + "/state.json");
            var savedState = File.Exists(statePath)
                ? Json.Deserialize<LanguageState>(File.ReadAllText(statePath, Utf8))
                : null;
            // The ownership record decides which client files Install may overwrite or delete.
            // Every recorded output must therefore stay under one of the two slots, with no "." or
            // ".." segment, and must not be rooted.
            if (savedState != null && savedState.Outputs.Keys.Any(x =>
                    !(x.StartsWith(Active + "/", StringComparison.Ordinal) || x.StartsWith(LegacyActive + "/", StringComparison.Ordinal)) ||
                    x.Split('/').Any(y => y == ".." || y == ".") || Path.IsPathRooted(x)))
                throw new InvalidDataException(
                    "Invalid generated language ownership record.");
            var inputs = Inputs(root, text, voice, packs);
            // Reuse applies only to in-place installs. An external output folder always gets a
            // full build.
            if (output == null && savedState != null && savedState.Text == text &&
                savedState.Voice == voice && Current(root, savedState, inputs, packs))
                return new LanguageResult { Locale = Locale,
                    Summary = "Prepared language unchanged: " + text + " text / " +
                        voice + " voices.", State = savedState };
            if (output == null) Closed();
            // A slot folder without a version-2 state holds resources this class does not own. For
            // an external build with files present it refuses. Otherwise the saved state is
            // dropped and Preserve moves the folder aside before installing.
            var primarySlotActive = Directory.Exists(PathAt(root, Active)) &&
                (savedState == null || savedState.Version != 2);
            if (primarySlotActive && output != null &&
                Directory.EnumerateFiles(PathAt(root, Active), "*", SearchOption.AllDirectories).Any())
                throw new IOException("The FRA language slot is already in use. Preserve its resources before preparing composed languages.");
            if (primarySlotActive) savedState = null;
            // A changed stamp alone is not an edit. Only a differing content hash means someone
            // else modified an owned file.
            if (savedState != null)
                foreach (var item in savedState.Outputs)
                {
                    var path = PathAt(root, item.Key);
                    if (File.Exists(path) && !Same(item.Value, Stamp(path)) &&
                        HashFile(path) != item.Value.Hash)
                        throw new IOException(
                            "A prepared language file was edited externally: " + item.Key);
                }
            if (output == null)
                LanguageDownloads.NoLinks(root, "~Lang");
            // Installs stage inside the client, while external builds must use a folder outside
            // root that has no slot yet.
            var work = output == null
                ? PathAt(root, LanguageDownloads.StagingFolder()) : Path.GetFullPath(output);
            if (output != null && (work.Equals(root,
                    StringComparison.OrdinalIgnoreCase) || work.StartsWith(root +
                    Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Language preparation needs an external output folder.");
            if (Directory.Exists(PathAt(work, Active)))
                throw new IOException("Use a fresh language output folder.");
            // Staging is discarded in the finally block whether the build succeeds or fails. An
            // external output is kept.
            try
            {
                var state = new LanguageState
                {
                    Text = text,
                    Voice = voice,
                    ModTextRevision = ModTextRevision
                };
                if (text == "rus")
                    state.RussianQuestDialogueRevision =
                        RussianQuestDialogueRevision;
                if (text == "chs")
                    state.ChineseDialogueRevision = ChineseDialogueRevision;
                // Inputs are stamped before any of them is read and rechecked after all outputs
                // are written, so a source that changes mid-build is caught.
                foreach (var item in inputs)
                    state.Inputs.Add(item, Stamp(Source(root, packs, item)));
                var textPackPath = text == "enu" ? null : Source(
                    root, packs, Pack(root, text, @"data/data.pak", packs));
                var textPack = textPackPath != null &&
                    File.Exists(textPackPath)
                    ? new QuestPak(File.ReadAllBytes(textPackPath)) : null;
                var english = new QuestPak(File.ReadAllBytes(PathAt(root, English)));
                var translations = Translations(root, text, english, state, textPack);
                // With no translations the English data pack is copied as is; otherwise it is
                // rebuilt with the replaced members.
                Write(work, @"L10N/" + Locale + @"/data/data.pak",
                    translations.Count == 0 ?
                    File.ReadAllBytes(PathAt(root, English)) :
                    english.Build(translations), state);
                WriteRuntimeText(work, textPack, state);
                // The slot's own <locale>.pak is a copy of the English base pak.
                Write(work, @"L10N/" + Locale + @"/" + Locale + @".pak",
                    File.ReadAllBytes(PathAt(root, @"L10N/enu/enu.pak")), state);
                var textures = Pack(root, text, @"textures/textures.pak", packs);
                var source = text == "enu"
                    ? PathAt(root, @"L10N/enu/textures/textures.pak")
                    : Source(root, packs, textures);
                // Missing pack textures fall back to the English textures.
                if (!File.Exists(source)) source = PathAt(root, @"L10N/enu/textures/textures.pak");
                Write(work, @"L10N/" + Locale + @"/textures/textures.pak", File.ReadAllBytes(source), state);
                // Strips the voice sounds prefix, so "Mods/Languages/Packs/rus/sounds/v.pak"
                // becomes "L10N/fra/sounds/v.pak".
                var soundPrefix = Pack(root, voice, "sounds", packs) + "/";
                foreach (var item in inputs.Where(x => x.StartsWith(
                    soundPrefix, StringComparison.OrdinalIgnoreCase)))
                    Write(work, @"L10N/" + Locale + @"/sounds/" +
                        item.Substring(soundPrefix.Length),
                        File.ReadAllBytes(Source(root, packs, item)), state);
                // Movies are copied by file name only into one movie folder.
                foreach (var item in inputs.Where(x => x.EndsWith(
                    ".bik", StringComparison.OrdinalIgnoreCase)))
                    Copy(work, @"L10N/" + Locale + @"/data/cutscene/movie/" +
                        Path.GetFileName(item), Source(root, packs, item), state);
                // Mirrors the remaining English loose files, such as string XML files and loading
                // bitmaps, by stripping "L10N/enu/". English movies are excluded here because the
                // previous loop already copied them.
                foreach (var item in inputs.Where(x => x.StartsWith(
                    @"L10N/enu/", StringComparison.OrdinalIgnoreCase) &&
                    !x.EndsWith(".pak", StringComparison.OrdinalIgnoreCase) &&
                    !x.EndsWith(".bik", StringComparison.OrdinalIgnoreCase)))
                    Copy(work, @"L10N/" + Locale + "/" + item.Substring(9),
                        Source(root, packs, item), state);
                foreach (var item in inputs)
                    if (!Same(state.Inputs[item], Stamp(Source(root, packs, item))))
                        throw new IOException("Language source changed during preparation: " + item);
                // state.json is written into the work folder, so Install copies it along with the
                // outputs.
                Directory.CreateDirectory(Path.GetDirectoryName(PathAt(work, Folder + "/state.json")));
                File.WriteAllText(PathAt(work, Folder + "/state.json"), Json.Serialize(state), Utf8);
                if (output == null)
                {
                    if (primarySlotActive)
                        Preserve(root);
                    Install(root, work, savedState, state);
                }
                return new LanguageResult { Locale = Locale, Summary =
                    "Prepared " + text + " text / " + voice + " voices; translated " +
                    state.Strings + " native strings and " + state.DialoguePages +
                    " dialogue pages. Available mod catalogs use the selected text pack. Movies use the supplied voice pack when available, otherwise the original English videos.", State = state };
            }
            finally { if (output == null) LanguageDownloads.Discard(work); }
        }

        /// <summary>
        /// File.Copy without overwrite throws if the target exists, and the hash is taken from the
        /// copied file.
        /// </summary>
        private static void Copy(string work, string relative, string source, LanguageState state)
        {
            var path = PathAt(work, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.Copy(source, path);
            var stamp = Stamp(path);
            stamp.Hash = HashFile(path);
            state.Outputs.Add(relative, stamp);
        }

        /// <summary>
        /// An empty foreign slot is deleted. A non-empty one is moved whole to
        /// Preserved/&lt;guid&gt;/fra after the client is confirmed closed.
        /// </summary>
        private static void Preserve(string root)
        {
            var active = PathAt(root, Active);
            Closed();
            if (!Directory.EnumerateFiles(active, "*", SearchOption.AllDirectories).Any())
            {
                Directory.Delete(active, true);
                return;
            }
            var backup = PathAt(root,
                Folder + "/Preserved/" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            Directory.Move(active, Path.Combine(backup, Locale));
        }

        /// <summary>
        /// Backs up the current copy of every path, copies staged files in, deletes old outputs
        /// that are no longer produced, and restores the backups if any step fails. The default
        /// backup lives inside the work folder, which Prepare discards afterwards. Backups
        /// therefore persist only when settings.json names a BackupRoot.
        /// </summary>
        private static void Install(string root, string work, LanguageState old, LanguageState state)
        {
            string preserved = null;
            var settingsPath = PathAt(root, Folder + @"/settings.json");
            if (File.Exists(settingsPath))
            {
                var settings = Json.Deserialize<Dictionary<string, string>>(File.ReadAllText(settingsPath, Utf8));
                if (settings != null && settings.ContainsKey("BackupRoot"))
                    preserved = Path.GetFullPath(settings["BackupRoot"]);
            }
            if (preserved != null && (preserved == root || preserved.StartsWith(root + Path.DirectorySeparatorChar,
                StringComparison.OrdinalIgnoreCase)))
                throw new IOException("Language backups must be outside the client.");
            var backup = preserved == null ? Path.Combine(work, "R") :
                Path.Combine(preserved, Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(backup);
            // Old outputs are included so that files the new state no longer produces are deleted.
            var paths = state.Outputs.Keys.Concat(old == null ? Enumerable.Empty<string>() :
                old.Outputs.Keys).Concat(new[] { Folder + "/state.json" }).Distinct().ToList();
            foreach (var relative in paths)
            {
                var existing = PathAt(root, relative);
                if (!File.Exists(existing)) continue;
                // Apart from state.json, an existing file may be replaced only if the previous
                // state recorded it as owned.
                if (relative != Folder + "/state.json" &&
                    (old == null || !old.Outputs.ContainsKey(relative)))
                    throw new IOException("Unowned file in prepared language folder: " + relative);
                var destination = PathAt(backup, relative);
                Directory.CreateDirectory(Path.GetDirectoryName(destination));
                File.Copy(existing, destination);
            }
            var changed = new List<string>();
            try
            {
                foreach (var relative in paths)
                {
                    Closed();
                    var destination = PathAt(root, relative);
                    var source = PathAt(work, relative);
                    Directory.CreateDirectory(Path.GetDirectoryName(destination));
                    var oldCopy = PathAt(backup, relative);
                    // The destination must still exist or not exist, and have the same content, as
                    // when it was backed up.
                    if (File.Exists(destination) != File.Exists(oldCopy) ||
                        (File.Exists(oldCopy) && HashFile(destination) != HashFile(oldCopy)))
                        throw new IOException("Language destination changed during preparation: " + relative);
                    // Record before mutation because a partial copy or a timestamp
                    // failure must still be rolled back and normally cleaned up.
                    changed.Add(relative);
                    if (File.Exists(source))
                    {
                        File.Copy(source, destination, true);
                        // Copies the source timestamp, so the installed file matches the stamp
                        // recorded from the work copy and a later Current check succeeds.
                        File.SetLastWriteTimeUtc(destination, File.GetLastWriteTimeUtc(source));
                        if (HashFile(destination) != HashFile(source))
                            throw new IOException("Language copied-file hash differs.");
                    }
                    else if (File.Exists(destination))
                        File.Delete(destination);
                }
            }
            catch
            {
                // Walks the changed paths in reverse, restoring each backup or deleting a file
                // that did not exist before, then rethrows.
                foreach (var relative in ((IEnumerable<string>)changed).Reverse())
                {
                    var destination = PathAt(root, relative);
                    var oldCopy = PathAt(backup, relative);
                    if (File.Exists(oldCopy)) File.Copy(oldCopy, destination, true);
                    else if (File.Exists(destination)) File.Delete(destination);
                }
                throw;
            }
            // The receipt records the text, voice, paths and new state next to the backed-up
            // files.
            File.WriteAllText(Path.Combine(backup, "receipt.json"), Json.Serialize(
                new {
                    state.Text,
                    state.Voice,
                    Files = paths,
                    State = state
                }), Utf8);
        }

        /// <summary>
        /// The catalog must be a JSON object with exactly englishSha256, a 64-digit lowercase hex
        /// string, and text, a non-blank string. Malformed JSON becomes InvalidDataException.
        /// </summary>
        private static byte[] LocalizeLoginNotice(byte[] current, byte[] catalog)
        {
            if (catalog.Length > MaxLoginNoticeBytes)
                throw new InvalidDataException(
                    "The login notice translation catalog is too large.");
            Dictionary<string, object> translation;
            try
            {
                translation = Json.Deserialize<Dictionary<string, object>>(
                    Utf8.GetString(catalog));
            }
            catch (Exception error)
            {
                if (!(error is ArgumentException) &&
                    !(error is InvalidOperationException)) throw;
                throw new InvalidDataException(
                    "Invalid login notice translation catalog.", error);
            }
            if (translation == null || translation.Count != 2 ||
                !translation.TryGetValue("englishSha256", out var hash) ||
                !(hash is string) ||
                !Regex.IsMatch((string)hash, @"\A[0-9a-f]{64}\z") ||
                !translation.TryGetValue("text", out var value) ||
                !(value is string) || string.IsNullOrWhiteSpace((string)value))
                throw new InvalidDataException(
                    "The login notice catalog requires englishSha256 and text.");
            var text = (string)value;
            // Control characters other than tab, carriage return and line feed are rejected.
            if (text.Any(ch => ch < ' ' && ch != '\t' && ch != '\r' && ch != '\n'))
                throw new InvalidDataException(
                    "The login notice translation contains invalid control characters.");
            var tree = QuestBinaryXml.Decode(current);
            var contents = tree.Element("Contents");
            // Returns null instead of throwing when the layout is not one plain-text Contents
            // element under LoginNotice, or its hash differs from the catalog's.
            if (tree.Name != "LoginNotice" || contents == null ||
                contents.HasElements ||
                contents.ElementsAfterSelf("Contents").Any() ||
                CustomQuests.Hash(Utf8.GetBytes(contents.Value)) != (string)hash)
                return null;
            // Removing whole tags must leave no '<' or '>', so a broken tag in the translation is
            // rejected along with any change to tags or tokens.
            if (!SameDialogueMarkup(contents.Value, text) ||
                DialogueMarkup.Replace(text, "").IndexOfAny(
                    new[] { '<', '>' }) >= 0)
                throw new InvalidDataException(
                    "The login notice translation changed its native HTML or placeholders.");
            contents.Value = text;
            return QuestBinaryXml.Encode(tree);
        }
    }
}
