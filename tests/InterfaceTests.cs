/*
 * Drives the CylerioUI interface mod through ModCatalog and CylerioInterface. A desired variant
 * and theme are chosen, then applied to ui.pak, a hud config in bin64 and the companion art index,
 * and later turned off again. Apply records the applied variant, the theme and a stamp for each
 * written file. With that record a repeated Apply does nothing, yet a file rewritten by another
 * program still leads to a fresh write. CompanionArt.Refresh is tested on its own for rebuilding
 * and recognising its generated index.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace Cylerio.Tests {
    public class InterfaceTests {
        const string Ui = "Textures/ui/ui.pak";
        /// <summary>
        /// Reads one member of the current ui.pak as UTF-8 text.
        /// </summary>
        static string Member(string root, string name) { return Encoding.UTF8.GetString(new QuestPak(Client.Bytes(root, Ui)).Read(name)); }
        /// <summary>
        /// Single throws unless the catalog holds exactly one CylerioUI entry.
        /// </summary>
        static ModEntry Mod(string root) { return ModCatalog.Read(root).Single(x => x.Name == "CylerioUI"); }

        [Fact]
        public void SetDesiredAndSetThemeRefuseUnknownValues() {
            string root = Client.Make();
            // Unknown variant and theme names throw ArgumentException and leave the desired state
            // at off; QuestHelper, which is not the interface mod, cannot take a theme at all.
            Assert.Throws<ArgumentException>(() => ModCatalog.SetDesired(root, Mod(root), "full"));
            Assert.Throws<ArgumentException>(() => ModCatalog.SetTheme(root, Mod(root), "neon"));
            Assert.Equal("off", CylerioInterface.ReadState(root).Desired);
            Assert.Throws<InvalidOperationException>(() => ModCatalog.SetTheme(root, ModCatalog.Read(root).Single(x => x.Name == "QuestHelper"), "ember"));
        }

        [Fact]
        public void ApplyCarriesTheChosenStateIntoTheClientAndBack() {
            string root = Client.Make();
            // Kept so the off pass can be compared back to the original index and portrait.
            byte[] index = Client.Bytes(root, CompanionArt.IndexPath), portrait = new QuestPak(Client.Bytes(root, Ui)).Read("companion_portrait.dds");
            ModCatalog.SetDesired(root, Mod(root), "layout");
            ModCatalog.SetTheme(root, Mod(root), "ember");
            // Three files are written: ui.pak, the hud cfg and the art index, the same paths that
            // are stamped below.
            Assert.Equal("Cylerio 界面已切换为 layout（ember）：写入 3 个文件，移除 0 个。", CylerioInterface.Apply(root));
            Assert.Equal("<hud variant=\"layout\" theme=\"ember\"/>", Member(root, "hud_layout.xml"));
            // The portrait in ui.pak must hold the themed artwork, checked through one byte.
            Assert.Equal(0x55, new QuestPak(Client.Bytes(root, Ui)).Read("companion_portrait.dds")[200]);
            Assert.Equal("hud=layout\n", Client.Text(root, "bin64/cylerio_hud.cfg"));
            // The art index is rebuilt and recorded as generated, so Refresh afterwards only
            // verifies it.
            Assert.NotEqual(index, Client.Bytes(root, CompanionArt.IndexPath));
            Assert.False(GeneratedFiles.Missing(root, new[] { CompanionArt.IndexPath }));
            Assert.StartsWith("Companion artwork verified", CompanionArt.Refresh(root));
            InterfaceState state = CylerioInterface.ReadState(root);
            Assert.Equal(new[] { "layout", "ember" }, new[] { state.Applied, state.AppliedTheme });
            Assert.Equal(new[] { Ui, "bin64/cylerio_hud.cfg", CompanionArt.IndexPath }.OrderBy(x => x), state.Stamps.Keys.OrderBy(x => x));
            ModEntry mod = Mod(root);
            Assert.Equal(new[] { "layout", "layout", "ember", "ember" }, new[] { mod.Desired, mod.Applied, mod.Theme, mod.AppliedTheme });

            // Turning the mod off restores the original hud layout and portrait, deletes the cfg
            // and clears the applied theme.
            ModCatalog.SetDesired(root, Mod(root), "off");
            CylerioInterface.Apply(root);
            Assert.Equal("<hud variant=\"original\"/>", Member(root, "hud_layout.xml"));
            Assert.Equal(portrait, new QuestPak(Client.Bytes(root, Ui)).Read("companion_portrait.dds"));
            Assert.False(File.Exists(Client.At(root, "bin64/cylerio_hud.cfg")));
            Assert.Null(CylerioInterface.ReadState(root).AppliedTheme);
        }

        [Fact]
        public void ApplyChangesNothingUntilAnotherProgramRewritesAFile() {
            string root = Client.Make();
            byte[] original = Client.Bytes(root, Ui);
            CylerioInterface.SetDesired(root, "on");
            CylerioInterface.Apply(root);
            // The write time proves that the next Apply leaves the file alone.
            DateTime written = File.GetLastWriteTimeUtc(Client.At(root, Ui));
            Assert.Equal("Cylerio 界面未变更（on）。", CylerioInterface.Apply(root));
            Assert.Equal(written, File.GetLastWriteTimeUtc(Client.At(root, Ui)));
            // Restoring the original bytes makes the file differ from what Apply stamped, so the
            // next Apply writes it again.
            File.WriteAllBytes(Client.At(root, Ui), original);
            Assert.StartsWith("Cylerio 界面已切换为 on", CylerioInterface.Apply(root));
            // The on variant writes the skin layout.
            Assert.Equal("<hud variant=\"skin\"/>", Member(root, "hud_layout.xml"));
        }
    }

    public class CompanionArtTests {
        [Fact]
        public void RefreshRewritesAStaleIndexAndRecordsIt() {
            string root = Client.Make();
            // On a fresh client the art index is not yet recorded as generated.
            Assert.True(GeneratedFiles.Missing(root, new[] { CompanionArt.IndexPath }));
            Assert.Equal("Companion artwork index refreshed for the current client archives.", CompanionArt.Refresh(root));
            byte[] index = Client.Bytes(root, CompanionArt.IndexPath);
            // The index begins with an 8-byte ASCII tag followed by a uint32 count of 3, the
            // sprite count that the verified summary reports.
            Assert.Equal("AIART001", Encoding.ASCII.GetString(index, 0, 8));
            Assert.Equal(3u, BitConverter.ToUInt32(index, 8));
            Assert.False(GeneratedFiles.Missing(root, new[] { CompanionArt.IndexPath }));
            // The index's hash is recorded in generated.json.
            Assert.Contains(CustomQuests.Hash(index), Client.Text(root, "Mods/Launcher/generated.json"));
            // With the record deleted, Refresh finds the index on disk already current, leaves its
            // bytes as they are and records it again.
            File.Delete(Client.At(root, "Mods/Launcher/generated.json"));
            Assert.Equal("Companion artwork verified (3 sprites).", CompanionArt.Refresh(root));
            Assert.Equal(index, Client.Bytes(root, CompanionArt.IndexPath));
            Assert.False(GeneratedFiles.Missing(root, new[] { CompanionArt.IndexPath }));
        }
    }
}
