/*
 * Plain data types for quest package installs: a package id and title, a backup root setting, and
 * install state. The install state holds a version, an inputs string, an Owned string map, and
 * per-archive stamps of length, ticks and hash.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Xml.Serialization;

namespace Cylerio {
public sealed class QuestStamp { public long Length; public long Ticks; public string Hash; }

public sealed class QuestInstallState {
    public int Version = 1;
    public string Inputs;
    public Dictionary<string, string> Owned = new Dictionary<string, string>();
    public Dictionary<string, QuestStamp> Archives = new Dictionary<string, QuestStamp>();
}

public sealed class QuestPackage {
    public int Id; public string Title;
}

public sealed class QuestSettings {
    public string BackupRoot;
}
}
