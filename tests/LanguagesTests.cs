/*
 * Covers Languages.Prepare, which composes a chosen text language and voice language into the
 * client's fra locale slot. It also covers the helpers around it: launch arguments, environment
 * variables for mod text, sweeping of working folders, and LanguageSelection's options, validation
 * and preferences. By default Prepare reads packs from Mods/Languages/Packs and records its
 * outputs in Mods/Languages/state.json. Later runs use that record to report an unchanged result
 * or to refuse outputs edited from outside. A refused run must leave no fra folder behind.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;
using Xunit;

namespace Cylerio.Tests {
    public class LanguagesTests {
        /// <summary>
        /// Opens the composed data.pak in the fra slot of the given folder, which may be the client
        /// root or an outside output folder.
        /// </summary>
        static QuestPak Prepared(string folder) { return new QuestPak(Client.Bytes(folder, "L10N/fra/data/data.pak")); }
        static string Body(QuestPak pak, string table, string name) {
            // Finds the one string record with the given name in a decoded table; Single throws if
            // the name is missing or repeated.
            return (string)QuestBinaryXml.Decode(pak.Read(table)).Elements().Single(x => (string)x.Element("name") == name).Element("body");
        }
        static string Page(QuestPak pak, string name) { return CustomQuests.DecodeHtml(pak.Read("dialogs/" + name), name); }

        [Fact]
        public void PrepareComposesRussianIntoTheFraSlot() {
            string root = Client.Make();
            // Russian text with Russian voices; the result names fra as the slot used.
            LanguageResult result = Languages.Prepare(root, "rus", "rus");
            Assert.Equal("fra", result.Locale);
            QuestPak pak = Prepared(root);
            Assert.Equal("Текст интерфейса 7", Body(pak, "strings/client_strings_ui.xml", "STR_UI_0007"));
            // Entries holding a web address or an HTML attribute keep the client's own values
            // instead of the pack's.
            Assert.Equal("Visit https://shop.invalid", Body(pak, "strings/client_strings_ui.xml", "STR_WEB_SHOP"));
            Assert.Equal("size=12", Body(pak, "strings/client_strings_ui.xml", "STR_HTML_DIALOG_BODY_ATTRIBUTE"));
            string quest = Page(pak, "quest_q1001.html");
            // Quest dialogue is wrapped in the added dialogue font, while the task line and the
            // Act button are translated without a wrapper.
            Assert.Contains("<p><font font_xml=\"af_rus_quest_dialogue\">Вы не видели моё письмо?</font></p>", quest);
            Assert.Contains("<p>Отнесите письмо Вергелану.</p>", quest);
            Assert.Contains("<Act href=\"accept\">Я поищу его.</Act>", quest);
            XElement fonts = QuestBinaryXml.Decode(pak.Read("fonts/fontshader.xml"));
            // The first two font entries switch to rus_sans, the dialogue font is added with
            // logical size -15, and the font file itself is packed in.
            Assert.All(fonts.Descendants("font").Take(2), x => Assert.Equal("rus_sans", (string)x.Attribute("name")));
            Assert.Equal("-15", (string)fonts.Elements().Single(x => (string)x.Attribute("name") == "af_rus_quest_dialogue").Element("font").Attribute("logical_size"));
            Assert.True(pak.Contains("fonts/rus_sans.ttf"));
            Assert.Equal("Добро пожаловать на тестовый сервер, %0.", QuestBinaryXml.Decode(pak.Read("ui/loginnotice.xml")).Element("Contents").Value);
            // The voice pack for the chosen voice language is copied into the fra sounds folder.
            Assert.Equal("stand-in Russian voices", Client.Text(root, "L10N/fra/sounds/voice_rus.pak"));
            var start = new ProcessStartInfo("aion.bin");
            // Sets the text language and the paths of two generated files: mod text with an
            // AFTEXT1 header, and web text as JSON.
            Languages.SetModTextEnvironment(start, root, result);
            Assert.Equal("rus", start.EnvironmentVariables["CYLERIO_TEXT_LANGUAGE"]);
            Assert.StartsWith("AFTEXT1\n", File.ReadAllText(start.EnvironmentVariables["CYLERIO_MOD_TEXT"]));
            Assert.Equal("{\"Shop\":\"Магазин\"}", File.ReadAllText(start.EnvironmentVariables["CYLERIO_WEB_TEXT"]));
            // No working folders are left under ~Lang after a successful run.
            Assert.Empty(Directory.GetDirectories(Client.At(root, "~Lang")));
            // Mono keeps only microseconds when Install sets a file's write time, where Windows
            // keeps the recorded ticks: the recorded output stamps are taken as Windows has them.
            string statePath = Client.At(root, "Mods/Languages/state.json");
            var state = new JavaScriptSerializer().Deserialize<LanguageState>(File.ReadAllText(statePath));
            // Each recorded output takes the file's real write ticks, so the state matches the
            // disk and the same choice then reports unchanged.
            foreach (var output in state.Outputs) output.Value.Ticks = File.GetLastWriteTimeUtc(Client.At(root, output.Key)).Ticks;
            File.WriteAllText(statePath, new JavaScriptSerializer().Serialize(state));
            Assert.StartsWith("Prepared language unchanged", Languages.Prepare(root, "rus", "rus").Summary);
        }

        [Fact]
        public void PrepareRefusesAnEditedOutputAndAPackThatDoesNotMatch() {
            string root = Client.Make();
            Languages.Prepare(root, "rus", "rus");
            // Overwriting an earlier output makes the next Prepare throw an IOException naming
            // that file, even for a different voice.
            Client.Write(root, "L10N/fra/fra.pak", "edited");
            Assert.Contains("edited externally: L10N/fra/fra.pak", Assert.Throws<IOException>(() => Languages.Prepare(root, "rus", "enu")).Message);

            root = Client.Make();
            string path = Client.At(root, "Mods/Languages/Packs/rus/data/data.pak");
            QuestPak pack = new QuestPak(File.ReadAllBytes(path));
            // Replaces the pack's UI table with a single entry, so the pack no longer matches the
            // client's table.
            File.WriteAllBytes(path, pack.Build(new Dictionary<string, byte[]> { { "strings/client_strings_ui.xml", QuestBinaryXml.Encode(XElement.Parse(
                "<strings><string><id>100000</id><name>STR_UI_0000</name><body>Текст</body></string></strings>")) } }));
            Assert.Contains("does not match", Assert.Throws<InvalidDataException>(() => Languages.Prepare(root, "rus", "rus")).Message);
            // The refused run creates no fra folder.
            Assert.False(Directory.Exists(Client.At(root, "L10N/fra")));
        }

        [Fact]
        public void PrepareTakesChineseWholePagesAndNpcFunctionLabels() {
            string root = Client.Make();
            // Chinese text with English voices.
            Languages.Prepare(root, "chs", "enu");
            QuestPak pak = Prepared(root);
            string merchant = Page(pak, "merchant.html");
            // The merchant page is taken whole from the pack, including its buy and sell labels.
            Assert.Contains("<p>上等货物出售。</p>", merchant);
            Assert.Contains("<buy>购买</buy><sell>出售</sell>", merchant);
            // The NPC name string comes from the pack too.
            Assert.Equal("希波吕忒", Body(pak, "strings/client_strings_ui.xml", "STR_DIC_N_Hippolyta"));
            Assert.Equal("stand-in English voices", Client.Text(root, "L10N/fra/sounds/voice_enu.pak"));
        }

        [Fact]
        public void PrepareComposesKoreanFromTheBaseTables() {
            string root = Client.Make();
            Languages.Prepare(root, "kor", "enu");
            QuestPak pak = Prepared(root), fonts = new QuestPak(Client.Bytes(root, "Data/fonts/fonts.pak"));
            Assert.Equal("첫 번째 심부름", Body(pak, "strings/client_strings_quest.xml", "STR_QUEST_Q1001"));
            Assert.Contains("내 편지를 봤나요?", Page(pak, "quest_q1001.html"));
            // fontshader.xml is the client's own copy from fonts.pak, unchanged, and ui_font.xml
            // is added.
            Assert.Equal(fonts.Read("fontshader.xml"), pak.Read("fonts/fontshader.xml"));
            Assert.True(pak.Contains("ui/ui_font.xml"));
        }

        [Fact]
        public void PrepareWritesIntoAnOutsideFolderFromPacksElsewhere() {
            // Output and Packs both sit beside the client root, not inside it.
            string root = Client.Make(), outside = Path.Combine(root, "..", "Output"), packs = Path.Combine(root, "..", "Packs");
            Directory.Move(Client.At(root, "Mods/Languages/Packs"), packs);
            // With the packs moved and no pack path given, Prepare throws
            // InvalidOperationException; an output folder inside the client throws IOException.
            Assert.Throws<InvalidOperationException>(() => Languages.Prepare(root, "rus", "rus"));
            Assert.Throws<IOException>(() => Languages.Prepare(root, "rus", "rus", Client.At(root, "Output"), packs));
            // With both paths outside, the composed archive and state.json go to the output folder
            // and the client gets no fra folder.
            Languages.Prepare(root, "rus", "rus", outside, packs);
            Assert.Equal("Текст интерфейса 7", Body(Prepared(outside), "strings/client_strings_ui.xml", "STR_UI_0007"));
            Assert.True(File.Exists(Path.Combine(outside, "Mods/Languages/state.json")));
            Assert.False(Directory.Exists(Client.At(root, "L10N/fra")));
        }

        [Fact]
        public void ArgumentsReplaceTheLanguageSwitch() {
            // Any existing -lang switch is removed whatever its case, and -lang: is appended with
            // the code in upper case; rus is rejected.
            Assert.Equal("-ip:127.0.0.1 -x -lang:FRA", Languages.Arguments("-ip:127.0.0.1 -LANG:ENG -x", "fra"));
            Assert.Equal("-x -lang:ENU", Languages.Arguments("-x", "enu"));
            Assert.Throws<ArgumentException>(() => Languages.Arguments("-x", "rus"));
        }

        [Fact]
        public void SweepRemovesOnlyOldHexNamedFolders() {
            string root = Client.Make();
            // Two 32-character hex names, one 8-character hex name and one non-hex name.
            var folders = new[] { "0123456789abcdef0123456789abcdef", "89abcdef", "old-notes", "fedcba9876543210fedcba9876543210" }
                .Select(x => Client.At(root, "~Lang/" + x)).ToList();
            foreach (string folder in folders) {
                Directory.CreateDirectory(folder);
                File.WriteAllText(Path.Combine(folder, "a.pak"), "a");
                // All folders but the last are dated two days back.
                if (folder != folders[3]) Directory.SetLastWriteTimeUtc(folder, DateTime.UtcNow.AddDays(-2));
            }
            Languages.Sweep(root);
            // Old folders with hex names are removed whatever their length; the non-hex name and
            // the recent hex folder stay.
            Assert.Equal(new[] { false, false, true, true }, folders.Select(Directory.Exists));
        }
    }

    public class LanguageSelectionTests {
        [Fact]
        public void OptionsAndValidateFollowWhatIsInstalled() {
            string root = Client.Make();
            // With false the options list is checked for text languages: four are available and
            // fra is shown as not installed.
            var text = LanguageSelection.Options(root, false);
            Assert.Equal(new[] { "enu", "rus", "chs", "kor" }, text.Where(x => x.Available).Select(x => x.Code));
            Assert.Equal("法语（未安装）", text.Single(x => x.Code == "fra").ToString());
            // With true only enu and rus are available, and chs is offered as a download.
            Assert.Equal(new[] { "enu", "rus" }, LanguageSelection.Options(root, true).Where(x => x.Available).Select(x => x.Code));
            Assert.Equal("chs", LanguageDownloads.Catalog(root).Single().code);
            LanguageSelection.Validate(root, "chs", "rus", null);
            // Chinese is fine as a text language, but as a voice language it fails because its
            // voices are not installed; an unknown code throws ArgumentException.
            Assert.Contains("简体中文语音尚未安装", Assert.Throws<InvalidOperationException>(() => LanguageSelection.Validate(root, "enu", "chs", null)).Message);
            Assert.Throws<ArgumentException>(() => LanguageSelection.Validate(root, "deu", "enu", null));
            string packs = Path.Combine(root, "..", "Packs");
            Directory.Move(Client.At(root, "Mods/Languages/Packs"), packs);
            // Once the packs are moved, validation needs their path to be passed in.
            Assert.Throws<InvalidOperationException>(() => LanguageSelection.Validate(root, "rus", "enu", null));
            LanguageSelection.Validate(root, "rus", "rus", packs);
        }

        [Fact]
        public void SaveFieldsKeepsTheOtherPreferences() {
            string root = Client.Make();
            // SaveFields merges the given fields into the existing preferences.
            LanguageSelection.SaveFields(root, new Dictionary<string, object> { { "TextLanguage", "rus" } });
            var preferences = LanguageSelection.Preferences(root);
            Assert.Equal("rus", LanguageSelection.Selected(preferences, "TextLanguage"));
            Assert.Equal(true, preferences["Fullscreen"]);
            // Selected falls back to enu for a key that is absent.
            Assert.Equal("enu", LanguageSelection.Selected(preferences, "Missing"));
            Client.Write(root, "Mods/Launcher/preferences.json", "{broken");
            // Broken JSON makes Preferences throw.
            Assert.ThrowsAny<Exception>(() => LanguageSelection.Preferences(root));
        }
    }
}
