/*
 * Reads an NTFS volume from a byte source and builds its folder tree, including deleted files
 * whose records are still readable. Mount finds the file table (MFT) through the boot sector,
 * using the backup boot sector or the mirror copy when needed. It keeps the table's cluster runs
 * so that any record can be read by number. LoadTree then scans every record, merges extension
 * records into their base files, links each file to its parent folder and attaches a stream
 * description to each data stream. CopyTo later uses those descriptions to write resident, plain
 * or compressed file contents.
 */
using System.Buffers.Binary;
using System.Text;
using BriroNor.Media.Sources;

namespace BriroNor.Disk;

internal sealed class NtfsFileSystem : FileSystem
{
    /// <summary>
    /// Attribute type codes as they appear at the start of each attribute header; AttrEnd is the
    /// 0xFFFFFFFF marker read as a signed int.
    /// </summary>
    private const int AttrStandardInfo = 0x10;
    private const int AttrList = 0x20;
    private const int AttrFileName = 0x30;
    private const int AttrVolumeName = 0x60;
    private const int AttrData = 0x80;
    private const int AttrEnd = -1;
    private const long RootRecord = 5;

    /// <summary>
    /// Bytes per cluster; run positions and lengths are counted in clusters and are multiplied by
    /// this value.
    /// </summary>
    private readonly long _cluster;
    private readonly int _recordSize;
    /// <summary>
    /// Byte size and cluster runs of the MFT's own unnamed data stream; every record read by number
    /// goes through these runs.
    /// </summary>
    private long _mftSize;
    private List<Run> _mftRuns = new();
    /// <summary>
    /// One bit per cluster, taken from record 6; stays null when that record has no readable data.
    /// </summary>
    private byte[] _bitmap;

    private NtfsFileSystem(ByteSource volume, BootInfo boot, int recordSize) : base(volume, boot)
    {
        _cluster = boot.ClusterSize;
        _recordSize = recordSize;
    }

    /// <summary>
    /// Tries the table start from the boot sector first, then the mirror; a candidate counts only
    /// if its record 0 passes Fixup and has an unnamed non-resident data attribute. The mirror's
    /// copy of record 0 still describes the runs of the main table, so reading continues from the
    /// main table either way.
    /// </summary>
    public static NtfsFileSystem Mount(ByteSource volume, BootInfo boot)
    {
        // The boot record says where the start of the MFT is, but the first sector may be gone.
        var sector = new byte[512];
        volume.Read(0, sector);
        // Sector 0 is checked with BootSector.Parse; when it is not recognised as NTFS, the backup
        // boot sector at BackupSector times BytesPerSector is read instead.
        if (BootSector.Parse(sector)?.Kind != FsKind.Ntfs)
        {
            volume.Read(boot.BackupSector * boot.BytesPerSector, sector);
        }
        // Offsets 0x30 and 0x38 hold the cluster numbers of the MFT and of its mirror; 0x40 holds
        // the coded record size, which BootSector.RecordSize converts using the cluster size.
        var lcn = BinaryPrimitives.ReadInt64LittleEndian(sector.AsSpan(0x30));
        var mirror = BinaryPrimitives.ReadInt64LittleEndian(sector.AsSpan(0x38));
        var recordSize = (int)BootSector.RecordSize(sector[0x40], boot.ClusterSize);
        var fs = new NtfsFileSystem(volume, boot, recordSize);
        foreach (var start in new[] { lcn, mirror })
        {
            var record = new byte[recordSize];
            if (volume.Read(start * boot.ClusterSize, record) < recordSize || !fs.Fixup(record))
            {
                continue;
            }
            var parsed = Parse(record);
            // Record 0 describes the MFT itself; its unnamed, non-resident data attribute gives
            // the table's runs and byte size.
            var data = parsed?.Attributes.FirstOrDefault(a => a.Type == AttrData && a.Name.Length == 0 && a.NonResident);
            if (data is null)
            {
                continue;
            }
            fs._mftRuns = data.Runs;
            fs._mftSize = data.Size;
            // If the file table itself is fragmented, its runs continue in other records.
            if (parsed.Attributes.Any(a => a.Type == AttrList))
            {
                fs.ExtendMftRuns(parsed, record);
            }
            // Reaching this point with the mirror means the main copy failed the checks above.
            if (start == mirror)
            {
                fs.Warnings.Add("The start of the file table is damaged; its backup copy was used.");
            }
            return fs;
        }
        throw new InvalidDataException("The NTFS file table (MFT) could not be found.");
    }

