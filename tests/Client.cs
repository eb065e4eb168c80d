/*
 * Builds one template client folder per test run, lazily on first use, and copies every file of it
 * into a new temp folder for each test. Tests can therefore change files without affecting one
 * another. Neither folder is deleted afterwards.
 */
using System;
using System.IO;

namespace Cylerio.Tests {
    /// <summary>A fresh stand-in client folder for each test, copied from one made per run.</summary>
    static class Client {
        static readonly Lazy<string> Template = new Lazy<string>(() => {
            string folder = Path.Combine(Path.GetTempPath(), "cylerio-template-" + Guid.NewGuid().ToString("N"));
            StandInClient.ClientFolder.Make(folder);
            return folder;
        });

        public static string Make() {
            string root = Path.Combine(Path.GetTempPath(), "cylerio-" + Guid.NewGuid().ToString("N"), "Client");
            foreach (string file in Directory.GetFiles(Template.Value, "*", SearchOption.AllDirectories)) {
                // GetFiles returns paths that start with the template path, so cutting off its
                // length leaves the relative part with its leading separator.
                string target = root + file.Substring(Template.Value.Length);
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            return root;
        }

        public static string At(string root, string relative) { return Path.Combine(root, relative); }
        public static byte[] Bytes(string root, string relative) { return File.ReadAllBytes(At(root, relative)); }
        public static string Text(string root, string relative) { return File.ReadAllText(At(root, relative)); }
        public static void Write(string root, string relative, string text) { File.WriteAllText(At(root, relative), text); }
    }
}
