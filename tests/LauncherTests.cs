/*
 * Runs Launcher.Start end to end: it carries out the saved language choice and mod switches, then
 * starts the client, reporting each step through the callback. The client writes client-run.txt,
 * which WaitForRun polls for before reading it. A failing step must stop the start with a null
 * result and a final report giving the reason.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Cylerio.Tests {
    public class LauncherTests {
        static string WaitForRun(string root) {
            string path = Client.At(root, "client-run.txt");
            // Waits at most 100 tries of 100 ms; if the file never appears, ReadAllText throws.
            for (int i = 0; i < 100 && !File.Exists(path); i++) Thread.Sleep(100);
            return File.ReadAllText(path);
        }

        [Fact]
        public void GameStartCarriesOutTheChoicesAndStartsTheClient() {
            string root = Client.Make();
            LanguageSelection.SaveFields(root, new Dictionary<string, object> { { "TextLanguage", "rus" }, { "VoiceLanguage", "rus" } });
            List<ModEntry> mods = ModCatalog.Read(root);
            ModCatalog.SetDesired(root, mods.Single(x => x.Name == "QuestHelper"), "off");
            ModCatalog.SetDesired(root, mods.Single(x => x.Name == "CylerioUI"), "layout");
            var reports = new List<string>();
            using (Process client = Launcher.Start(root, reports.Add)) {
                // The collected reports are shown if Start returned no process.
                Assert.True(client != null, string.Join("\n", reports));
                Assert.Equal("永恒之塔已启动。", reports.Last());
            }
            string run = WaitForRun(root);
            // The launch line carries the server arguments and the fra slot chosen for Russian
            // text.
            Assert.Contains("-ip:127.0.0.1 -port:2106 -noweb -lang:FRA", run);
            Assert.Contains("CYLERIO_TEXT_LANGUAGE=rus", run);
            Assert.Contains("CYLERIO_MOD_TEXT=" + Client.At(root, "L10N/fra/data/cylerio/mod-text.tsv"), run);
            // Mod switches are applied before launch: QuestHelper is parked, the hud config is
            // written and the fra archive is prepared.
            Assert.False(File.Exists(Client.At(root, "Data/QuestHelper/helper.xml")));
            Assert.Equal("hud=layout\n", Client.Text(root, "bin64/cylerio_hud.cfg"));
            Assert.True(File.Exists(Client.At(root, "L10N/fra/data/data.pak")));
        }

        [Fact]
        public void AStepThatThrowsStopsTheStartBeforeTheClient() {
            string root = Client.Make();
            // A quest using id 1001 makes the custom quest sync fail.
            StandInClient.ClientFolder.Quest(root, 1001, "clash", "Clash", "Clash.");
            var reports = new List<string>();
            // Start returns null; the failure is the last of exactly three reports.
            Assert.Null(Launcher.Start(root, reports.Add));
            Assert.Equal("Custom quest conflicts with an existing client record: q:1001.", reports.Last());
            Assert.Equal(3, reports.Count);
            Thread.Sleep(500);
            // The wait shows that no client was started to write its run file.
            Assert.False(File.Exists(Client.At(root, "client-run.txt")));
        }
    }
}
