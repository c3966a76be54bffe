/*
 * Finds, orders and checks every part of a split ZIP or RAR set, then opens the set as one
 * archive. Describe turns a file name into a stem, a layout and a part number. Resolve uses it to
 * collect the sibling files into a gap-free ordered list, and the constructor opens those paths in
 * that order. OpenArchive then checks the part count against what the archive itself records
 * before handing the streams to SharpCompress. Numbered chunks are joined into one logical stream,
 * and the other layouts pass their part streams separately.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.Text.RegularExpressions;
using SharpCompress.Archives;
using SharpCompress.Archives.Rar;
using SharpCompress.Archives.Zip;
using SharpCompress.Common;
using SharpCompress.Common.Rar;
using SharpCompress.IO;
using SharpCompress.Readers;
namespace AIExplorer.Services;

/// <summary>ordinary and legacy RAR/ZIP sets are chained; unsafe sets stay blocked.</summary>
internal sealed class ArchiveSource : IDisposable
{
    enum Layout { Single, Numbered, ZipVolumes, PartRar, LegacyRar }
    const int MaxParts = 1024;
    static readonly Regex PartPattern = new(
        "^(?<stem>.+?)(?:\\.(?:part(?<part>[0-9]+)\\.rar|z(?<zip>[0-9]{2,})|r(?<rar>[0-9]{2})|(?<main>zip|rar))|(?<format>\\.(?:zip|7z|rar))\\.(?<chunk>[0-9]{3,}))$",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    /// <summary>
    /// BaseName drops the inner format extension only for numbered chunks, so "movie.zip" as a stem
    /// gives "movie".
    /// </summary>
    readonly record struct PartName(string Stem, Layout Mode, int Number)
    { public string BaseName => Mode == Layout.Numbered ? Path.GetFileNameWithoutExtension(Stem) : Stem; }
    readonly Layout layout;
    readonly Stream[] inputs;
    readonly SourceStream? joined;
    readonly List<FileStream> files = new();
    /// <summary>
    /// Returns Single with number 0 for names the pattern rejects. Main files (.zip, .rar) are
    /// number 0, and .rNN is shifted by one, so "a.rar", "a.r00" and "a.r01" become 0, 1 and 2.
    /// </summary>
    static PartName Describe(string path)
    {
        var name = Path.GetFileName(path);
        var m = PartPattern.Match(name);
        if (!m.Success) return new(name, Layout.Single, 0);
        // Digits that fail to parse, including values too large for an int, or values above
        // MaxParts become MaxParts + 1, which Resolve rejects as out of range.
        int Number(string group) => int.TryParse(m.Groups[group].Value,
            NumberStyles.None, CultureInfo.InvariantCulture, out var valid) && valid <= MaxParts ? valid : MaxParts + 1;
        var stem = m.Groups["stem"].Value;
        // The stem keeps the format extension, so "movie.zip.001" gives stem "movie.zip" and
        // number 1.
        if (m.Groups["chunk"].Success) return new(stem + m.Groups["format"].Value, Layout.Numbered, Number("chunk"));
        if (m.Groups["part"].Success) return new(stem, Layout.PartRar, Number("part"));
        if (m.Groups["zip"].Success) return new(stem, Layout.ZipVolumes, Number("zip"));
        if (m.Groups["rar"].Success) return new(stem, Layout.LegacyRar, Number("rar") + 1);
        return new(stem, m.Groups["main"].Value.Equals("zip", StringComparison.OrdinalIgnoreCase)
            ? Layout.ZipVolumes : Layout.LegacyRar, 0);
    }
    /// <summary>
    /// A main .zip or .rar file, number 0, is not counted as a split part, but every numbered or
    /// .partN chunk is.
    /// </summary>
    public static bool IsSplitPart(string path) { var part = Describe(path); return part.Mode != Layout.Single && part.Number != 0; }
    public static (int Mode, string Key) GroupKey(string path)
    { var part = Describe(path); return ((int)part.Mode, Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path))!, part.Stem).ToUpperInvariant()); }
    public static string? SplitBaseName(string path)
    { var part = Describe(path); return part.Mode == Layout.Single ? null : part.BaseName; }
    public static string[] Resolve(string path, CancellationToken token)
    {
        var full = Path.GetFullPath(path);
        var part = Describe(full);
        if (part.Mode == Layout.Single) return [full];
        // Numbered and .partN sets must start at 1, while ZIP and legacy RAR sets start at 0,
        // which is their .zip or .rar file.
        bool zeroBased = part.Mode == Layout.Numbered || part.Mode == Layout.PartRar;
        int first = zeroBased ? 1 : 0;
        // The wildcard only narrows the listing; each candidate is parsed again and kept only if
        // its layout and stem match.
        var pattern = part.Mode == Layout.PartRar ? $"{part.Stem}.part*.rar" : $"{part.Stem}.*";
        var found = new SortedDictionary<int, string>();
        foreach (var candidate in Directory.EnumerateFiles(Path.GetDirectoryName(full)!, pattern))
        {
            token.ThrowIfCancellationRequested();
            var n = Describe(candidate);
            if (n.Mode != part.Mode || !n.Stem.Equals(part.Stem, StringComparison.OrdinalIgnoreCase)) continue;
            // An out-of-range number, or two names that give the same number (such as part1 and
            // part01), rejects the whole set.
            if (n.Number < first || n.Number > MaxParts || !found.TryAdd(n.Number, candidate))
                throw new InvalidDataException("분할 압축의 조각 번호가 잘못되었거나 같은 번호의 파일이 두 개 있습니다.");
        }
        // The requested file itself must be among the matches, otherwise the set is treated as not
        // found.
        if (found.Count == 0 || !found.Values.Contains(full, StringComparer.OrdinalIgnoreCase))
            throw new FileNotFoundException("압축 파일을 찾을 수 없습니다.", full);
        // SortedDictionary yields keys in ascending order, so each key must equal the running
        // counter. For a legacy RAR set {0, 1, 3}, the check fails at 3 with expected 2, which is
        // reported as "r01".
        int expected = first;
        foreach (var number in found.Keys)
        {
            if (number != expected) throw Missing("누락된 조각 번호: " + (part.Mode == Layout.LegacyRar && expected > 0
                ? $"r{expected - 1:D2}" : expected == 0 ? (part.Mode == Layout.ZipVolumes ? ".zip" : ".rar") : expected.ToString(CultureInfo.InvariantCulture)));
            expected++;
        }
        return [.. found.Values];
    }
    static InvalidDataException Missing(string detail) => new(
        "분할 압축 파일이 부족합니다. 모든 조각을 같은 폴더에 넣어 주세요. " + detail);
    public ArchiveSource(string[] paths, Func<Stream, Stream> guard)
    {
        PrimaryPath = paths[0];
        layout = Describe(PrimaryPath).Mode;
        try
        {
            // Parts open in the order Resolve returned, so inputs[0] is always the lowest-numbered
            // file.
            foreach (var p in paths) files.Add(new(p, FileMode.Open, FileAccess.Read, FileShare.Read, 65536, FileOptions.RandomAccess));
            inputs = [.. files.Select(guard)];
            // SharpCompress keeps one numbered stream open and refreshes the next
            // logical stream only on EOF; a RAR reads after its header, so load all.
            if (layout == Layout.Numbered)
            {
                // An empty chunk is rejected before the join.
                if (files.Any(f => f.Length == 0)) throw Missing("빈 조각이 있습니다.");
                joined = new(inputs[0], index => index < inputs.Length ? inputs[index] : null, ReaderOptions.ForExternalStream);
                joined.LoadAllParts();
            }
        }
        catch { Dispose(); throw; }
    }
    public string PrimaryPath { get; }
    /// <summary>
    /// Numbered sets expose the joined stream, and every other layout exposes only the first part.
    /// </summary>
    public Stream Stream => joined ?? inputs[0];
    /// <summary>
    /// Sums the on-disk file lengths, not the lengths of the guarded streams.
    /// </summary>
    public long CompressedBytes => files.Sum(f => f.Length);
    public int PartCount => inputs.Length;
    // ZIP takes its volume list from the disk-count field. A primary-only open
    // hides a short set, and extra parts make the archive internally incoherent.
    public IArchive OpenArchive(ReaderOptions options)
    {
        if (layout == Layout.ZipVolumes)
        {
            // The disk count comes from the end record of inputs[0], which for this layout is the
            // .zip file.
            int expected = ZipDiskCount(inputs[0]);
            if (expected > inputs.Length) throw Missing($"필요한 조각 {expected}개 중 {inputs.Length}개를 찾았습니다.");
            if (expected < inputs.Length) throw new InvalidDataException("ZIP에 기록된 조각 수와 같은 이름의 조각 수가 다릅니다.");
            return expected == 1 ? ArchiveFactory.OpenArchive(inputs[0], options)
                : ZipArchive.OpenArchive(inputs, options);
        }
        if (layout is Layout.PartRar or Layout.LegacyRar)
        {
            var archive = inputs.Length == 1 ? ArchiveFactory.OpenArchive(inputs[0], options)
                : RarArchive.OpenArchive(inputs, options);
            try
            {
                // Only the first volume's multi-volume flag is consulted. A set that claims to be
                // multi-volume fails if it has just one part or if its last part's end header says
                // another volume follows.
                if (archive is IRarArchive &&
                    archive.Volumes.OfType<RarVolume>().First().IsMultiVolume)
                {
                    if (inputs.Length == 1 || RarContinues(inputs[^1])) throw Missing("다음 RAR 조각이 필요합니다.");
                }
                return archive;
            }
            catch { archive.Dispose(); throw; }
        }
        // A numbered ZIP chunk set is one logical ZIP, so its joined stream must end in a record
        // that declares a single disk.
        if (layout == Layout.Numbered && Describe(PrimaryPath).Stem.EndsWith(".zip", StringComparison.OrdinalIgnoreCase)
            && ZipDiskCount(Stream, requireEnd: true) != 1)
            throw new InvalidDataException("ZIP의 디스크 정보와 번호형 분할 방식이 일치하지 않습니다.");
        return ArchiveFactory.OpenArchive(Stream, options);
    }
    // a RAR header may never name itself; CRC32 is the parser's own rejection.
    // An older volume points only at the next name pattern, so stay conservative.
    // The local header still carries the archive's single-/multi-volume flag;
    // avoid marker-shaped VINT filename/comment bytes at every small byte offset.
    static bool RarContinues(Stream stream)
    {
        // The stream position is restored in finally so that later readers are unaffected. A
        // missing signature or a missing end header returns false.
        var old = stream.Position;
        try
        {
            if (stream.Length < 8) return false;
            stream.Position = 0;
            Span<byte> signature = stackalloc byte[8];
            stream.ReadExactly(signature);
            if (!signature[..6].SequenceEqual("Rar!\x1A\x07"u8)) return false;
            // The byte after the six-byte RAR marker distinguishes RAR5 (1) from the older format.
            bool rar5 = signature[6] == 1;
            var tail = new byte[(int)Math.Min(stream.Length, 64)];
            stream.Position = stream.Length - tail.Length;
            stream.ReadExactly(tail);
            // Scans the last 64 bytes from the lowest offset upward. The first candidate end
            // header that passes its CRC check and is followed only by zero bytes decides the
            // result.
            for (int i = 0; i + 7 <= tail.Length; i++)
            {
                var span = tail.AsSpan(i);
                if (rar5)
                {
                    // RAR5 end header: a 4-byte CRC32, a size of 3, type 5, header flags 0 or 4,
                    // then the end flags byte. Bit 0 of that byte means another volume follows.
                    bool found = span.Length >= 8 && span[4] == 3 && span[5] == 5 && span[6] is 0 or 4
                        && span[8..].IndexOfAnyExcept((byte)0) < 0
                        && FileService.ArchiveCrc32(span.Slice(4, 4)) == BinaryPrimitives.ReadUInt32LittleEndian(span);
                    if (found) return (span[7] & 1) != 0;
                    continue;
                }
                // Older format: type 0x7B marks the end header. Its 2-byte size at offset 5 must
                // cover at least the 7 fixed bytes, and the low 16 bits of the CRC32 over
                // type..end must match. Bit 0 of the flags means another volume follows.
                if (span[2] != 0x7B) continue;
                int headSize = BinaryPrimitives.ReadUInt16LittleEndian(span[5..]);
                if (headSize >= 7 && headSize <= span.Length
                    && span[headSize..].IndexOfAnyExcept((byte)0) < 0
                    && (ushort)FileService.ArchiveCrc32(span.Slice(2, headSize - 2))
                    == BinaryPrimitives.ReadUInt16LittleEndian(span))
                    return (span[3] & 1) != 0;
            }
            return false;
        }
        finally { stream.Position = old; }
    }
    // ZIP uses the last record's 65,535-disk limit, not the local header's
    // Zip64 marker; multi-disk ZIP64 layouts remain outside this profile.
    static int ZipDiskCount(Stream stream, bool requireEnd = false)
    {
        var old = stream.Position;
        try
        {
            // The fixed 22-byte end record, plus the largest possible comment, plus the 20-byte
            // Zip64 locator that may precede it.
            const int maxTail = 22 + 65535 + 20;
            var tail = new byte[(int)Math.Min(stream.Length, maxTail)];
            stream.Position = stream.Length - tail.Length;
            stream.ReadExactly(tail);
            // Scans backwards and accepts a record only if its comment length reaches exactly to
            // the end of the stream.
            for (int i = tail.Length - 22; i >= 0; i--)
            {
                var end = tail.AsSpan(i);
                if (BinaryPrimitives.ReadUInt32LittleEndian(end) != 0x06054B50
                    || BinaryPrimitives.ReadUInt16LittleEndian(end[20..]) != end.Length - 22) continue;
                int disk = BinaryPrimitives.ReadUInt16LittleEndian(end[4..]);
                int startDisk = BinaryPrimitives.ReadUInt16LittleEndian(end[6..]);
                // A Zip64 locator right before the record supplies the total disk count from its
                // last field, which must be between 1 and MaxParts + 1.
                if (i >= 20 && BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i - 20)) == 0x07064B50)
                {
                    uint location = BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i - 4));
                    if (location > MaxParts + 1 || location == 0) throw new InvalidDataException("ZIP 조각 수가 올바르지 않습니다.");
                    // the locator's declared last disk must be truthful before
                    // replacing 0xffff with the ZIP64 volume count.
                    if (location > 1 && BinaryPrimitives.ReadUInt32LittleEndian(tail.AsSpan(i - 16)) != location - 1)
                        throw new NotSupportedException("파일 목록이 여러 조각에 걸친 분할 ZIP은 지원하지 않습니다.");
                    return (int)location;
                }
                // An entry-containing volume must be the last one. A central
                // directory that begins later may legitimately continue after it.
                if (disk > 0 && disk != startDisk) throw new NotSupportedException("파일 목록이 여러 조각에 걸친 분할 ZIP은 지원하지 않습니다.");
                // The disk number is zero-based, so a .z01, .z02, .zip set whose record names disk
                // 2 gives 3.
                return disk + 1;
            }
            // a first volume has an EOCD announcing later disks; only the
            // currently searched last volume is allowed a missing EOCD.
            if (requireEnd) throw Missing("ZIP의 마지막 조각을 확인할 수 없습니다.");
            // With no end record, a non-final stream is treated as a single disk.
            return 1;
        }
        finally { stream.Position = old; }
    }
    // ForExternalStream keeps ownership of the caller's streams.
    public void Dispose() { joined?.Dispose(); foreach (var file in files) file.Dispose(); }
}
