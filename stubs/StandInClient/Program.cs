// Stand-in for the game client, bin64/aion.bin. Started by the launcher, it writes the command
// line and the CYLERIO_* variables it received into client-run.txt in the client folder, stays
// up a few seconds as a client would, then exits. Started as
// "StandInClient.exe make FOLDER", it makes a stand-in client folder there (ClientFolder.cs).
using System;
using System.IO;
using System.Threading;

namespace StandInClient {
    public static class Program {
        public static int Main(string[] args) {
            if (args.Length == 2 && args[0] == "make") {
                ClientFolder.Make(args[1]);
                return 0;
            }
            string root = Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd(Path.DirectorySeparatorChar));
            string record = "arguments=" + string.Join(" ", args) + "\n";
            foreach (string name in new[] { "CYLERIO_TEXT_LANGUAGE", "CYLERIO_MOD_TEXT", "CYLERIO_WEB_TEXT" })
                record += name + "=" + Environment.GetEnvironmentVariable(name) + "\n";
            string path = Path.Combine(root, "client-run.txt");
            File.WriteAllText(path + ".new", record);
            File.Delete(path);
            File.Move(path + ".new", path);
            Thread.Sleep(3000);
            return 0;
        }
    }
}