    // --- File records

    // The last two bytes of every sector inside a record are checked against a signature so that
    // a write interrupted halfway through is noticed. The real bytes are kept in the table at the
    // end of the record; restoring them makes the rest of the record readable.
    private bool Fixup(byte[] r)
    {
        // Example: a 1024-byte record with count 3 has two 512-byte sectors, so the bytes at 510
        // and 1022 are compared with the signature at the table start and then replaced by table
        // entries 1 and 2.
        if (!r.AsSpan(0, 4).SequenceEqual("FILE"u8))
        {
            return false;
        }
        var table = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(4));
        var count = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(6));
        // The count includes the signature itself, so there must be at least one sector entry, and
        // the whole table must lie inside the record.
        if (count < 2 || table + count * 2 > r.Length)
        {
            return false;
        }
        // Only sector sizes of 256 bytes or more that divide the record evenly are accepted.
        var sector = r.Length / (count - 1);
        if (sector < 256 || sector * (count - 1) != r.Length)
        {
            return false;
        }
        var signature = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(table));
        var ok = true;
        for (var i = 1; i < count; i++)
        {
            var end = i * sector - 2;
            if (BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(end)) != signature)
            {
                ok = false;
            }
            // The stored bytes are put back even when the signature does not match, so a torn
            // record is still restored as far as possible; only the return value reports the
            // mismatch.
            r[end] = r[table + 2 * i];
            r[end + 1] = r[table + 2 * i + 1];
        }
        return ok;
    }

    /// <summary>
    /// Header fields of one file record and the attributes parsed from it; BaseRecord is nonzero
    /// for extension records.
    /// </summary>
    private sealed class Record
    {
        public bool InUse, IsDirectory;
        public ushort Sequence;
        public long BaseRecord;
        public List<Attribute> Attributes = new();
    }

    /// <summary>
    /// One parsed attribute. Resident attributes carry Value; non-resident ones carry Runs,
    /// StartVcn and the sizes. Record is filled in by LoadTree with the number of the record the
    /// attribute came from.
    /// </summary>
    private sealed class Attribute
    {
        public int Type;
        public long Record;
        public string Name = "";
        public bool NonResident;
        public int Flags;
        public byte[] Value;
        public long StartVcn;
        public long Size, ValidSize;
        public int CompressionUnitShift;
        public List<Run> Runs = new();
    }

    /// <summary>
    /// Header offsets used: 0x10 sequence number, 0x14 offset of the first attribute, 0x16 flags
    /// (bit 0 in use, bit 1 directory), 0x20 base record reference, of which only the low 48 bits
    /// are the record number.
    /// </summary>
    private static Record Parse(byte[] r)
    {
        var flags = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(0x16));
        var record = new Record
        {
            InUse = (flags & 1) != 0,
            IsDirectory = (flags & 2) != 0,
            Sequence = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(0x10)),
            BaseRecord = BinaryPrimitives.ReadInt64LittleEndian(r.AsSpan(0x20)) & 0xFFFFFFFFFFFF,
        };
        int at = BinaryPrimitives.ReadUInt16LittleEndian(r.AsSpan(0x14));
        while (at + 16 <= r.Length)
        {
            var type = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(at));
            // Attributes are walked by their own lengths until the end marker or a zero type is
            // met.
            if (type == AttrEnd || type == 0)
            {
                break;
            }
            var length = BinaryPrimitives.ReadInt32LittleEndian(r.AsSpan(at + 4));
            // When the length is broken, the attributes parsed so far are kept; a record with none
            // is dropped as null.
            if (length < 16 || at + length > r.Length)
            {
                // Without a correct length the rest of the record cannot be trusted.
                return record.Attributes.Count > 0 ? record : null;
            }
            var attribute = ParseAttribute(r.AsSpan(at, length), type);
            if (attribute is not null)
            {
                record.Attributes.Add(attribute);
            }
            at += length;
        }
        return record;
    }

    /// <summary>
    /// Common header: byte 8 is the non-resident flag, byte 9 the name length in UTF-16 characters,
    /// bytes 10 and 12 the name offset and the flags. A null result skips only this attribute, not
    /// the record.
    /// </summary>
    private static Attribute ParseAttribute(ReadOnlySpan<byte> a, int type)
    {
        var attribute = new Attribute
        {
            Type = type,
            NonResident = a[8] != 0,
            Flags = BinaryPrimitives.ReadUInt16LittleEndian(a[12..]),
        };
        var nameLength = a[9];
        var nameOffset = BinaryPrimitives.ReadUInt16LittleEndian(a[10..]);
        if (nameLength > 0)
        {
            if (nameOffset + nameLength * 2 > a.Length)
            {
                return null;
            }
            attribute.Name = Encoding.Unicode.GetString(a.Slice(nameOffset, nameLength * 2));
        }
        // Resident layout: value length at 0x10 and value offset at 0x14; both sizes equal the
        // value length.
        if (!attribute.NonResident)
        {
            if (a.Length < 0x18)
            {
                return null;
            }
            var size = BinaryPrimitives.ReadInt32LittleEndian(a[0x10..]);
            var offset = BinaryPrimitives.ReadUInt16LittleEndian(a[0x14..]);
            if (size < 0 || offset + size > a.Length)
            {
                return null;
            }
            attribute.Value = a.Slice(offset, size).ToArray();
            attribute.Size = attribute.ValidSize = size;
            return attribute;
        }
        // Non-resident layout: start VCN at 0x10, run list offset at 0x20, compression unit shift
        // at 0x22, byte size at 0x30 and valid (initialised) size at 0x38.
        if (a.Length < 0x40)
        {
            return null;
        }
        attribute.StartVcn = BinaryPrimitives.ReadInt64LittleEndian(a[0x10..]);
        var runs = BinaryPrimitives.ReadUInt16LittleEndian(a[0x20..]);
        attribute.CompressionUnitShift = BinaryPrimitives.ReadUInt16LittleEndian(a[0x22..]);
        attribute.Size = BinaryPrimitives.ReadInt64LittleEndian(a[0x30..]);
        attribute.ValidSize = BinaryPrimitives.ReadInt64LittleEndian(a[0x38..]);
        if (runs >= a.Length)
        {
            return null;
        }
        attribute.Runs = DecodeRuns(a[runs..], attribute.StartVcn);
        return attribute;
    }

    /// <summary>
    /// Each run starts with a header byte whose low nibble is the byte count of the length and
    /// whose high nibble is the byte count of the position. Positions are signed offsets from the
    /// previous run's position. Example: bytes 21 18 34 56 give a length of 0x18 = 24 clusters and
    /// an offset of 0x5634 = 22068, so the run starts at cluster 22068 when it is the first one.
    /// </summary>
    private static List<Run> DecodeRuns(ReadOnlySpan<byte> p, long vcn)
    {
        var result = new List<Run>();
        long lcn = 0;
        var at = 0;
        while (at < p.Length && p[at] != 0)
        {
            var lf = p[at] & 0xF;
            var of = p[at] >> 4;
            at++;
            if (lf == 0 || lf > 8 || of > 8 || at + lf + of > p.Length)
            {
                break;
            }
            long length = 0;
            for (var i = lf - 1; i >= 0; i--)
            {
                length = (length << 8) | p[at + i];
            }
            at += lf;
            if (length <= 0)
            {
                break;
            }
            // A run without a position field is sparse; it is stored with Lcn -1 and reads as
            // zeros.
            if (of == 0)
            {
                result.Add(new Run(vcn, -1, length));
            }
            else
            {
                // The top byte is read as sbyte so that the sign carries into the wider value; a
                // negative delta moves the run back on the disk.
                long delta = (sbyte)p[at + of - 1];
                for (var i = of - 2; i >= 0; i--)
                {
                    delta = (delta << 8) | p[at + i];
                }
                lcn += delta;
                result.Add(new Run(vcn, lcn, length));
            }
            at += of;
            vcn += length;
        }
        return result;
    }

    /// <summary>
    /// Returns null when the runs do not cover the whole record or Fixup fails. With allowTorn, a
    /// record that fails Fixup but starts with FILE is still returned.
    /// </summary>
    private byte[] ReadRecord(long number, bool allowTorn = false)
    {
        var r = new byte[_recordSize];
        return ReadRuns(_mftRuns, number * _recordSize, r) < _recordSize ? null
            : Fixup(r) || allowTorn && r.AsSpan(0, 4).SequenceEqual("FILE"u8) ? r : null;
    }

    // Fills the buffer from the given runs of clusters. A run whose position is negative holds no
    // data; it is left as zeros.
    private int ReadRuns(List<Run> runs, long offset, Span<byte> buffer)
    {
        // The runs must be in ascending VCN order. Reading stops at the first gap between runs, so
        // the returned count can be smaller than the buffer, and callers check it.
        var filled = 0;
        foreach (var run in runs)
        {
            var start = run.Vcn * _cluster;
            var end = start + run.Length * _cluster;
            var at = offset + filled;
            // Runs that end before the current position are skipped; a run starting after it marks
            // a gap.
            if (at >= end || at < start)
            {
                if (at < start)
                {
                    break;
                }
                continue;
            }
            var n = (int)Math.Min(buffer.Length - filled, end - at);
            if (run.Lcn < 0)
            {
                buffer.Slice(filled, n).Clear();
            }
            else
            {
                Volume.Read(run.Lcn * _cluster + (at - start), buffer.Slice(filled, n));
            }
            filled += n;
            if (filled == buffer.Length)
            {
                break;
            }
        }
        return filled;
    }

    /// <summary>
    /// Adds to _mftRuns the data pieces listed in the attribute list of record 0. Each piece is
    /// read through the runs known so far, so a piece can be found only when those runs already
    /// cover its record.
    /// </summary>
    private void ExtendMftRuns(Record mft, byte[] a)
    {
        var list = mft.Attributes.First(p => p.Type == AttrList);
        foreach (var (type, startVcn, number) in AttributeListEntries(list.NonResident ? ReadStream(list) : list.Value))
        {
            // The piece that starts at VCN 0 is the one already taken from record 0 itself.
            if (type != AttrData || startVcn == 0 || number == 0)
            {
                continue;
            }
            var record = ReadRecord(number);
            var parsed = record is null ? null : Parse(record);
            var piece = parsed?.Attributes.FirstOrDefault(r => r.Type == AttrData && r.Name.Length == 0 && r.StartVcn == startVcn);
            if (piece is not null)
            {
                _mftRuns.AddRange(piece.Runs);
            }
        }
        // ReadRuns relies on ascending VCN order, and pieces can be listed in any order.
        _mftRuns.Sort((a, b) => a.Vcn.CompareTo(b.Vcn));
    }

    /// <summary>
    /// Entry layout: type at 0, entry length at 4, starting VCN at 8 and the record reference at
    /// 0x10, of which the low 48 bits are the record number. Listing stops at an entry shorter than
    /// 26 bytes.
    /// </summary>
    private static IEnumerable<(int Type, long StartVcn, long Number)> AttributeListEntries(byte[] list)
    {
        var at = 0;
        while (at + 26 <= list.Length)
        {
            var type = BinaryPrimitives.ReadInt32LittleEndian(list.AsSpan(at));
            var length = BinaryPrimitives.ReadUInt16LittleEndian(list.AsSpan(at + 4));
            if (length < 26)
            {
                yield break;
            }
            yield return (type,
                BinaryPrimitives.ReadInt64LittleEndian(list.AsSpan(at + 8)),
                BinaryPrimitives.ReadInt64LittleEndian(list.AsSpan(at + 0x10)) & 0xFFFFFFFFFFFF);
            at += length;
        }
    }

    private byte[] ReadStream(Attribute a)
    {
        // The stream is read whole; at most 64 MiB of it is kept.
        byte[] b = new byte[Math.Min(a.Size, 64 << 20)];
        ReadRuns(a.Runs, 0, b);
        return b;
    }

    // --- The tree

    protected override void LoadTree(IProgress<double> progress, CancellationToken ct)
    {
        // Scans every record that the MFT size allows. The scan reports up to 0.8 of the progress
        // and the tree building the rest. Extension records are merged only after the scan,
        // because one can appear before its base record.
        var count = _mftSize / _recordSize;
        var files = new Dictionary<long, FileInfo>();
        // One logical file can be described by several records; the extra ones point back with the
        // record number of the one that has the name.
        var extensions = new Dictionary<long, List<Attribute>>();
        var damaged = 0;
        // Records are read 256 at a time to keep the number of reads low; each one is copied out
        // before Fixup changes it.
        var batch = new byte[256 * _recordSize];
        for (long n = 0; n < count; n += 256)
        {
            ct.ThrowIfCancellationRequested();
            var take = (int)Math.Min(256, count - n);
            // Where the runs end before the stated size, the rest of the batch stays empty rather
            // than holding the records of the previous batch.
            batch.AsSpan(0, take * _recordSize).Clear();
            ReadRuns(_mftRuns, n * _recordSize, batch.AsSpan(0, take * _recordSize));
            for (var i = 0; i < take; i++)
            {
                var r = batch.AsSpan(i * _recordSize, _recordSize).ToArray();
                // Records that were never used have no signature.
                if (!r.AsSpan(0, 4).SequenceEqual("FILE"u8))
                {
                    continue;
                }
                if (!Fixup(r))
                {
                    damaged++;
                    continue;
                }
                var p = Parse(r);
                if (p is null)
                {
                    continue;
                }
                var number = n + i;
                foreach (var a in p.Attributes)
                {
                    a.Record = number;
                }
                // Extension attributes are grouped by their base record number and are joined to
                // it after the scan.
                if (p.BaseRecord != 0)
                {
                    if (!extensions.TryGetValue(p.BaseRecord, out var list))
                    {
                        extensions[p.BaseRecord] = list = new List<Attribute>();
                    }
                    list.AddRange(p.Attributes);
                    continue;
                }
                var info = new FileInfo { Number = number, Sequence = p.Sequence, InUse = p.InUse, IsDirectory = p.IsDirectory };
                Take(info, p.Attributes);
                files[number] = info;
            }
            progress?.Report(0.8 * Math.Min(n + 256, count) / count);
        }
        if (damaged > 0)
        {
            Warnings.Add($"{damaged:N0} damaged file records were skipped.");
        }
        // Extensions whose base record was not found or was damaged are dropped.
        foreach (var (n, list) in extensions)
        {
            if (files.TryGetValue(n, out var info))
            {
                Take(info, list);
            }
        }
        ReadVolumeName();
        // The cluster bitmap must be read before Stream is called below, because Stream uses it to
        // mark deleted files whose clusters are in use again.
        _bitmap = files.TryGetValue(6, out var bitmap) ? ReadData(bitmap.Data.Where(a => a.Name.Length == 0).ToList()) : null;
        foreach (var info in files.Values)
        {
            if (info.Name is null || info.Number == RootRecord)
            {
                continue;
            }
            var node = new FsNode(info.Name, info.IsDirectory) { Created = info.Created, Modified = info.Modified, Deleted = !info.InUse };
            info.Node = node;
            if (!info.IsDirectory)
            {
                node.Content = Stream(info, info.Data.Where(a => a.Name.Length == 0).ToList(), node);
            }
        }
        // Record 5 is the root folder; its children are attached to the existing Root node rather
        // than to a new one.
        if (files.TryGetValue(RootRecord, out var root))
        {
            root.Node = Root;
        }
        // The reserved system files among the first 16 records are not shown.
        foreach (var info in files.Values.OrderBy(f => f.Number))
        {
            if (info.Node is null || info.Node == Root || info.Number < 16 && info.Name.StartsWith('$'))
            {
                continue;
            }
            FsNode folder;
            // A parent is accepted when its sequence number matches the one the child remembers.
            // When both are deleted, a parent whose sequence is exactly one higher is also
            // accepted, since freeing an NTFS record raises its sequence number. Otherwise the
            // file goes to the lost folder.
            if (files.TryGetValue(info.Parent, out var p) && p.Node is not null && p.IsDirectory && (p.Sequence == info.ParentSequence || !p.InUse && !info.InUse && p.Sequence == (ushort)(info.ParentSequence + 1)))
            {
                folder = p.Node;
            }
            else
            {
                folder = LostFolder();
            }
            // Record 11 and the files whose parent is record 11 are left out of the tree.
            if (info.Number == 11 || p?.Number == 11 && p.Node is not null)
            {
                continue;
            }
            folder.Add(info.Node);
            // Each named data stream of a file is shown as a file of its own, except the
            // download zone marker.
            foreach (var s in info.Data.Where(a => a.Name.Length > 0 && a.Name != "Zone.Identifier").GroupBy(a => a.Name))
            {
                var node = new FsNode(info.Name + ":" + s.Key, false) { Created = info.Created, Modified = info.Modified, Deleted = !info.InUse };
                node.Content = Stream(info, s.ToList(), node);
                folder.Add(node);
            }
        }
        progress?.Report(1);
    }

    /// <summary>
    /// Copies times, name, parent and data streams from a list of attributes into the file's
    /// summary. It is called once for the base record and again for its extensions, so later
    /// attributes add to the earlier ones.
    /// </summary>
    private static void Take(FileInfo info, List<Attribute> attributes)
    {
        foreach (var a in attributes)
        {
            switch (a.Type)
            {
                // The first two 8-byte values of standard information are taken as the creation
                // and modification times.
                case AttrStandardInfo when a.Value is { Length: >= 0x10 }:
                    info.Created = FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(a.Value));
                    info.Modified = FromFileTime(BinaryPrimitives.ReadInt64LittleEndian(a.Value.AsSpan(8)));
                    break;
                // File name layout: parent reference at 0, name length in characters at 0x40,
                // namespace at 0x41, name text from 0x42. The parent's sequence number is the top
                // 16 bits of the reference.
                case AttrFileName when a.Value is { Length: >= 0x42 }:
                {
                    var length = a.Value[0x40];
                    var space = a.Value[0x41];
                    if (0x42 + length * 2 > a.Value.Length)
                    {
                        break;
                    }
                    // Short and long names are two separate attributes of the same file; the one
                    // with the full name is kept.
                    if (space == 2 && info.Name is not null)
                    {
                        break;
                    }
                    info.Name = Encoding.Unicode.GetString(a.Value.AsSpan(0x42, length * 2));
                    var parent = BinaryPrimitives.ReadInt64LittleEndian(a.Value);
                    info.Parent = parent & 0xFFFFFFFFFFFF;
                    info.ParentSequence = (ushort)(parent >> 48);
                    break;
                }
                // Resident values are dropped here; Write reads them again from the record when
                // the file is copied.
                case AttrData:
                    a.Value = null;
                    info.Data.Add(a);
                    break;
            }
        }
    }

    // NTFS times count 100 ns steps since 1601 (UTC); zero or out of range means no time.
    private static DateTime? FromFileTime(long time) =>
        time > 0 && time <= DateTime.MaxValue.ToFileTimeUtc() ? DateTime.FromFileTime(time) : null;

    /// <summary>
    /// Record 3 holds the volume name attribute; when it cannot be read, Label is left unchanged.
    /// </summary>
    private void ReadVolumeName()
    {
        var r = ReadRecord(3);
        var p = r is null ? null : Parse(r);
        var name = p?.Attributes.FirstOrDefault(a => a.Type == AttrVolumeName)?.Value;
        if (name is not null)
        {
            Label = Encoding.Unicode.GetString(name);
        }
    }

    /// <summary>
    /// Per-file summary gathered during LoadTree; Node stays null for records without a name.
    /// </summary>
    private sealed class FileInfo
    {
        public long Number;
        public ushort Sequence;
        public bool InUse, IsDirectory;
        public string Name;
        public long Parent;
        public ushort ParentSequence;
        public DateTime? Created, Modified;
        public List<Attribute> Data = new();
        public FsNode Node;
    }

    /// <summary>
    /// Builds the stream description from the data pieces of one stream. The piece with the lowest
    /// start VCN gives size, valid size and flags: 0x4000 marks encryption and bit 0 compression.
    /// The non-resident runs of all pieces are joined in VCN order.
    /// </summary>
    private NtfsStream Stream(FileInfo f, List<Attribute> pieces, FsNode node)
    {
        if (pieces.Count == 0)
        {
            return null;
        }
        var first = pieces.OrderBy(a => a.StartVcn).First();
        var s = new NtfsStream
        {
            Size = first.Size,
            ValidSize = first.ValidSize,
            Encrypted = (first.Flags & 0x4000) != 0,
        };
        if (!first.NonResident)
        {
            s.ResidentRecord = first.Record;
            s.Name = first.Name;
        }
        else
        {
            foreach (var piece in pieces.Where(a => a.NonResident).OrderBy(a => a.StartVcn))
            {
                s.Runs.AddRange(piece.Runs);
            }
            if ((first.Flags & 1) != 0 && first.CompressionUnitShift > 0)
            {
                // A compression unit is kept in memory whole while it is decompressed; at most
                // 64 MiB of it is accepted.
                if (first.CompressionUnitShift < 31 && (_cluster << first.CompressionUnitShift) <= 64 << 20)
                {
                    s.CompressionUnit = 1 << first.CompressionUnitShift;
                }
                else
                {
                    node.Problem = "The file's compression unit size is invalid; it is saved as it is stored.";
                }
            }
            // Example: with 4096-byte clusters and a size of 10000 bytes, 3 clusters are claimed;
            // runs covering only clusters 0 and 1 map 2, so the file is marked as partly missing.
            // Parts of runs beyond the claimed count are not added.
            var claimed = (s.Size + _cluster - 1) / _cluster;
            var mapped = s.Runs.Sum(r => Math.Min(r.Vcn + r.Length, claimed) - Math.Min(r.Vcn, claimed));
            if (mapped < claimed && s.Size > 0)
            {
                node.Problem = "Part of this file's location is missing; the missing part is filled with zeros.";
            }
            // The cluster bitmap of the volume says whether this file's space is still allocated.
            // A deleted file whose clusters were reused may hold content that is something else.
            if (!f.InUse && _bitmap is not null && s.Runs.Any(r => r.Lcn >= 0 && InUse(r)))
            {
                node.MaybeOverwritten = true;
            }
        }
        if (s.Encrypted)
        {
            node.Problem = "The file is encrypted (EFS); it is saved as it is stored and cannot be opened without the owner's key.";
        }
        node.Size = s.Size;
        return s;
    }

    /// <summary>
    /// Bit c % 8 of byte c / 8 stands for cluster c; a cluster beyond the end of the bitmap counts
    /// as in use.
    /// </summary>
    private bool InUse(Run r)
    {
        for (long c = r.Lcn; c < r.Lcn + r.Length; c++)
        {
            if (c / 8 >= _bitmap.Length)
            {
                return true;
            }
            if ((_bitmap[c / 8] & (1 << (int)(c % 8))) != 0)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Reads a whole unnamed data stream into memory through the normal write path. The file is
    /// marked in use so that no overwrite check is made, and the holder node only receives the
    /// problem flags.
    /// </summary>
    private byte[] ReadData(List<Attribute> pieces)
    {
        if (pieces.Count == 0)
        {
            return null;
        }
        var holder = new FsNode("", false);
        var s = Stream(new FileInfo { InUse = true }, pieces, holder);
        if (s is null)
        {
            return null;
        }
        var output = new MemoryStream();
        Write(s, output, CancellationToken.None);
        return output.ToArray();
    }

    /// <summary>
    /// Nodes without an NTFS stream, such as folders, produce no output.
    /// </summary>
    public override void CopyTo(FsNode file, Stream output, CancellationToken ct = default)
    {
        if (file.Content is not NtfsStream s)
        {
            return;
        }
        Write(s, output, ct);
    }

    /// <summary>
    /// Resident data is found again by its stream name in the record recorded by Stream; the record
    /// is accepted even when torn, and the output is cut to the stated size.
    /// </summary>
    private void Write(NtfsStream s, Stream output, CancellationToken ct)
    {
        if (s.ResidentRecord >= 0)
        {
            var r = ReadRecord(s.ResidentRecord, true);
            var p = r is null ? null : Parse(r);
            var a = p?.Attributes.FirstOrDefault(a => a.Type == AttrData && !a.NonResident && a.Name == s.Name);
            if (a?.Value is not { } value)
            {
                throw new IOException("The file's record could not be read.");
            }
            output.Write(value, 0, (int)Math.Min(value.Length, s.Size));
            return;
        }
        if (s.CompressionUnit > 0)
        {
            WriteCompressed(s, output, ct);
            return;
        }
        var big = new byte[1 << 20];
        long produced = 0;
        // Bytes past the valid size were never written on disk, so they are sent as zeros rather
        // than read.
        var real = Math.Min(s.ValidSize, s.Size);
        foreach (var run in s.Runs)
        {
            // A missing piece leaves a gap before the run; it is written as zeros so that the run
            // lands at its own place in the file.
            var gap = Math.Min(run.Vcn * _cluster, s.Size) - produced;
            if (gap > 0)
            {
                WriteZeros(output, gap, big);
                produced += gap;
            }
            if (produced >= s.Size)
            {
                break;
            }
            // Example: 4096-byte clusters, size 10000, valid size 6000 and one 3-cluster run give
            // n = 10000 and have = 6000, so 6000 bytes are copied and 4000 zeros follow.
            var n = Math.Min(run.Length * _cluster, s.Size - produced);
            var have = Math.Max(0, Math.Min(n, real - produced));
            if (run.Lcn < 0)
            {
                WriteZeros(output, n, big);
            }
            else
            {
                CopyBytes(run.Lcn * _cluster, have, output, big, ct);
                WriteZeros(output, n - have, big);
            }
            produced += n;
        }
        if (produced < s.Size)
        {
            WriteZeros(output, s.Size - produced, big);
        }
    }

    // A compression unit may mix real runs with holes at its end. A unit without any real cluster
    // holds zeros; the others are decompressed unless they are stored whole.
    private void WriteCompressed(NtfsStream s, Stream output, CancellationToken ct)
    {
        // Example: 16-cluster units of 4096 bytes are 65536 bytes; a size of 100000 needs 2 units,
        // and the second writes only 34464 bytes.
        var unitBytes = s.CompressionUnit * _cluster;
        var units = (s.Size + unitBytes - 1) / unitBytes;
        var compressed = new byte[unitBytes];
        var plain = new byte[unitBytes];
        for (long done = s.Size, n = 0; n < units && done > 0; n++)
        {
            ct.ThrowIfCancellationRequested();
            var firstCluster = n * s.CompressionUnit;
            long present = 0;
            foreach (var r in s.Runs)
            {
                // Counts the clusters of this unit that have a real disk position; sparse runs do
                // not count.
                var a = Math.Max(r.Vcn, firstCluster);
                var b = Math.Min(r.Vcn + r.Length, firstCluster + s.CompressionUnit);
                if (a < b && r.Lcn >= 0)
                {
                    present += b - a;
                }
            }
            var take = (int)Math.Min(unitBytes, done);
            if (present == 0)
            {
                Array.Clear(plain, 0, take);
            }
            else
            {
                // The real clusters are taken to lie at the start of the unit, so exactly present
                // clusters are read from the unit's first cluster. A unit with some holes is
                // decompressed with Lznt1 into a cleared buffer, so any part it does not fill
                // stays zero.
                ReadRuns(s.Runs, firstCluster * _cluster, compressed.AsSpan(0, (int)(present * _cluster)));
                // A unit that is complete has not been compressed. Its bytes are what they are.
                if (present == s.CompressionUnit)
                {
                    Array.Copy(compressed, plain, take);
                }
                else
                {
                    Array.Clear(plain);
                    Lznt1.Decompress(compressed.AsSpan(0, (int)(present * _cluster)), plain);
                }
            }
            output.Write(plain, 0, take);
            done -= take;
        }
    }
}
