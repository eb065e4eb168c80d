/*
 * Checks how ModCatalog sorts each folder under Mods into a kind, and how Apply switches a file
 * mod by moving its files into a disabled folder and back. SetDesired only records the wanted
 * state; Apply carries it out and updates the applied state and the list of parked files. Files
 * are checked against what was installed before they move. Any mismatch undoes the moves already
 * made and leaves the applied state as it was.
 */
using System.IO;
using System.Linq;
using Xunit;

namespace Cylerio.Tests {
    public class ModCatalogTests {
        static ModEntry Mod(string root, string name) { return ModCatalog.Read(root).Single(x => x.Name == name); }
        /// <summary>
        /// Reads QuestHelper's switch state straight from its folder.
        /// </summary>
        static ModSwitchState State(string root) { return ModCatalog.ReadSwitch(Client.At(root, "Mods/QuestHelper")); }

        [Fact]
        public void ReadGivesEachModItsKindAndMissingFiles() {
            string root = Client.Make();
            Directory.CreateDirectory(Client.At(root, "Mods/HostPatch"));
            // A mod listing the client binary is Required with a lock naming it, and its absent
            // file is reported as missing.
            Client.Write(root, "Mods/HostPatch/mod.json", "{\"Files\":[\"bin64/aion.bin\",\"Data/gone.xml\"]}");
            Directory.CreateDirectory(Client.At(root, "Mods/Empty"));
            // An empty mod.json yields a single "No mod files found" entry.
            Client.Write(root, "Mods/Empty/mod.json", "{}");
            var mods = ModCatalog.Read(root).ToDictionary(x => x.Name);
            Assert.Equal(ModKind.Switchable, mods["QuestHelper"].Kind);
            Assert.Equal("on", mods["QuestHelper"].Applied);
            Assert.Equal(ModKind.Fixed, mods["NameplateFix"].Kind);
            Assert.Equal("已写入游戏文件；启动器无可切换开关。", mods["NameplateFix"].Reason);
            Assert.Equal(ModKind.Required, mods["HookLoader"].Kind);
            Assert.Equal("被 GAME.DLL 需要", mods["HookLoader"].Lock);
            Assert.Equal(ModKind.Required, mods["HostPatch"].Kind);
            Assert.Equal("属于 AION.BIN", mods["HostPatch"].Lock);
            Assert.Equal(new[] { "Data/gone.xml" }, mods["HostPatch"].Missing);
            Assert.Equal(new[] { "No mod files found" }, mods["Empty"].Missing);
            Assert.Equal(ModKind.Interface, mods["CylerioUI"].Kind);
            // Themes keep their declared order, and the first is the current theme.
            Assert.Equal(new[] { "aether", "ember" }, mods["CylerioUI"].Themes.Select(x => x.id));
            Assert.Equal("aether", mods["CylerioUI"].Theme);
            Assert.Empty(mods["QuestHelper"].Missing);
            // A broken state.json holds back only its own mod.
            Client.Write(root, "Mods/QuestHelper/state.json", "{broken");
            mods = ModCatalog.Read(root).ToDictionary(x => x.Name);
            Assert.Equal(ModKind.Fixed, mods["QuestHelper"].Kind);
            Assert.Equal(ModKind.Interface, mods["CylerioUI"].Kind);
            // QuestHelper is now fixed and the interface mod is not a file mod, so Apply finds
            // nothing to switch.
            Assert.Equal("没有可切换的文件模组。", ModCatalog.Apply(root));
        }

