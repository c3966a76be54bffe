using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public class VersionClassifierTests
{
    static FileEntry Entry(string name, int day = 1, string role = "") =>
        new() { Path = Path.Combine("/data", name), Name = name, Extension = Path.GetExtension(name), ModifiedUtc = new DateTime(2026, 1, day), Meta = new Metadata { Role = role } };

    [Fact]
    public void NewestVersionLeadsItsGroupAndOlderOnesAreMarkedOld()
    {
        var v1 = Entry("계획서_v1.docx"); var v10 = Entry("계획서_v10.docx"); var v2 = Entry("계획서 v2 최종.docx"); var other = Entry("예산.xlsx");
        VersionClassifier.Classify([v1, v10, v2, other], "version");
        Assert.True(v10.IsLatest);
        Assert.True(v1.IsOld && v2.IsOld);
        Assert.Equal(3, v2.VersionCount);
        Assert.Equal("계획서.docx", v2.Version.Key);
        Assert.Equal(1, other.VersionCount);
        Assert.False(v10.AmbiguousVersion);
    }

    [Fact]
    public void RulesRolesAndOverridesChangeTheOutcome()
    {
        // By modification time the newest file wins whatever its name says; a file with a role
        // is never old, and a name without a version makes the group ambiguous.
        var old = Entry("안건_v3.txt", 1, "승인"); var plain = Entry("안건.txt", 9);
        VersionClassifier.Classify([old, plain], "mtime");
        Assert.True(plain.IsLatest);
        Assert.False(old.IsOld);
        Assert.True(old.AmbiguousVersion);

        // Dates in names order the "date" rule, and the stored version.value overrides the name.
        var march = Entry("회의록_20260301.txt"); var may = Entry("회의록_20260501.txt");
        VersionClassifier.Classify([march, may], "date");
        Assert.True(may.IsLatest);
        var overridden = Entry("회의록_20260301.txt"); overridden.Meta.Extra["version.value"] = "v7";
        VersionClassifier.Classify([overridden, Entry("회의록_20260501.txt")], "version");
        Assert.True(overridden.IsLatest);
        Assert.Equal("판정 대기", VersionClassifier.Parse("메모.txt").Label);
    }
}
