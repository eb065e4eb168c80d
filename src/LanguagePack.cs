/*
 * Data holders for language-pack work: file stamps with length, ticks and hash; a saved state with
 * Text and Voice strings, revision counters, counts, skipped dialogues, and stamp maps for inputs
 * and outputs; and a result pairing a locale and summary with that state.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Web.Script.Serialization;

namespace Cylerio {
    public sealed class LanguageStamp {
        public long Length;
        public long Ticks;
        public string Hash;
    }

    public sealed class LanguageState {
        public int Version = 2;
        public string Text;
        public string Voice;
        public int RussianQuestDialogueRevision;
        public int ChineseDialogueRevision;
        public int ModTextRevision;
        public int Strings;
        public int DialoguePages;
        public int FallbackStrings;
        public int FallbackPages;
        /// <summary>
        /// The lists and maps start empty, so a new state can be filled without null checks.
        /// </summary>
        public List<string> SkippedDialogues = new List<string>();
        public Dictionary<string, LanguageStamp> Inputs = new Dictionary<string, LanguageStamp>();
        public Dictionary<string, LanguageStamp> Outputs = new Dictionary<string, LanguageStamp>();
    }

    public sealed class LanguageResult {
        public string Locale;
        public string Summary;
        public LanguageState State;
    }
}
