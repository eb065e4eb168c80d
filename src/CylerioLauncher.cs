/*
 * Plain data holders for the launcher: release and mod descriptions, a per-feature record of
 * installed files with their SHA-256 hashes, user preferences, connection arguments and titled
 * script steps. None has behavior beyond field defaults and the Step constructor.
 */
using System.Collections.Generic;

namespace Cylerio
{
    public sealed class ReleaseInfo
    {
        public string Product;
        public string Version;
    }

    public sealed class ModInfo
    {
        public string Title;
        public string Description;
        public string Switch;
        public bool Listed = true;
        /// <summary>
        /// Files starts as an empty array, so a new ModInfo can be iterated without a null check.
        /// </summary>
        public string[] Files = new string[0];
    }

    public sealed class InstalledFile
    {
        public string path;
        public string installedSha256;
    }

    public sealed class ModInventory
    {
        public Dictionary<string, List<InstalledFile>> features = new Dictionary<string, List<InstalledFile>>();
    }

    public sealed class Preferences
    {
        public bool CloseAfter;
        public bool Animations = true;
        public bool Fullscreen = true;
        public string TextLanguage = "enu";
        public string VoiceLanguage = "enu";
    }

    public sealed class ConnectionSettings
    {
        public string Arguments;
    }

    public sealed class Step
    {
        public string Title;
        public string Script;
        public string[] Arguments;

        public Step(string title, string script, params string[] args)
        {
            Title = title;
            Script = script;
            // Because of params, a call with no extra arguments leaves Arguments as an empty array
            // rather than null.
            Arguments = args;
        }
    }
}
