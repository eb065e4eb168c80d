// Makes a stand-in client folder: the game client's own data that the launcher reads and
// changes, made from the plain sources below by the launcher's own archive classes. The client's
// real data cannot be had; every archive here is masked with QuestPakKeys' table 1.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Cylerio;

namespace StandInClient {
    public static class ClientFolder {
        const int Rows = 1200;
        static string root;

        static void Write(string relative, byte[] bytes) {
            string path = Path.Combine(root, relative);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllBytes(path, bytes);
        }
        static void Write(string relative, string text) { Write(relative, new UTF8Encoding(false).GetBytes(text)); }
        static byte[] Utf8(string text) { return new UTF8Encoding(false).GetBytes(text); }
        static byte[] Xml(string text) { return QuestBinaryXml.Encode(XElement.Parse(text)); }
        static string Sha256(byte[] bytes) { return CustomQuests.Hash(bytes); }

        /// <summary>A first archive: a plain ZIP turned into the client's format by QuestPak's masking.</summary>
        static byte[] Pak(Dictionary<string, byte[]> members) {
            using (var output = new MemoryStream()) {
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    foreach (var member in members)
                        using (Stream target = zip.CreateEntry(member.Key, CompressionLevel.Optimal).Open())
                            target.Write(member.Value, 0, member.Value.Length);
                return QuestPak.NativeZip(output.ToArray(), 1);
            }
        }

        /// <summary>A blank DDS placeholder: the 128-byte header with its size, then empty pixels.</summary>
        static byte[] Dds(int width, int height, byte fill) {
            // Apart from the magic, the header size 124, the height and the width, every header
            // field stays zero, including the flags and the pixel format, which a real DDS file
            // sets. The pixels take width * height / 2 bytes of the fill value; for example, 128
            // by 64 gives 4096 bytes.
            byte[] bytes = new byte[128 + width * height / 2];
            Encoding.ASCII.GetBytes("DDS ").CopyTo(bytes, 0);
            BitConverter.GetBytes(124).CopyTo(bytes, 4);
            BitConverter.GetBytes(height).CopyTo(bytes, 12);
            BitConverter.GetBytes(width).CopyTo(bytes, 16);
            for (int i = 128; i < bytes.Length; i++) bytes[i] = fill;
            return bytes;
        }

        /// <summary>A PE32 module whose import table names one DLL.</summary>
        static byte[] Module(string import) {
            // Only the fields needed to reach the import name are filled. The import directory's
            // size, the lookup and address tables, the entry point and the image size stay zero,
            // so the bytes name one import but hold no code.
            byte[] pe = new byte[0x400];
            Action<int, int> put = (offset, value) => BitConverter.GetBytes(value).CopyTo(pe, offset);
            put(0x3c, 0x80); put(0x80, 0x4550);
            pe[0x84] = 0x4c; pe[0x85] = 0x01; pe[0x86] = 1; pe[0x94] = 0xe0;
            pe[0x98] = 0x0b; pe[0x99] = 0x01;
            put(0x98 + 96 + 8, 0x1000);
            int section = 0x98 + 0xe0;
            put(section + 8, 0x200); put(section + 12, 0x1000); put(section + 16, 0x200); put(section + 20, 0x200);
            put(0x200 + 12, 0x1040);
            Encoding.ASCII.GetBytes(import).CopyTo(pe, 0x240);
            return pe;
        }

        static string Table(Func<int, string> body, string extra) {
            var xml = new StringBuilder("<strings>");
            for (int i = 0; i < Rows; i++)
                xml.Append("<string><id>" + (100000 + i) + "</id><name>STR_UI_" + i.ToString("D4") + "</name><body>" + body(i) + "</body></string>");
            return xml.Append(extra).Append("</strings>").ToString();
        }
        static string QuestStrings(string title) {
            return "<strings><string><id>300001</id><name>STR_QUEST_Q1001</name><body>" + title + "</body></string></strings>";
        }
        static string Fonts(string face) {
            return "<fontshaders><fontshader name=\"default\"><font name=\"" + face + "\" editor_name=\"" + face + "\" logical_size=\"-12\" color=\"255,255,255,255\"/></fontshader>" +
                "<fontshader name=\"quest_summary\"><font name=\"" + face + "\" editor_name=\"" + face + "\" logical_size=\"-13\" color=\"0,0,0,255\"/></fontshader></fontshaders>";
        }
        static byte[] QuestDialogue(string summary, string talk, string accept) {
            return CustomQuests.EncodeHtml("<?xml version=\"1.0\" encoding=\"UTF-8\"?><HtmlPages>" +
                "<HtmlPage name=\"quest_summary\"><Contents><p>" + summary + "</p></Contents></HtmlPage>" +
                "<HtmlPage name=\"q1001_talk\"><Contents><p>" + talk + "</p></Contents><Act href=\"accept\">" + accept + "</Act></HtmlPage></HtmlPages>", "quest_q1001.html");
        }
        static byte[] Merchant(string talk, bool menu) {
            return CustomQuests.EncodeHtml("<HtmlPages><HtmlPage name=\"merchant_talk\"><Contents><p>" + talk + "</p></Contents></HtmlPage>" +
                (menu ? "<HtmlPage name=\"merchant_menu\"><npcfuncs><buy>Buy</buy><sell>Sell</sell></npcfuncs></HtmlPage>" : "") + "</HtmlPages>", "merchant.html");
        }
        static string Hangul(int row) {
            var text = new StringBuilder();
            for (int k = 0; k < 10; k++) text.Append((char)(0xAC00 + (row * 10 + k) % 11172));
            return text.ToString();
        }

