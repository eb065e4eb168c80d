using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.IO.Compression;
using Microsoft.Win32;
using System.Linq;
using System.Windows.Controls.Primitives;

namespace Cylerio
{
    // Quest archives are ZIP records with their own signatures, and the first
    // bytes of each member body are XORed with a key table. Rebuilt archives
    // are validated in memory before they are returned.
    public sealed class QuestPak {
        /// <summary>
        /// Local holds a member's whole local record (header, name, extra field and body), and
        /// Central holds its central directory entry. Header is the length of the local header
        /// including name and extra, so the body starts at Local[Header].
        /// </summary>
        private sealed class Record {
            public string Name; public byte[] Local, Central;
            public int Header, Size, Length; public ushort Method;
            public uint Crc;
        }
        readonly List<Record> records = new List<Record>();
        readonly Dictionary<string, Record> byName =
            new Dictionary<string, Record>(StringComparer.Ordinal);
        readonly byte[] end; readonly int version;
        static readonly uint[] CrcTable = MakeCrcTable();

        static ushort U16(byte[] b, int p) { return BitConverter.ToUInt16(b, p); }
        static uint U32(byte[] b, int p) { return BitConverter.ToUInt32(b, p); }
        static void Put(byte[] b, int p, uint n) {
            Array.Copy(BitConverter.GetBytes(n), 0, b, p, 4);
        }
        static byte[] Slice(byte[] b, int p, int n) {
            byte[] r = new byte[n]; Array.Copy(b, p, r, 0, n); return r;
        }

        static uint[] MakeCrcTable() {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++) {
                uint c = i;
                for (int k = 0; k < 8; k++)
                    c = (c & 1) != 0 ? 0xedb88320 ^ (c >> 1) : c >> 1;
                table[i] = c;
            }
            return table;
        }
        static uint Crc(byte[] bytes) {
            uint c = 0xffffffff;
            foreach (byte b in bytes) c = CrcTable[(c ^ b) & 255] ^ (c >> 8);
            return ~c;
        }
        static byte[] Payload(Record r, int version) {
            byte[] p = Slice(r.Local, r.Header, r.Size);
            byte[] key = QuestPakKeys.Keys[version - 1];
            // The key offset depends on the compressed size. For a 100-byte body, version 1 starts
            // at (100 & 31) * 32 = 128 and version 2 starts at 100 & 1023 = 100. Up to 32 bytes
            // are read from there.
            int offset = version == 1 ? (r.Size & 31) * 32 : r.Size & 1023;
            // The mask covers only the first 32 compressed bytes, or the whole body if it is
            // shorter. It must be removed before inflating.
            for (int i = 0; i < Math.Min(32, p.Length); i++) p[i] ^= key[offset + i];
            if (r.Method == 0) return p;
            if (r.Method != 8)
                throw new InvalidDataException("Unsupported quest archive compression.");
            using (DeflateStream flate = new DeflateStream(new MemoryStream(p),
                    CompressionMode.Decompress))
            using (MemoryStream output = new MemoryStream()) {
                flate.CopyTo(output); return output.ToArray();
            }
        }