        [Fact]
        public void ApplyParksAFileModAndRestoresIt() {
            string root = Client.Make();
            byte[] helper = Client.Bytes(root, "Data/QuestHelper/helper.xml");
            ModCatalog.SetDesired(root, Mod(root, "QuestHelper"), "off");
            // SetDesired records off but moves nothing.
            Assert.Equal("off", State(root).Desired);
            Assert.Equal("Quest Helper off：已移动 1 个文件。", ModCatalog.Apply(root));
            Assert.False(File.Exists(Client.At(root, "Data/QuestHelper/helper.xml")));
            // The file is parked under disabled with its client-relative path.
            Assert.Equal(helper, Client.Bytes(root, "Mods/QuestHelper/disabled/Data/QuestHelper/helper.xml"));
            Assert.Empty(Mod(root, "QuestHelper").Missing);
            // A second Apply with nothing to do reports the unchanged state.
            Assert.Equal("Quest Helper 未变更（off）。", ModCatalog.Apply(root));
            ModCatalog.SetDesired(root, Mod(root, "QuestHelper"), "on");
            Assert.Equal("Quest Helper on：已移动 1 个文件。", ModCatalog.Apply(root));
            Assert.Equal(helper, Client.Bytes(root, "Data/QuestHelper/helper.xml"));
            // Restoring the file empties the parked list.
            Assert.Empty(State(root).Parked);
        }

        [Fact]
        public void ApplyRefusesChangedFilesAndRollsBackEveryMove() {
            string root = Client.Make();
            // Two files are listed; helper.xml no longer matches its installed content.
            Client.Write(root, "Mods/QuestHelper/mod.json", "{\"Title\":\"Quest Helper\",\"Switch\":\"files\",\"Files\":[\"Data/QuestHelper/a.xml\",\"Data/QuestHelper/helper.xml\"]}");
            Client.Write(root, "Data/QuestHelper/a.xml", "<a/>");
            Client.Write(root, "Data/QuestHelper/helper.xml", "<changed/>");
            ModCatalog.SetDesired(root, Mod(root, "QuestHelper"), "off");
            Assert.StartsWith("Quest Helper 未能切换：Data/QuestHelper/helper.xml 自安装后已变化", ModCatalog.Apply(root));
            // a.xml is back in place with no disabled copy, so the earlier move was undone, and
            // the applied state stays on.
            Assert.True(File.Exists(Client.At(root, "Data/QuestHelper/a.xml")));
            Assert.False(File.Exists(Client.At(root, "Mods/QuestHelper/disabled/Data/QuestHelper/a.xml")));
            Assert.Equal("on", State(root).Applied);

            root = Client.Make();
            ModCatalog.SetDesired(root, Mod(root, "QuestHelper"), "off");
            ModCatalog.Apply(root);
            // Editing the parked copy makes restoring it fail.
            Client.Write(root, "Mods/QuestHelper/disabled/Data/QuestHelper/helper.xml", "<edited/>");
            ModCatalog.SetDesired(root, Mod(root, "QuestHelper"), "on");
            Assert.Contains("的禁用副本缺失或已变化", ModCatalog.Apply(root));
            // The file stays parked and the applied state remains off.
            Assert.False(File.Exists(Client.At(root, "Data/QuestHelper/helper.xml")));
            Assert.Equal("off", State(root).Applied);
        }

        [Fact]
        public void AModWhoseFilesAnotherFeatureSharesStaysOn() {
            string root = Client.Make();
            // MapPack lists the same file with backslashes; paths are compared after the
            // separators are made the same, so QuestHelper becomes Fixed.
            Client.Write(root, "Mods/InstalledMods.json", "{\"features\":{\"QuestHelper\":[{\"path\":\"Data/QuestHelper/helper.xml\"}],\"MapPack\":[{\"path\":\"Data\\\\QuestHelper\\\\helper.xml\"}]}}");
            ModEntry mod = Mod(root, "QuestHelper");
            Assert.Equal(ModKind.Fixed, mod.Kind);
            Assert.Equal("Data/QuestHelper/helper.xml is shared with MapPack.", mod.Reason);
            // A Fixed mod cannot be switched.
            Assert.Throws<System.InvalidOperationException>(() => ModCatalog.SetDesired(root, mod, "off"));
        }
    }
}