        static string Flip(string line) { return new string(line.Select(c => (char)(c ^ 0xFF)).ToArray()); }

        /// <summary>Writes a custom quest package into a client folder's Mods/CustomQuests/Quests.</summary>
        public static void Quest(string client, int id, string folder, string title, string summary) {
            root = Path.GetFullPath(client);
            string at = "Mods/CustomQuests/Quests/" + folder + "/";
            Write(at + "quest.json", "{\"Id\":" + id + ",\"Title\":\"" + title + "\"}");
            Write(at + "quest.xml", "<quest><id>" + id + "</id><name>Q" + id + "</name><desc>STR_QUEST_Q" + id + "</desc></quest>");
            Write(at + "registration.xml", "<quest_data_driven><id>" + id + "</id><name>Q" + id + "</name></quest_data_driven>");
            Write(at + "strings.xml", "<strings><string><id>" + (id + 1000000) + "</id><name>STR_QUEST_Q" + id + "</name><body>" + title + "</body></string></strings>");
            Write(at + "dialog.html", "<?xml version=\"1.0\" encoding=\"UTF-8\"?><HtmlPages><HtmlPage name=\"quest_summary\"><Contents><p>" + summary + "</p></Contents></HtmlPage></HtmlPages>");
            Write(at + "quest_script_monster.csv", id + ",210001,3\n");
        }