        public QuestPak(byte[] raw) {
            int p = 0;
            while (U32(raw, p) == 0xfbfcb4af) {
                // Flag bit 3 means the sizes follow the body, so the size at offset 18 could not
                // be used to find the next record.
                if ((U16(raw, p + 6) & 8) != 0)
                    throw new InvalidDataException("Quest archive descriptors are unsupported.");
                int size = checked((int)U32(raw, p + 18));
                // The 30-byte fixed header is followed by the name (length at offset 26) and the
                // extra field (length at offset 28).
                int header = 30 + U16(raw, p + 26) + U16(raw, p + 28);
                string name = Encoding.UTF8.GetString(raw, p + 30, U16(raw, p + 26));
                if (byName.ContainsKey(name))
                    throw new InvalidDataException("Duplicate quest archive member.");
                var record = new Record {
                    Name = name, Local = Slice(raw, p, header + size), Header = header,
                    Method = U16(raw, p + 8), Crc = U32(raw, p + 14), Size = size,
                    Length = checked((int)U32(raw, p + 22)) };
                records.Add(record); byName.Add(name, record);
                p += header + size;
            }

            int entries = 0;
            while (U32(raw, p) == 0xfdfeb4af) {
                int header = 46 + U16(raw, p + 28) + U16(raw, p + 30)
                    + U16(raw, p + 32);
                string name = Encoding.UTF8.GetString(raw, p + 46, U16(raw, p + 28));
                Record r;
                // Each central entry must name a local member and pair with it only once.
                if (!byName.TryGetValue(name, out r) || r.Central != null)
                    throw new InvalidDataException("Invalid quest archive central entry.");
                r.Central = Slice(raw, p, header);
                p += header; entries++;
            }
            // Every local member needs a central entry. The end record, plus its comment whose
            // length is at offset 20, must end exactly at the end of the input.
            if (U32(raw, p) != 0xf9fab4af || entries != records.Count
                    || p + 22 + U16(raw, p + 20) != raw.Length)
                throw new InvalidDataException("Invalid native quest archive index.");
            end = Slice(raw, p, raw.Length - p);

            // Try each key table and keep the first one that restores a sample
            // member with the expected length and CRC.
            Record sample = records.First(r => r.Size > 0);
            // This needs at least one member with a non-empty body. With no members at all, First
            // throws before any key is tried.
            for (int candidate = 1; candidate <= 2; candidate++) {
                try {
                    byte[] bytes = Payload(sample, candidate);
                    if (bytes.Length == sample.Length && Crc(bytes) == sample.Crc) {
                        version = candidate; break;
                    }
                } catch (InvalidDataException) {}
            }
            // version stays 0 only when neither key table reproduced the sample's length and CRC.
            if (version == 0) throw new InvalidDataException("Unknown quest archive encoding.");
        }

        public bool Contains(string name) { return byName.ContainsKey(name); }
        public IEnumerable<string> Names {
            get { foreach (Record r in records) yield return r.Name; } }
        public byte[] Read(string name) {
            Record r = byName[name]; byte[] bytes = Payload(r, version);
            if (bytes.Length != r.Length || Crc(bytes) != r.Crc)
                throw new InvalidDataException("Quest archive CRC mismatch: " + name);
            return bytes;
        }
        // Locates a member's compressed body within the archive together with
        // the key bytes that mask it.
        public QuestPakLocation Locate(string name) {
            // Local records are contiguous from offset 0, so a body's archive offset is the sum of
            // the earlier records plus this record's header.
            Record r = byName[name]; uint before = 0;
            foreach (Record x in records) {
                if (object.ReferenceEquals(x, r)) break;
                before = checked(before + (uint)x.Local.Length);
            }
            byte[] key = QuestPakKeys.Keys[version - 1];
            int offset = version == 1 ? (r.Size & 31) * 32 : r.Size & 1023;
            return new QuestPakLocation { Offset = checked(before + (uint)r.Header),
                Compressed = (uint)r.Size, Size = (uint)r.Length, Crc = r.Crc,
                Method = r.Method,
                Key = key.Skip(offset).Take(Math.Min(32, r.Size)).ToArray() };
        }

        // Turns a standard ZIP into the quest archive format: masks the start
        // of each member body and rewrites the record signatures.
        static byte[] NativeZip(byte[] bytes, int version) {
            byte[] key = QuestPakKeys.Keys[version - 1];
            int p = 0;
            while (U32(bytes, p) == 0x04034b50) {
                if ((U16(bytes, p + 6) & 8) != 0)
                    throw new InvalidDataException("Generated quest archive uses data descriptors.");
                int size = checked((int)U32(bytes, p + 18));
                int body = p + 30 + U16(bytes, p + 26) + U16(bytes, p + 28);
                // This uses the same offset rule as Payload, so that Payload can unmask what is
                // written here.
                int o = version == 1 ? (size & 31) * 32 : size & 1023;
                for (int i = 0; i < Math.Min(32, size); i++) bytes[body + i] ^= key[o + i];
                // The array passed in is changed in place.
                Put(bytes, p, 0xfbfcb4af); p = body + size;
            }
            while (U32(bytes, p) == 0x02014b50) {
                Put(bytes, p, 0xfdfeb4af);
                p += 46 + U16(bytes, p + 28) + U16(bytes, p + 30) + U16(bytes, p + 32);
            }
            if (U32(bytes, p) != 0x06054b50)
                throw new InvalidDataException("Invalid generated quest archive.");
            Put(bytes, p, 0xf9fab4af);
            return bytes;
        }

