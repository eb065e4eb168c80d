/*
 * Exercises CustomQuests.Sync against a fresh client folder from Client.Make. The tests check how
 * the two custom quest folders are merged into the quest archive and the English string archive,
 * and what summary string each run returns. They also check which failures leave both archives
 * byte-for-byte unchanged. Every test builds its own root, so state carries over only within a
 * test, where later Sync calls see the archives, backups and installed.json the earlier calls
 * wrote. The last test covers QuestPak's own reading, rebuilding and index check.
 */
using System;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using Xunit;

namespace Cylerio.Tests {
    public class CustomQuestsTests {
        /// <summary>
        /// Paths of the two native archives inside the client root; Sync rewrites both, and the
        /// refusal tests compare them before and after.
        /// </summary>
        const string QuestArchive = "Data/Quest/Quest.pak", EnglishArchive = "L10N/enu/data/data.pak";
        /// <summary>
        /// Reads the archive from disk on every call, so it always sees the latest write.
        /// </summary>
        static QuestPak Pak(string root, string relative) { return new QuestPak(Client.Bytes(root, relative)); }
        /// <summary>
        /// Joins the hashes of both archives into one string, so a single equality shows that
        /// neither archive changed.
        /// </summary>
        static string Archives(string root) { return CustomQuests.Hash(Client.Bytes(root, QuestArchive)) + CustomQuests.Hash(Client.Bytes(root, EnglishArchive)); }

        [Fact]
        public void SyncLoadsBothPackagesIntoTheArchivesOnce() {
            string root = Client.Make();
            // First run: two quest folders are loaded and both archives are rewritten, hence (2)
            // and 2.
            Assert.Equal("Custom quests loaded (2); native archives changed: 2.", CustomQuests.Sync(root, false));
            QuestPak quests = Pak(root, QuestArchive), english = Pak(root, EnglishArchive);
            // The client's own quest 1001 stays first and the custom ids follow it in order;
            // data_driven_quest.xml gains the same number of records.
            Assert.Equal(new[] { "1001", "900001", "900002" }, QuestBinaryXml.Decode(quests.Read("quest.xml")).Elements().Select(x => (string)x.Element("id")));
            Assert.Equal(3, QuestBinaryXml.Decode(quests.Read("data_driven_quest.xml")).Elements().Count());
            // Custom rows are appended after the client's existing row.
            Assert.Equal("1001,200001,5\n900001,210001,3\n900002,210001,3\n", System.Text.Encoding.UTF8.GetString(quests.Read("quest_script_monster.csv")));
            Assert.Contains("Lost Letter", QuestBinaryXml.Decode(english.Read("strings/client_strings_quest.xml")).ToString());
            // DecodeHtml is given the member name as well as its bytes; the stored dialog must
            // declare UTF-16.
            string dialogue = CustomQuests.DecodeHtml(english.Read("dialogs/quest_q900002.html"), "quest_q900002.html");
            Assert.Contains("encoding=\"UTF-16\"", dialogue);
            Assert.Contains("<p>Follow the old map.</p>", dialogue);
            // A second run with nothing changed rewrites nothing and reports the unchanged
            // summary.
            Assert.Equal("Custom quests unchanged (2).", CustomQuests.Sync(root, false));
            // The backup and its receipt lie beside the client, not in it.
            string backup = Directory.GetDirectories(Path.Combine(root, "..", "Control", "Backups", "CustomQuests")).Single();
            // The receipt lists the installed quest ids, and the backup keeps each archive under
            // its client-relative path.
            Assert.Contains("\"QuestIds\":[900001,900002]", File.ReadAllText(Path.Combine(backup, "receipt.json")));
            Assert.True(File.Exists(Path.Combine(backup, QuestArchive)));
        }

        [Fact]
        public void SyncKeepsRowsApartWhenACsvLacksItsLastLineBreak() {
            string root = Client.Make();
            // Rewrites one quest's CSV as a single row with no trailing line break.
            Client.Write(root, "Mods/CustomQuests/Quests/lost_letter/quest_script_monster.csv", "900001,210001,3");
            CustomQuests.Sync(root, false);
            // The missing break is supplied as \r\n, so 900002 still starts its own row; the next
            // run reports no change, so the added break does not count as a change.
            Assert.Equal("1001,200001,5\n900001,210001,3\r\n900002,210001,3\n", System.Text.Encoding.UTF8.GetString(Pak(root, QuestArchive).Read("quest_script_monster.csv")));
            Assert.Equal("Custom quests unchanged (2).", CustomQuests.Sync(root, false));
        }

