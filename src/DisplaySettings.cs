/*
 * Reads the primary display's current resolution and writes a fullscreen resolution into two
 * client config files in a folder. One file is Latin-1 text whose non-comment lines are XOR'd with
 * 0xFF char by char; the other is plain text. Patch rewrites matching key = value lines in place,
 * keeps the original line endings, and appends keys it did not find. Apply builds both patched
 * files before writing either one, and restores the originals if a write fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;

namespace Cylerio {
public static class DisplaySettings {
    /// <summary>
    /// A mode index of -1 asks EnumDisplaySettings for the current mode instead of an entry from
    /// the list of supported modes.
    /// </summary>
    const int EnumCurrentSettings = -1;
    /// <summary>
    /// Latin-1 maps each byte to one char in 0–255 and back, so bytes round-trip unchanged and XOR
    /// with 0xFF stays in that range.
    /// </summary>
    static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

    [StructLayout(LayoutKind.Sequential, CharSet=CharSet.Unicode)]
    struct DevMode {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)] public string DeviceName;
        public short SpecVersion, DriverVersion, Size, DriverExtra;
        public int Fields, PositionX, PositionY, DisplayOrientation, DisplayFixedOutput;
        public short Color, Duplex, YResolution, TTOption, Collate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst=32)] public string FormName;
        public short LogPixels;
        public int BitsPerPel, PelsWidth, PelsHeight, DisplayFlags, DisplayFrequency;
        public int ICMMethod, ICMIntent, MediaType, DitherType, Reserved1, Reserved2, PanningWidth, PanningHeight;
    }

    [DllImport("user32.dll", CharSet=CharSet.Unicode)]
    static extern bool EnumDisplaySettings(string deviceName, int mode, ref DevMode modeData);

    public static void GetNativeResolution(out int width, out int height) {
        DevMode mode = new DevMode();
        // The Size field must hold the marshalled struct size before the call; a null device name
        // selects the current display.
        mode.Size = (short)Marshal.SizeOf(typeof(DevMode));
        if (!EnumDisplaySettings(null, EnumCurrentSettings, ref mode) || mode.PelsWidth <= 0 || mode.PelsHeight <= 0)
            throw new InvalidOperationException("无法读取显示器原生分辨率。");

        width = mode.PelsWidth;
        height = mode.PelsHeight;
    }

    /// <summary>
    /// XORs each char with 0xFF, so applying it twice restores the input and one function both
    /// encodes and decodes; for example 'r' (0x72) becomes 0x8D.
    /// </summary>
    static string Transform(string value) {
        return new string(Array.ConvertAll(value.ToCharArray(), c => (char)(c ^ 0xFF)));
    }

    static byte[] Patch(byte[] bytes, bool encoded, Dictionary<string, string> values) {
        string text = Latin1.GetString(bytes);
        if (encoded && !text.StartsWith("-- [System-Configuration Ver1.0]", StringComparison.Ordinal))
            throw new InvalidDataException("不支持的 Aion system.cfg 格式。");

        // The capturing group keeps the separators as odd-indexed elements, so "a\r\nb" splits
        // into ["a","\r\n","b"]. The loop visits only content lines at even indices, and Concat
        // rebuilds the exact text.
        string[] lines = Regex.Split(text, @"(\r\n|\n|\r)");
        var patched = new HashSet<string>(StringComparer.Ordinal);
        for (int i = 0; i < lines.Length; i += 2) {
            // Lines starting with "--" stay plain even in the encoded file, like the required
            // header.
            string plain = encoded && !lines[i].StartsWith("--", StringComparison.Ordinal)
                ? Transform(lines[i]) : lines[i];
            Match match = Regex.Match(plain, @"^\s*([A-Za-z0-9_]+)\s*=\s*(.*?)\s*$");
            // Only the key is used; the old value is discarded. Every line with a listed key is
            // rewritten, duplicates included.
            if (!match.Success || !values.ContainsKey(match.Groups[1].Value)) continue;

            string key = match.Groups[1].Value;
            string updated = key + " = " + values[key];
            lines[i] = encoded ? Transform(updated) : updated;
            patched.Add(key);
        }

        string result = string.Concat(lines);
        // Each missing key is appended as a CRLF-terminated line. A line break is inserted first
        // only if the text does not already end with one.
        foreach (KeyValuePair<string, string> pair in values) {
            if (patched.Contains(pair.Key)) continue;
            if (!result.EndsWith("\n", StringComparison.Ordinal) && !result.EndsWith("\r", StringComparison.Ordinal))
                result += "\r\n";
            string updated = pair.Key + " = " + pair.Value;
            result += (encoded ? Transform(updated) : updated) + "\r\n";
        }
        return Latin1.GetBytes(result);
    }

    /// <summary>
    /// Both files are read before anything is written, so a missing file throws with no changes
    /// made. Values are quoted, so width 1920 gives r_Width = "1920".
    /// </summary>
    public static void Apply(string root, int width, int height) {
        if (width <= 0 || height <= 0) throw new ArgumentOutOfRangeException("width", "分辨率必须大于零。");

        string systemConfig = Path.Combine(root, "system.cfg");
        string graphicsConfig = Path.Combine(root, "SystemOptionGraphics.cfg");
        byte[] originalSystem = File.ReadAllBytes(systemConfig);
        byte[] originalGraphics = File.ReadAllBytes(graphicsConfig);

        var systemValues = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "r_Fullscreen", "\"1\"" }, { "r_PseudoFullscreen", "\"0\"" },
            { "r_FullScreenHeight", "\"" + height + "\"" }, { "r_FullScreenWidth", "\"" + width + "\"" },
            { "r_Height", "\"" + height + "\"" }, { "r_Width", "\"" + width + "\"" }
        };
        var graphicsValues = new Dictionary<string, string>(StringComparer.Ordinal) {
            { "FULLSCREEN", "\"1\"" }, { "FULLSCREEN_HEIGHT", "\"" + height + "\"" },
            { "FULLSCREEN_WIDTH", "\"" + width + "\"" }, { "WINDOWFULLSCREEN", "\"0\"" }
        };

        byte[] patchedSystem = Patch(originalSystem, true, systemValues);
        byte[] patchedGraphics = Patch(originalGraphics, false, graphicsValues);
        try {
            File.WriteAllBytes(systemConfig, patchedSystem);
            File.WriteAllBytes(graphicsConfig, patchedGraphics);
        } catch {
            File.WriteAllBytes(systemConfig, originalSystem);
            File.WriteAllBytes(graphicsConfig, originalGraphics);
            throw;
        }
    }
}
}