        public byte[] Build(Dictionary<string, byte[]> replacements) {
            byte[] ZipBytes;
            using (MemoryStream output = new MemoryStream()) {
                // leaveOpen keeps output usable. Disposing the ZipArchive writes the central
                // directory, so ToArray has to come after it.
                using (ZipArchive zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                    foreach (var item in replacements) {
                        ZipArchiveEntry entry = zip.CreateEntry(item.Key,
                            CompressionLevel.Optimal);
                        using (Stream target = entry.Open())
                            target.Write(item.Value, 0, item.Value.Length);
                    }
                ZipBytes = output.ToArray();
            }
            // Parsing the converted bytes checks them and gives native records to copy from.
            QuestPak native = new QuestPak(NativeZip(ZipBytes, version));
            // Original members keep their order, and members that are not already present are
            // appended. An empty replacements map produces an archive without members, which the
            // constructor rejects.
            List<Record> all = new List<Record>(records);
            foreach (Record r in native.records)
                if (!Contains(r.Name)) all.Add(r);
            using (MemoryStream body = new MemoryStream()) {
                Dictionary<string, uint> offsets = new Dictionary<string, uint>();
                foreach (Record r in all) {
                    offsets.Add(r.Name, (uint)body.Position);
                    Record source;
                    // A replaced member takes its local and central bytes from the generated
                    // archive. All other members keep their original bytes.
                    if (!native.byName.TryGetValue(r.Name, out source)) source = r;
                    body.Write(source.Local, 0, source.Local.Length);
                }
                uint central = (uint)body.Position;
                foreach (Record r in all) {
                    Record source;
                    if (!native.byName.TryGetValue(r.Name, out source)) source = r;
                    byte[] header = (byte[])source.Central.Clone();
                    // Offset 42 of a central entry is its local record's offset, which shifts when
                    // any earlier record changes size.
                    Put(header, 42, offsets[r.Name]);
                    body.Write(header, 0, header.Length);
                }
                uint length = (uint)body.Position - central;
                byte[] record = (byte[])end.Clone();
                // Offsets 8 and 10 hold the entry counts. The checked cast throws above 65535
                // members. The original end record's comment is kept.
                Array.Copy(BitConverter.GetBytes(checked((ushort)all.Count)), 0,
                    record, 8, 2);
                Array.Copy(BitConverter.GetBytes(checked((ushort)all.Count)), 0,
                    record, 10, 2);
                // Offset 12 holds the central directory's size and offset 16 its start.
                Put(record, 12, length); Put(record, 16, central);
                body.Write(record, 0, record.Length);
                byte[] saved = body.ToArray();
                // The result is parsed again before it is returned. Replacements must decode to
                // the given bytes, and every other original member must be byte-identical.
                QuestPak check = new QuestPak(saved);
                foreach (var item in replacements)
                    if (!check.Read(item.Key).SequenceEqual(item.Value))
                        throw new InvalidDataException("Generated quest archive payload differs.");
                foreach (Record r in records)
                    if (!replacements.ContainsKey(r.Name) &&
                            !r.Local.SequenceEqual(check.byName[r.Name].Local))
                        throw new InvalidDataException("Unrelated compressed quest archive member changed.");
                return saved;
            }
        }
    }

    // Interface mod manifest: themes, archive entries and loose files.
    public sealed class InterfaceEntry { public string off, on, layout; }
    public sealed class InterfaceArchive {
        public Dictionary<string, InterfaceEntry> entries = new Dictionary<string, InterfaceEntry>(); }
    public sealed class InterfaceTheme { public string id, name; }
    public sealed class InterfaceThemes {
        public string @default; public List<InterfaceTheme> list = new List<InterfaceTheme>();
        public Dictionary<string, Dictionary<string, Dictionary<string, string>>> layout =
            new Dictionary<string, Dictionary<string, Dictionary<string, string>>>(); }
    public sealed class InterfaceManifest {
        public string name, version; public InterfaceThemes themes;
        public Dictionary<string, InterfaceArchive> archives = new Dictionary<string, InterfaceArchive>();
        public Dictionary<string, InterfaceEntry> files = new Dictionary<string, InterfaceEntry>(); }

    public sealed class InterfaceStamp { public long Length, Ticks; }
    public sealed class InterfaceState {
        public string Desired = "on", Applied, Theme, AppliedTheme;
        public InterfaceStamp Graphics;
        public Dictionary<string, InterfaceStamp> Stamps = new Dictionary<string, InterfaceStamp>(); }
}