        [Fact]
        public void SyncRefusesConflictsAndLeavesTheArchivesUntouched() {
            string root = Client.Make();
            // Sets up a quest with id 1001, which the client's quest.xml already holds.
            StandInClient.ClientFolder.Quest(root, 1001, "clash", "Clash", "Clash.");
            string before = Archives(root);
            Assert.Contains("conflicts with an existing client record: q:1001", Assert.Throws<InvalidDataException>(() => CustomQuests.Sync(root, false)).Message);
            // A refused run must throw before either archive is written, so the hashes match the
            // earlier snapshot.
            Assert.Equal(before, Archives(root));

            root = Client.Make();
            CustomQuests.Sync(root, false);
            // Deleting an installed quest's folder after a sync leaves its records in the archives
            // with no source, and Sync refuses to run.
            Directory.Delete(Client.At(root, "Mods/CustomQuests/Quests/old_map"), true);
            before = Archives(root);
            Assert.Contains("source is missing", Assert.Throws<InvalidDataException>(() => CustomQuests.Sync(root, false)).Message);
            Assert.Equal(before, Archives(root));

            root = Client.Make();
            CustomQuests.Sync(root, false);
            QuestPak quests = Pak(root, QuestArchive);
            XElement tree = QuestBinaryXml.Decode(quests.Read("quest.xml"));
            // Editing an installed record's desc directly in the archive makes it differ from what
            // its quest folder produced.
            tree.Elements().Single(x => (string)x.Element("id") == "900001").Element("desc").Value = "STR_OTHER";
            // Build takes the members to replace or add, and the result is written back over the
            // archive.
            File.WriteAllBytes(Client.At(root, QuestArchive), quests.Build(new System.Collections.Generic.Dictionary<string, byte[]> { { "quest.xml", QuestBinaryXml.Encode(tree) } }));
            before = Archives(root);
            Assert.Contains("changed outside its folder: q:900001", Assert.Throws<InvalidDataException>(() => CustomQuests.Sync(root, false)).Message);
            Assert.Equal(before, Archives(root));

            root = Client.Make();
            // A BackupRoot inside the client is refused; by default backups go beside the client,
            // as the first test shows.
            Client.Write(root, "Mods/CustomQuests/settings.json", "{\"BackupRoot\":\"Client/Backups\"}");
            Assert.Contains("outside the client", Assert.Throws<InvalidDataException>(() => CustomQuests.Sync(root, false)).Message);
        }

        [Fact]
        public void SyncAdoptsQuestsAlreadyInstalled() {
            string root = Client.Make();
            CustomQuests.Sync(root, false);
            // Without installed.json the archives hold the custom records but nothing records them
            // as installed.
            File.Delete(Client.At(root, "Mods/CustomQuests/installed.json"));
            string before = Archives(root);
            // Passing true adopts the records already present: both quests are counted, zero
            // archives change, and the hashes stay equal.
            Assert.Equal("Custom quests loaded (2); native archives changed: 0.", CustomQuests.Sync(root, true));
            Assert.Equal(before, Archives(root));
            // Adopting again throws once installed.json exists, while a normal run finds nothing
            // to change.
            Assert.Throws<InvalidOperationException>(() => CustomQuests.Sync(root, true));
            Assert.Equal("Custom quests unchanged (2).", CustomQuests.Sync(root, false));
        }

        [Fact]
        public void QuestPakReadsBackRebuildsAndRefusesABrokenIndex() {
            string root = Client.Make();
            byte[] raw = Client.Bytes(root, QuestArchive);
            QuestPak pak = new QuestPak(raw);
            // Build keeps the existing members in their order and appends new names at the end.
            byte[] rebuilt = pak.Build(new System.Collections.Generic.Dictionary<string, byte[]> { { "extra.txt", new byte[] { 1, 2, 3 } } });
            QuestPak again = new QuestPak(rebuilt);
            Assert.Equal(new[] { "quest.xml", "data_driven_quest.xml", "quest_script_monster.csv", "extra.txt" }, again.Names);
            Assert.Equal(pak.Read("quest.xml"), again.Read("quest.xml"));
            Assert.Equal(new byte[] { 1, 2, 3 }, again.Read("extra.txt"));
            // Flipping one bit near the end of the raw bytes must make the constructor reject the
            // archive.
            raw[raw.Length - 22] ^= 1;
            Assert.Throws<InvalidDataException>(() => new QuestPak(raw));
        }
    }
}
