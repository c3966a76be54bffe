/*
 * Tests ArchiveListing, which recognizes archive paths by extension, split parts included, and
 * reads an entry listing with folders, unsafe names and a cap on how many entries are read.
 */
using System.IO.Compression;
using AIExplorer.Views;

namespace AIExplorer.Tests;

public class ArchiveListingTests
{
    /// <summary>
    /// A bare number as the extension is not enough; it must follow an archive extension, as in
    /// .zip.002, or take the .z01 form.
    /// </summary>
    [Theory]
    [InlineData("보고.ZIP", true)]
    [InlineData("보고.tar.gz", true)]
    [InlineData("보고.zip.002", true)]
    [InlineData("보고.z01", true)]
    [InlineData("보고.002", false)]
    [InlineData("보고.txt", false)]
    public void KnowsArchivesAndTheirSplitParts(string name, bool supported)
        => Assert.Equal(supported, ArchiveListing.IsSupportedPath(Path.Combine(Path.GetTempPath(), name)));

    [Fact]
    public async Task ListsANumberedSetFromALaterPartWithFoldersAndUnsafeNames()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var zip = Path.Combine(root, "묶음.zip");
        using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var name in new[] { "문서/하위/보고서.txt", "root.txt", "../escape.txt" })
                using (var writer = new StreamWriter(archive.CreateEntry(name, CompressionLevel.NoCompression).Open())) writer.Write(new string('가', 900));
        // The zip is cut into halves named .001 and .002 and the whole file is deleted, so only
        // the numbered set remains.
        var bytes = File.ReadAllBytes(zip); File.Delete(zip);
        File.WriteAllBytes(zip + ".001", bytes[..(bytes.Length / 2)]);
        File.WriteAllBytes(zip + ".002", bytes[(bytes.Length / 2)..]);

        // Opening from the second part still finds the whole set; the last argument caps the
        // number of entries read.
        var listing = await ArchiveListing.ReadAsync(zip + ".002", default, 25000);
        Assert.Equal("ZIP · 분할 2개", listing.Format);
        Assert.Equal(["문서"], listing.Rows("").Where(row => row.IsDirectory).Select(row => row.Name));
        Assert.Equal(["보고서.txt"], listing.Rows("문서/하위").Select(row => row.Name));
        // ../escape.txt is listed at the root and flagged UnsafePath rather than dropped.
        Assert.True(listing.Rows("").Single(row => row.UnsafePath).Name == "../escape.txt");

        // With a cap of 1, a single entry is counted and the listing is marked truncated, yet both
        // folders on that entry's path are recorded.
        var cut = await ArchiveListing.ReadAsync(zip + ".001", default, 1);
        Assert.True(cut.Truncated && cut.EntryCount == 1 && cut.Folders.SetEquals(["문서", "문서/하위"]));
        Directory.Delete(root, true);
    }
}