        public static void Make(string folder) {
            root = Path.GetFullPath(folder);
            Directory.CreateDirectory(root);
            // The client program and its modules.
            Write("bin64/aion.bin", File.ReadAllBytes(typeof(ClientFolder).Assembly.Location));
            Write("bin64/Game.dll", Module("CylerioHook.dll"));
            // This is a text file under a DLL name.
            Write("bin64/CylerioHook.dll", "stand-in hook module");
            Write("bin64/AionUiArt.index", Encoding.ASCII.GetBytes("AIART001 stale"));
            // Quests.
            Write("Data/Quest/Quest.pak", Pak(new Dictionary<string, byte[]> {
                { "quest.xml", Xml("<quests><quest><id>1001</id><name>Q1001</name><desc>STR_QUEST_Q1001</desc></quest></quests>") },
                { "data_driven_quest.xml", Xml("<quest_data_driven_list><quest_data_driven><id>1001</id><name>Q1001</name></quest_data_driven></quest_data_driven_list>") },
                { "quest_script_monster.csv", Utf8("1001,200001,5\n") } }));
            // English text, the base every language is composed from.
            string notice = "Welcome to the stand-in server, %0.";
            string extra = "<string><id>99998</id><name>STR_HTML_DIALOG_BODY_ATTRIBUTE</name><body>size=12</body></string>" +
                "<string><id>99999</id><name>STR_WEB_SHOP</name><body>Visit https://shop.invalid</body></string>";
            Write("L10N/enu/data/data.pak", Pak(new Dictionary<string, byte[]> {
                { "strings/client_strings_ui.xml", Xml(Table(i => "Interface text " + i, extra)) },
                { "strings/client_strings_quest.xml", Xml(QuestStrings("The First Errand")) },
                { "dialogs/quest_q1001.html", QuestDialogue("Bring the letter to Vergelan.", "Have you seen my letter?", "I will look for it.") },
                { "dialogs/merchant.html", Merchant("Fine wares for sale.", true) },
                { "fonts/fontshader.xml", Xml(Fonts("arial")) },
                { "fonts/arial.ttf", Utf8("stand-in font arial") },
                { "ui/loginnotice.xml", Xml("<LoginNotice><Contents>" + notice + "</Contents></LoginNotice>") } }));
            Write("L10N/enu/enu.pak", Pak(new Dictionary<string, byte[]> { { "enu.txt", Utf8("stand-in English locale") } }));
            Write("L10N/enu/textures/textures.pak", Pak(new Dictionary<string, byte[]> { { "loading.dds", Dds(16, 16, 0) } }));
            // This is plain text under a .pak name. A .pak name is all the voice check in
            // LanguageSelection looks for.
            Write("L10N/enu/sounds/voice_enu.pak", "stand-in English voices");
            // Russian and Chinese packs, and the Korean base tables.
            Write("Mods/Languages/Packs/rus/data/data.pak", Pak(new Dictionary<string, byte[]> {
                { "strings/client_strings_ui.xml", Xml(Table(i => "Текст интерфейса " + i, "")) },
                { "strings/client_strings_quest.xml", Xml(QuestStrings("Первое поручение")) },
                { "dialogs/quest_q1001.html", QuestDialogue("Отнесите письмо Вергелану.", "Вы не видели моё письмо?", "Я поищу его.") },
                { "dialogs/merchant.html", Merchant("Лучшие товары.", false) },
                { "fonts/fontshader.xml", Xml(Fonts("rus_sans")) },
                { "fonts/rus_sans.ttf", Utf8("stand-in font rus_sans") },
                { "cylerio/mod-text.tsv", Utf8("AFTEXT1\nquest_helper.title\tПомощник заданий\n") },
                { "cylerio/web-text.json", Utf8("{\"Shop\":\"Магазин\"}") },
                { "cylerio/login-notice.json", Utf8("{\"englishSha256\":\"" + Sha256(Utf8(notice)) + "\",\"text\":\"Добро пожаловать на тестовый сервер, %0.\"}") } }));
            Write("Mods/Languages/Packs/rus/sounds/voice_rus.pak", "stand-in Russian voices");
            Write("Mods/Languages/Packs/chs/data/data.pak", Pak(new Dictionary<string, byte[]> {
                { "strings/client_strings_ui.xml", Xml(Table(i => "界面文字 " + i, "<string><id>99997</id><name>STR_DIC_N_Hippolyta</name><body>希波吕忒</body></string>")) },
                { "dialogs/merchant.html", Merchant("上等货物出售。", false) },
                { "fonts/fontshader.xml", Xml(Fonts("chs_song")) },
                { "fonts/chs_song.ttf", Utf8("stand-in font chs_song") },
                { "cylerio/npc-functions.json", Utf8("{\"Buy\":\"购买\",\"Sell\":\"出售\"}") } }));
            Write("Data/Strings/Strings.pak", Pak(new Dictionary<string, byte[]> {
                { "client_strings_ui.xml", Xml(Table(Hangul, "")) },
                { "client_strings_quest.xml", Xml(QuestStrings("첫 번째 심부름")) } }));
            Write("Data/Dialogs/dialogs.pak", Pak(new Dictionary<string, byte[]> {
                { "quest_q1001.html", QuestDialogue("편지를 베르겔란에게 가져가세요.", "내 편지를 봤나요?", "찾아볼게요.") } }));
            Write("Data/fonts/fonts.pak", Pak(new Dictionary<string, byte[]> {
                { "fontshader.xml", Xml(Fonts("gulim")) }, { "graphicchar.xml", Xml("<graphicchars/>") } }));
            Write("Data/ui/ui.pak", Pak(new Dictionary<string, byte[]> { { "ui_font.xml", Xml("<ui_font name=\"gulim\"/>") } }));
            // The texture archives the companion artwork index describes.
            byte[] hud = Utf8("<hud variant=\"original\"/>");
            Write("Textures/ui/ui.pak", Pak(new Dictionary<string, byte[]> {
                { "companion_portrait.dds", Dds(128, 64, 0) }, { "hud_layout.xml", hud } }));
            Write("Textures/ui/skill_bg/skill_bg.pak", Pak(new Dictionary<string, byte[]> { { "companion_frame.dds", Dds(32, 32, 0) } }));
            // Display settings: system.cfg's lines after its header are stored byte-flipped.
            Write("system.cfg", Encoding.GetEncoding(28591).GetBytes("-- [System-Configuration Ver1.0]\r\n" +
                string.Concat(new[] { "r_Width = \"1024\"", "r_Height = \"768\"", "r_Fullscreen = \"0\"", "s_Volume = \"80\"" }.Select(x => Flip(x) + "\r\n"))));
            Write("SystemOptionGraphics.cfg", "FULLSCREEN = \"0\"\r\nFULLSCREEN_WIDTH = \"1024\"\r\nFULLSCREEN_HEIGHT = \"768\"\r\nTEXTURE_QUALITY = \"2\"\r\n");
            // Mods: a switchable file mod, one always on, one the client requires, the interface mod.
            byte[] helper = Utf8("<quest_helper enabled=\"true\"/>");
            Write("Data/QuestHelper/helper.xml", helper);
            Write("Mods/QuestHelper/mod.json", "{\"Title\":\"Quest Helper\",\"Description\":\"Marks quest targets on the map.\",\"Switch\":\"files\",\"Files\":[\"Data/QuestHelper/helper.xml\"]}");
            Write("Mods/InstalledMods.json", "{\"features\":{\"QuestHelper\":[{\"path\":\"Data/QuestHelper/helper.xml\",\"installedSha256\":\"" + Sha256(helper) + "\"}]}}");
            Write("Data/nameplate.xml", "<nameplate scale=\"1.2\"/>");
            Write("Mods/NameplateFix/mod.json", "{\"Title\":\"Nameplate Fix\",\"Description\":\"Larger nameplates over characters.\",\"Files\":[\"Data/nameplate.xml\"]}");
            Write("Mods/HookLoader/mod.json", "{\"Title\":\"Hook Loader\",\"Description\":\"Loads the client hook module.\",\"Files\":[\"bin64/CylerioHook.dll\"]}");
            Write("Mods/CylerioUI/mod.json", "{\"Title\":\"Cylerio UI\",\"Description\":\"Cylerio skin and HUD for the client.\"}");
            Write("Mods/CylerioUI/interface.json", "{\"name\":\"Cylerio UI\",\"version\":\"1.0\"," +
                "\"themes\":{\"default\":\"aether\",\"list\":[{\"id\":\"aether\",\"name\":\"以太\"},{\"id\":\"ember\",\"name\":\"余烬\"}]," +
                "\"layout\":{\"ember\":{\"Textures/ui/ui.pak\":{\"hud_layout.xml\":\"themes/ember/hud_layout.xml\"}}}}," +
                "\"archives\":{\"Textures/ui/ui.pak\":{\"entries\":{" +
                "\"hud_layout.xml\":{\"off\":\"off/hud_layout.xml\",\"on\":\"on/hud_layout.xml\",\"layout\":\"layout/hud_layout.xml\"}," +
                "\"companion_portrait.dds\":{\"off\":\"off/companion_portrait.dds\",\"on\":null,\"layout\":\"layout/companion_portrait.dds\"}}}}," +
                "\"files\":{\"bin64/cylerio_hud.cfg\":{\"off\":null,\"on\":\"on/cylerio_hud.cfg\",\"layout\":\"layout/cylerio_hud.cfg\"}}}");
            Write("Mods/CylerioUI/interface-state.json", "{\"Desired\":\"off\",\"Applied\":\"off\"}");
            Write("Mods/CylerioUI/off/hud_layout.xml", hud);
            Write("Mods/CylerioUI/on/hud_layout.xml", "<hud variant=\"skin\"/>");
            Write("Mods/CylerioUI/layout/hud_layout.xml", "<hud variant=\"layout\" theme=\"aether\"/>");
            Write("Mods/CylerioUI/themes/ember/hud_layout.xml", "<hud variant=\"layout\" theme=\"ember\"/>");
            Write("Mods/CylerioUI/off/companion_portrait.dds", Dds(128, 64, 0));
            Write("Mods/CylerioUI/layout/companion_portrait.dds", Dds(128, 64, 0x55));
            Write("Mods/CylerioUI/on/cylerio_hud.cfg", "hud=skin\n");
            Write("Mods/CylerioUI/layout/cylerio_hud.cfg", "hud=layout\n");
            // Custom quests, the language pack library and the launcher's own settings.
            Write("Mods/CustomQuests/settings.json", "{}");
            Quest(root, 900001, "lost_letter", "Lost Letter", "Find the lost letter.");
            Quest(root, 900002, "old_map", "Old Map", "Follow the old map.");
            Write("Mods/Languages/catalog.json", "[{\"code\":\"chs\",\"kind\":\"voice\"}]");
            Write("Mods/Launcher/preferences.json", "{\"TextLanguage\":\"enu\",\"VoiceLanguage\":\"enu\",\"Fullscreen\":true,\"CloseAfter\":false}");
            Write("Mods/Launcher/connection.json", "{\"Arguments\":\"-ip:localhost -port:2106 -noweb\"}");
        }
    }
}
