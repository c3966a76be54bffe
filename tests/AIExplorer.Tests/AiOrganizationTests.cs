/*
 * Exercises AiOrganizationService, which asks the model for a folder plan over a list of entries
 * and then moves files according to that plan. Each test makes a temporary folder, starts services
 * through AiServiceTests.Start and calls PlanAsync. It then either checks the plan or applies it
 * with ApplyAsync, which hands each Operation to a callback so that FileService.UndoAsync can
 * reverse it.
 */
using AIExplorer.Core;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public class AiOrganizationTests
{
    [Fact]
    public async Task PlanSendsNamesOnlyThenAppliesAndUndoes()
    {
        var root = Directory.CreateTempSubdirectory("ai-organize-").FullName;
        var folder = Path.Combine(root, "자료");
        Directory.CreateDirectory(Path.Combine(folder, "설계서"));
        // This folder, named with a year, is passed in along with the files and must still exist
        // after the plan is applied.
        var kept = Directory.CreateDirectory(Path.Combine(folder, "보관.2024")).FullName;
        foreach (var name in new[] { "회의록_0312.txt", "설계서_검토.txt", "보호.txt" })
            File.WriteAllText(Path.Combine(folder, name), "DO_NOT_SEND");
        var (services, api) = AiServiceTests.Start(Path.Combine(root, "profile"));
        using var _ = services;
        var guarded = services.Files.Entry(Path.Combine(folder, "보호.txt"));
        // Saving a Role on this file's meta is what makes exactly one plan row Protected, and a
        // protected row starts unselected.
        guarded.Meta.Role = "승인본";
        services.Store.SaveMeta(guarded.Meta);
        var organizer = new AiOrganizationService(services);
        // IncludeBody false keeps file contents out of the request, which the DO_NOT_SEND check
        // below relies on.
        var options = new OrganizationOptions { NameRule = "ai", IncludeBody = false, AddTags = false, ArchiveOld = false };
        var files = Directory.GetFiles(folder).Select(services.Files.Entry).ToList();

        var plan = await organizer.PlanAsync(folder, [.. files, services.Files.Entry(kept)], options, default);

        Assert.Contains("file_organization", api.Requests.Last());
        // The request names the file_organization format, yet it carries no file text.
        Assert.DoesNotContain("DO_NOT_SEND", api.Requests.Last());
        Assert.False(plan.Single(row => row.Protected).Selected);
        var operations = new List<Operation>();
        await organizer.ApplyAsync(folder, plan, options, operations.Add, null, default);
        // The part before the underscore becomes the folder: 설계서_검토 lands in 설계서 as 설계서 검토, and
        // 회의록_0312 lands in 회의록 as 회의록 with the digits dropped.
        Assert.True(File.Exists(Path.Combine(folder, "설계서", "설계서 검토.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "회의록", "회의록.txt")));
        Assert.True(File.Exists(Path.Combine(folder, "보호.txt")));
        Assert.True(Directory.Exists(kept));

        // Operations are undone newest first, so each move is reversed before the moves made ahead
        // of it.
        foreach (var operation in operations.AsEnumerable().Reverse()) await services.Files.UndoAsync(operation);
        Assert.All(files, file => Assert.True(File.Exists(file.Path)));
    }

    [Fact]
    public async Task ProjectPlanKeepsTheProjectFolderWithinTheDepth()
    {
        var root = Directory.CreateTempSubdirectory("ai-organize-").FullName;
        var folder = Path.Combine(root, "자료");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "설계_검토_회의.txt"), "내용");
        var (services, _) = AiServiceTests.Start(Path.Combine(root, "profile"));
        using var _ = services;
        var options = new OrganizationOptions { Category = "project", Project = "알파", FolderDepth = 2 };

        var plan = await new AiOrganizationService(services).PlanAsync(folder, (await services.Files.ListAsync(folder)).Items, options, default);

        // With FolderDepth 2 the project name is the first level, and only one more level follows,
        // taken from the first word of the file name.
        Assert.Equal(Path.Combine("알파", "설계"), plan.Single().Folder);
    }

    [Fact]
    public async Task TargetOutsideTheFolderIsRefused()
    {
        var root = Directory.CreateTempSubdirectory("ai-organize-").FullName;
        var folder = Path.Combine(root, "자료");
        Directory.CreateDirectory(folder);
        File.WriteAllText(Path.Combine(folder, "메모.txt"), "내용");
        var (services, _) = AiServiceTests.Start(Path.Combine(root, "profile"));
        using var _ = services;
        var organizer = new AiOrganizationService(services);
        var options = new OrganizationOptions();
        var plan = await organizer.PlanAsync(folder, (await services.Files.ListAsync(folder)).Items, options, default);

        // The plan row is pointed by hand at the parent folder, which lies outside the folder
        // being organized.
        plan.Single().Folder = root;

        // ApplyAsync must throw IOException and leave the file where it was.
        await Assert.ThrowsAsync<IOException>(() => organizer.ApplyAsync(folder, plan, options, _ => { }, null, default));
        Assert.True(File.Exists(Path.Combine(folder, "메모.txt")));
    }
}
