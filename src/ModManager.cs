/*
 * Declares the mod categories and two mutable data holders: ModEntry for one mod with its files
 * and themes, and ModSwitchState for a switch's desired and applied values.
 */
using System.IO.Compression;
using System.Web.Script.Serialization;
using System.Collections.Generic;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;

namespace Cylerio {
    public enum ModKind { Fixed, Required, Switchable, Interface }
    public sealed class ModEntry {
        public string Name;
        public string Folder;
        public string Lock;
        public string Reason;
        public string Desired, Applied;
        public string Theme, AppliedTheme;
        public ModInfo Info;
        public ModKind Kind;
        public List<InterfaceTheme> Themes = new List<InterfaceTheme>();
        public List<string> Files = new List<string>();
        public List<string> Missing = new List<string>();
    }
    /// <summary>
    /// Desired and Applied both start as "on", so a fresh state reads as enabled and in sync;
    /// Parked starts empty.
    /// </summary>
    public sealed class ModSwitchState {
        public string Desired = "on";
        public string Applied = "on";
        public Dictionary<string, string> Parked = new Dictionary<string, string>();
    }
}
