/*
 * Tests the AI service against an in-process HTTP handler that records each request body and
 * answers for one accepted key, one chat model and one embedding model. Start builds AppServices
 * over that handler and saves Key as the credential. Document writes lines to a file and builds a
 * DocumentData whose segments are S1, S2 and so on, labelled by line. The tests cover the
 * connection check, cited answers, the answer format each quick action asks for, and error
 * reporting.
 */
using System.Net.Http;
using System.Text.Json;
using AIExplorer.Core;
using AIExplorer.Services;
using OpenAiStandIn;

namespace AIExplorer.Tests;

public class AiServiceTests
{
    /// <summary>
    /// Start always saves this key as the credential, and the handler accepts it unless Start is
    /// given another key.
    /// </summary>
    const string Key = "sk-standin-0123456789abcdef";

    /// <summary>
    /// The key parameter sets only what the handler accepts, while Credentials always receives Key,
    /// so passing a different key makes the saved key be refused; passing the same root reuses the
    /// profile folder.
    /// </summary>
    internal static (AppServices Services, OpenAiStandInHandler Api) Start(string? root = null, string key = Key)
    {
        var api = new OpenAiStandInHandler(key, "gpt-4.1-mini", "text-embedding-3-small");
        var services = new AppServices(root ?? Directory.CreateTempSubdirectory("ai-service-").FullName, new HttpClient(api));
        services.Credentials.Save(Key);
        return (services, api);
    }

    static DocumentData Document(string folder, string name, params string[] lines)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllLines(path, lines);
        // The fingerprint fixture is what the summary cache is looked up by later; each line
        // becomes segment S1, S2 and so on, labelled 1행, 2행.
        return new DocumentData { Path = path, Fingerprint = "fixture", Status = "ready", Segments = lines.Select((text, i) => new Segment { Id = "S" + (i + 1), Label = (i + 1) + "행", Text = text }).ToList() };
    }

    [Fact]
    public async Task VerifyAiConnectionKeepsTheChatModelsAndNotesARejectedKey()
    {
        var root = Directory.CreateTempSubdirectory("ai-connection-").FullName;
        var (services, _) = Start(root);
        using (services)
        {
            // Before the first refresh, the status text still reports that the connection needs
            // checking.
            Assert.Contains("확인 필요", services.Ai.ApiStatusText);
            var connection = await services.Ai.RefreshConnectionAsync();
            // What --verify-ai-connection writes.
            Assert.Equal(["gpt-4.1-mini"], connection.Models);
            // The configured model must be among the listed models, and the organization and
            // project must both be filled in.
            Assert.True(connection.Models.Contains(services.Settings.Model) && connection.Organization.Length > 0 && connection.Project.Length > 0);
            Assert.Equal(("OpenAI API · 연결 확인됨", true, true), services.Ai.ConnectionBadge);
        }
        // The same saved key, now refused by the server.
        var (again, _) = Start(root, "sk-standin-another-key-000000");
        using (again)
        {
            var error = await Assert.ThrowsAsync<AiRequestException>(() => again.Ai.RefreshConnectionAsync());
            Assert.Equal(AiFailureKind.Authentication, error.Kind);
            Assert.DoesNotContain(Key, error.Details);
            // The refused refresh leaves an error in the second part of ApiStatus and turns the
            // badge off.
            Assert.NotNull(again.Ai.ApiStatus.Item2);
            Assert.False(again.Ai.ConnectionBadge.connected);
        }
    }

    [Fact]
    public async Task AnswerCitesRealSegmentsOfTheDocuments()
    {
        var (services, api) = Start();
        using var _ = services;
        var folder = Directory.CreateTempSubdirectory("ai-docs-").FullName;
        var minutes = Document(folder, "회의록.txt", "출시일은 12월 4일입니다.", "검토 기한은 11월 20일까지입니다.", "참석자는 다섯 명입니다.");

        var result = await services.Ai.RunAsync("custom", [minutes], "검토 기한을 알려 줘");

        // The question is sent in the input field of the request body.
        Assert.Contains("검토 기한을 알려 줘", JsonDocument.Parse(api.Requests.Last()).RootElement.GetProperty("input").GetString());
        var point = Assert.Single(result.Points);
        Assert.Equal("검토 기한은 11월 20일까지입니다.", point.Text);
        // The point matches segment S2 word for word, so its evidence holds and its reference
        // carries the 2행 label.
        Assert.True(point.EvidenceValid);
        Assert.Equal((minutes.Path, "2행"), (point.References.Single().Path, point.References.Single().Label));
        // Each run is stored in the AI history for its document paths, together with the model
        // that answered.
        Assert.Equal("gpt-4.1-mini", services.Store.AiHistoryFor([minutes.Path]).Single().Result.Model);
    }

    [Fact]
    public async Task QuickActionsAskForTheirOwnAnswerShape()
    {
        var (services, api) = Start();
        using var _ = services;
        var folder = Directory.CreateTempSubdirectory("ai-quick-").FullName;
        var plan = Document(folder, "계획.txt", "서버 예산은 1200만 원입니다.", "보안 점검을 금요일까지 완료해야 합니다.");
        var report = Document(folder, "보고.txt", "서버 교체가 끝났습니다.", "다음 보안 점검은 3월입니다.");
        // Schema reads text.format.name from the last request, which is the name of the requested
        // output format.
        string Schema() => JsonDocument.Parse(api.Requests.Last()).RootElement.GetProperty("text").GetProperty("format").GetProperty("name").GetString()!;

        var summary = await services.Ai.RunAsync("summary", [plan], "");
        Assert.Equal("document_summary", Schema());
        Assert.Equal(2, summary.Points.Count);
        // A summary is also cached under the document's path and fingerprint.
        Assert.Equal(summary.Title, services.Store.Summary(plan.Path, "fixture")!.Title);

        var tasks = await services.Ai.RunAsync("tasks", [plan], "");
        Assert.Equal("document_tasks", Schema());
        Assert.Equal("보안 점검을 금요일까지 완료해야 합니다.", tasks.Points.Single().Text);

        var tags = await services.Ai.RunAsync("tags", [plan, report], "");
        Assert.Equal("document_tags", Schema());
        Assert.Contains("서버", tags.Tags);

        var diff = await services.Ai.RunAsync("diff", [plan, report], "");
        Assert.Equal("document_comparison", Schema());
        // A comparison point must cite both documents, in either order.
        Assert.Contains(diff.Points, point => point.References.Select(r => r.Path).Order().SequenceEqual(new[] { plan.Path, report.Path }.Order()));
    }

    [Fact]
    public async Task UnknownModelAndMissingKeyAreReported()
    {
        var (services, _) = Start();
        using var _ = services;
        var folder = Directory.CreateTempSubdirectory("ai-errors-").FullName;
        var note = Document(folder, "메모.txt", "내용");
        services.Settings.Model = "gpt-unknown";
        var error = await Assert.ThrowsAsync<AiRequestException>(() => services.Ai.RunAsync("summary", [note], ""));
        Assert.Equal(AiFailureKind.ModelNotFound, error.Kind);
        // Once the key is removed, the same call fails with AiKeyRequiredException.
        services.Credentials.Remove();
        await Assert.ThrowsAsync<AiKeyRequiredException>(() => services.Ai.RunAsync("summary", [note], ""));
    }
}
