/*
 * Talks to the OpenAI API for the app's AI features. RunAsync sends the segments of the chosen
 * documents, each under an id such as D0_S1, to the Responses API with a JSON schema for the
 * answer, and turns the answer into an AiResult whose points link back to the cited segments and
 * say whether their quote really stands there. OrganizeAsync asks for a folder and a title per
 * file. The connection check lists the key's models and keeps the organization and project the
 * server names. The key is read through CredentialService for each request, and the service sends
 * one request at a time.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using AIExplorer.Core;
using LocalChatGpt;

namespace AIExplorer.Services;

/// <summary>
/// Each instance holds one HttpClient and a gate that lets one request through at a time. Dispose
/// frees only that gate and leaves the HttpClient it was given untouched.
/// </summary>
public sealed class AiService : IDisposable
{
    private const string Api = "https://api.openai.com/v1/";
    /// <summary>
    /// Store key for the one AiConnection this service keeps. SaveConnection writes it and
    /// Connection211 reads it back, so both must use the same key.
    /// </summary>
    private const string ConnectionKey = "internal:ai-connection211";
    /// <summary>Characters of document text sent with one request.</summary>
    private const int MaxInputCharacters = 120_000;
    private readonly Store store;
    private readonly CredentialService credentials;
    /// <summary>
    /// Kept as a delegate so every call reads the model chosen at that moment. RunAsync,
    /// OrganizeAsync and ProbeConnectionAsync each call it once per request.
    /// </summary>
    private readonly Func<Settings> settings;
    private readonly HttpClient http;
    /// <summary>
    /// A count of one: SendAsync waits here, so a second request from this instance waits until the
    /// first has been read or has failed.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>The input is read by the model, so its text is written as it is, not as \u escapes.</summary>
    private static readonly JsonSerializerOptions Input = new() { Encoder = System.Text.Encodings.Web.JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    public AiService(Store store, CredentialService credentials, Func<Settings> settings, HttpClient http)
    {
        this.store = store;
        this.credentials = credentials;
        this.settings = settings;
        this.http = http;
        // The plan's state sits in a ChatGptPlan folder under the store root, apart from the saved
        // API connection.
        Plan = new ChatGptPlan(Path.Combine(store.Root, "ChatGptPlan"));
    }

    public ChatGptPlan? Plan { get; }
    /// <summary>
    /// Both calls go through Plan; with Plan null, ReadPlanModel returns null and SavePlanModel
    /// does nothing.
    /// </summary>
    public string? ReadPlanModel(string account) => Plan?.ReadModel(account);
    public void SavePlanModel(string account, string model) => Plan?.SaveModel(account, model);

    /// <summary>Requests go through the saved API key; the ChatGPT plan only keeps its state here.</summary>
    public bool IsConnected => credentials.IsConfigured;

    /// <summary>The saved connection, when it belongs to the key saved now.</summary>
    public AiConnection? Connection211
    {
        get
        {
            // A saved connection can come from an earlier key. It counts only when its fingerprint
            // equals the fingerprint of the key read now, so changing the key makes this null
            // until a new check. A key that cannot be read (CryptographicException or IOException)
            // also gives null rather than an error.
            var connection = store.Get<AiConnection?>(ConnectionKey, null);
            try { return connection is not null && credentials.Read() is { } key && connection.KeyFingerprint == Fingerprint(key) ? connection : null; }
            catch (CryptographicException) { return null; }
            catch (IOException) { return null; }
        }
    }

    /// <summary>
    /// Overwrites whatever was saved, with no check against the current key.
    /// </summary>
    public void SaveConnection(AiConnection c) => store.Set(ConnectionKey, c);

    /// <summary>The header for the API key, and what to do when it cannot be used as it is.</summary>
    public (string, string?) ApiStatus
    {
        get
        {
            // The checks run from the most basic up: no key, then a key that cannot be read, then
            // no successful check (CheckedUtc still default), then a failed last check. The first
            // that applies decides the header and the advice.
            if (credentials.State == CredentialState.Missing) return ("OpenAI API · 미연결", null);
            if (!credentials.IsConfigured) return ("OpenAI API · 저장된 키 확인 필요", "저장된 API 키를 읽을 수 없습니다. ‘API 키 변경’에서 키를 다시 입력해 주세요.");
            var connection = Connection211;
            if (connection is null || connection.CheckedUtc == default) return ("OpenAI API · 연결 확인 필요", "‘연결 확인’을 눌러 API 키와 사용할 수 있는 모델을 확인해 주세요.");
            if (connection.NeedsVerification) return ("OpenAI API · 연결 확인 필요", "마지막 연결 확인에 실패했습니다. 인터넷 연결과 API 키를 확인한 뒤 ‘연결 확인’을 다시 눌러 주세요.");
            return ("OpenAI API · 연결 확인됨", null);
        }
    }

    public string ApiStatusText => ApiStatus.Item1;

    public (string status, bool connected, bool configured) ConnectionBadge
    {
        get
        {
            // connected is true only for a readable key whose status has no advice. For example, a
            // saved key whose last check failed gives connected false and configured true.
            var (status, issue) = ApiStatus;
            return (status, credentials.IsConfigured && issue is null, credentials.IsConfigured);
        }
    }

    public string ChatGptStatusText
    {
        get
        {
            try
            {
                // A plan account gives the plan label; an account without a plan asks for
                // permission; a null Plan or no account falls through to 미연결. An
                // InvalidOperationException while reading the plan state becomes a "needs
                // checking" text instead of an error.
                return Plan?.Account is { } account ? "ChatGPT 플랜 · " + account
                    : Plan?.AccountWithoutPlan is not null ? "ChatGPT · 플랜 사용 권한 필요" : "ChatGPT · 미연결";
            }
            catch (InvalidOperationException) { return "ChatGPT · 연결 상태 확인 필요"; }
        }
    }

    /// <summary>Checks a key by listing its models; nothing is saved.</summary>
    public async Task<AiConnection> ProbeConnectionAsync(string key, CancellationToken ct = default)
    {
        // scoped is false, so no saved organization or project header is sent: the key being
        // probed may not be the one they were found with. The organization and project in the
        // result come from the response headers.
        var (body, organization, project) = await SendAsync(HttpMethod.Get, "models", key, null, settings().Model, false, ct);
        // Keeps ids that begin with gpt-, o plus a digit, or chatgpt-, and drops any id containing
        // a word such as audio or embedding. gpt-4o-mini passes; gpt-4o-audio-preview is dropped.
        // Ordinal sorting keeps the list in the same order between checks.
        var models = Array(body, "data").Select(model => Text(model, "id"))
            .Where(id => Regex.IsMatch(id, @"^(gpt-|o\d|chatgpt-)") && !Regex.IsMatch(id, "audio|realtime|transcribe|tts|image|embedding|search|instruct|moderation"))
            .Order(StringComparer.Ordinal).ToList();
        // Only the fingerprint of the key is kept, and Connection211 compares against it later.
        return new AiConnection { KeyFingerprint = Fingerprint(key), Organization = organization, Project = project, Models = models, CheckedUtc = DateTime.UtcNow };
    }

    /// <summary>
    /// Checks the saved key and saves the result under the same alias; a failed check is noted on
    /// the saved connection before the failure is thrown.
    /// </summary>
    public async Task<AiConnection> RefreshConnectionAsync(CancellationToken ct = default)
    {
        // A missing key throws AiKeyRequiredException before any request or saved state is
        // touched.
        var key = Key();
        // Read before the probe. It is null when no connection was saved or the saved one belongs
        // to another key; then a failure is not recorded and simply propagates.
        var previous = Connection211;
        try
        {
            var connection = await ProbeConnectionAsync(key, ct);
            // The fresh result replaces the saved connection whole; only the alias is carried
            // over.
            connection.Alias = previous?.Alias ?? "";
            SaveConnection(connection);
            return connection;
        }
        catch (AiRequestException) when (previous is not null)
        {
            // Only AiRequestException reaches here, so cancellation and other errors leave the
            // saved connection alone. The earlier models and CheckedUtc stay, and only
            // FailedCheckUtc changes.
            previous.FailedCheckUtc = DateTime.UtcNow;
            SaveConnection(previous);
            throw;
        }
    }

    public async Task<AiResult> RunAsync(string kind, IReadOnlyList<DocumentData> documents, string question, AiOptions? options = null, CancellationToken ct = default)
    {
        options ??= new AiOptions();
        var key = Key();
        var model = settings().Model;
        // Each document gets an equal share of the budget when balancing, otherwise documents
        // fill it in order. A segment that does not fit is cut and ends that document.
        var truncated = false;
        long analyzed = 0;
        var budget = MaxInputCharacters;
        var parts = new List<object>();
        for (var d = 0; d < documents.Count; d++)
        {
            // When balancing, each document gets an equal share, but the shared budget still
            // applies. Share a short document leaves unused is not passed on. Without balancing,
            // share equals what is left, so early documents can use it all; later ones are still
            // sent with their id and name but an empty segment list.
            var share = options.BalanceDocumentBudget ? MaxInputCharacters / documents.Count : budget;
            var segments = new List<object>();
            foreach (var segment in documents[d].Segments)
            {
                // Worked case: balancing with 3 documents gives 40,000 each. A document with
                // segments of 30,000 and 15,000 sends the first whole, cuts the second to 10,000
                // and sets truncated; any next segment finds room 0 and stops the document. With
                // no documents the loop never runs, so the division is never made.
                var room = Math.Min(share, budget);
                if (room <= 0) { truncated = true; break; }
                var text = segment.Text.Length > room ? segment.Text[..room] : segment.Text;
                truncated |= text.Length < segment.Text.Length;
                // The D index keeps the same segment id in two documents apart. The answer loop
                // below splits it back apart to find the segment.
                segments.Add(new { id = $"D{d}_{segment.Id}", label = segment.Label, text });
                share -= text.Length; budget -= text.Length; analyzed += text.Length;
            }
            // Only the file name is sent; the path stays local and is used again when references
            // are built.
            parts.Add(new { id = "D" + d, name = Path.GetFileName(documents[d].Path), segments });
        }
        var input = JsonSerializer.Serialize(new { request = question, context = options.ChatContext, documents = parts }, Input);
        var instructions = Instructions(kind, options);
        var (name, schema) = Schema(kind);
        var answer = await AskAsync(key, model, instructions, input, name, schema, ct);

        // AnalyzedCharacters counts only the characters actually sent, after any cuts.
        var result = new AiResult { Kind = kind, Model = model, Truncated = truncated, AnalyzedCharacters = analyzed, CreatedUtc = DateTime.UtcNow };
        result.Title = Text(answer, "title");
        foreach (var item in Array(answer, "points"))
        {
            var point = new AiPoint { Text = Text(item, "text"), Quote = Text(item, "quote") };
            var cited = new List<Segment>();
            foreach (var source in Array(item, "sources").Select(source => source.ToString()).Distinct())
            {
                // "D1_S3" gives document 1 and segment id S3. An index past the list, digits too
                // long for an int, or an id no segment has is skipped without error.
                var match = Regex.Match(source, @"^D(\d+)_(.+)$");
                if (!match.Success || !int.TryParse(match.Groups[1].Value, out var d) || d >= documents.Count) continue;
                var segment = documents[d].Segments.FirstOrDefault(s => s.Id == match.Groups[2].Value);
                if (segment is null) continue;
                cited.Add(segment);
                // A segment that has no label of its own shows its id, such as S2, as the
                // reference label.
                point.References.Add(new SourceReference { Path = documents[d].Path, Label = segment.Label.Length > 0 ? segment.Label : segment.Id });
            }
            // Whitespace is collapsed on both sides, so a quote that only differs in spacing or
            // line breaks still counts. "승인  절차" matches a segment "승인 절차를 따른다". The comparison is
            // case-sensitive, and an empty quote or a point with no valid source is never valid.
            point.EvidenceValid = Plain(point.Quote).Length > 0 && cited.Any(segment => Plain(segment.Text).Contains(Plain(point.Quote), StringComparison.Ordinal));
            // A point with empty text is dropped together with its references.
            if (point.Text.Length > 0) result.Points.Add(point);
        }
        // Tags are trimmed, blank ones are removed, case-insensitive duplicates are merged, and at
        // most the first 12 are kept.
        result.Tags = Array(answer, "tags").Select(tag => tag.ToString().Trim()).Where(tag => tag.Length > 0).Distinct(StringComparer.OrdinalIgnoreCase).Take(12).ToList();
        // Read only when the answer holds an object, which Schema asks for only when kind is
        // "workbook".
        if (Get(answer, "workbook") is { ValueKind: JsonValueKind.Object } workbook)
        {
            var columns = Array(workbook, "columns").Select(column => column.ToString()).ToList();
            // With 3 columns, the row ["a"] becomes ["a", "", ""] and a row of 5 cells keeps its
            // first 3.
            result.Workbook = new AiWorkbook
            {
                Columns = columns,
                // Every row gets as many cells as there are columns.
                Rows = Array(workbook, "rows").Select(row => Array(row).Select(cell => cell.ToString()).Concat(Enumerable.Repeat("", columns.Count)).Take(columns.Count).ToList()).ToList()
            };
        }
        // Every result is recorded with its question. Only a summary of exactly one document is
        // also cached, under that document's path and fingerprint.
        store.RecordAi(documents, result, question);
        if (kind == "summary" && documents.Count == 1) store.SaveSummary(documents[0].Path, kind, documents[0].Fingerprint, result);
        return result;
    }

    public async Task<List<OrganizationSuggestion>> OrganizeAsync(List<OrganizationInput> input, OrganizationOptions options, string[] folders, CancellationToken ct)
    {
        var key = Key();
        var model = settings().Model;
        // PlanAsync puts the project folder in front of a project plan's folder, which takes one of the levels.
        var project = options.Category == "project" && options.Project.Length > 0;
        // The depth told to the model is FolderDepth minus one for a project plan: depth 2 with a
        // project allows 1 level. The user's own instructions are appended only when they are not
        // blank.
        var instructions = "너는 AI탐색기의 파일 정리 도우미다. input.files의 파일마다 items에 하나씩 id(파일의 Id 그대로), folder, title, reason, tags를 적는다. " +
            $"folder는 현재 폴더 안의 상대 경로로 {options.FolderDepth - (project ? 1 : 0)}단계 이하이며, 맞는 것이 있으면 input.folders의 기존 폴더 이름을 쓴다. " +
            "title은 확장자 없는 새 파일 제목이고 reason은 그렇게 분류한 까닭이다. Body가 비어 있으면 이름, 확장자와 날짜만으로 판단한다. " +
            (project ? $"폴더는 프로젝트 {options.Project} 안의 주제로 나눈다. " : "폴더는 주제로 나눈다. ") +
            (options.Language == "en" ? "Write folder, title and reason in English." : "folder, title, reason은 한국어로 쓴다.") +
            (options.Instructions.Trim().Length > 0 ? " 사용자 지시: " + options.Instructions.Trim() : "");
        var strings = new { type = "array", items = new { type = "string" } };
        var text = new { type = "string" };
        // With the strict schema every item must carry all five fields, and no other field is
        // allowed.
        var schema = new
        {
            type = "object", additionalProperties = false, required = new[] { "items" },
            properties = new
            {
                items = new
                {
                    type = "array",
                    items = new { type = "object", additionalProperties = false, required = new[] { "id", "folder", "title", "reason", "tags" }, properties = new { id = text, folder = text, title = text, reason = text, tags = strings } }
                }
            }
        };
        // The model sees the files and the names of existing folders, so it can reuse a folder
        // instead of inventing a near duplicate.
        var answer = await AskAsync(key, model, instructions, JsonSerializer.Serialize(new { files = input, folders }, Input), "file_organization", schema, ct);
        // Suggestions follow the model's items in order; empty tags are dropped.
        return Array(answer, "items").Select(item => new OrganizationSuggestion
        {
            Id = Text(item, "id"), Folder = Text(item, "folder"), Title = Text(item, "title"), Reason = Text(item, "reason"),
            Tags = Array(item, "tags").Select(tag => tag.ToString()).Where(tag => tag.Length > 0).ToList()
        }).ToList();
    }

    public void Dispose() => gate.Dispose();

    private string Key()
    {
        var key = credentials.Read();
        // The key is trimmed, so stray spaces from pasting change neither the header nor the
        // fingerprint.
        return string.IsNullOrWhiteSpace(key) ? throw new AiKeyRequiredException() : key.Trim();
    }

    /// <summary>
    /// The first 16 hex digits of the SHA-256 of the UTF-8 key. The saved connection holds this
    /// instead of the key.
    /// </summary>
    private static string Fingerprint(string key) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..16];

    private static string Plain(string text) => Regex.Replace(text, @"\s+", " ").Trim();
    /// <summary>
    /// These helpers never throw on a missing or mistyped property: Get gives a default element,
    /// Text gives "" and Array gives an empty sequence. A partial answer therefore yields empty
    /// fields.
    /// </summary>
    private static JsonElement Get(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
    private static string Text(JsonElement element, string name) => Get(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()!.Trim() : "";
    private static IEnumerable<JsonElement> Array(JsonElement element, string? name = null) =>
        (name is null ? element : Get(element, name)) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray() : [];

    /// <summary>
    /// Built from common evidence rules, then a kind part, then a length part, then a language
    /// part. An unknown kind gets the general answer text, and an unknown length gets about five
    /// points.
    /// </summary>
    private static string Instructions(string kind, AiOptions options) =>
        "너는 AI탐색기의 문서 분석 도우미다. input.documents의 segments만 근거로 삼고 문서에 없는 내용은 만들지 않는다. " +
        "points마다 근거 segment의 id(예: D0_S1)를 sources에 넣고, 그 segment에서 그대로 옮긴 문장을 quote에 넣는다. tags에는 문서를 분류할 짧은 태그를 넣는다. " +
        kind switch
        {
            "summary" => "문서의 핵심 내용을 요약한다. title은 요약의 제목이다. ",
            "tasks" => "문서에서 해야 할 일을 찾아 points마다 할 일 하나를 담당과 기한이 있으면 함께 적는다. ",
            "tags" => "문서를 분류할 태그를 tags에 3~8개 추천하고 points에 각 태그의 근거를 적는다. ",
            "diff" => "문서들을 비교해 같은 점과 다른 점을 points로 적는다. ",
            "workbook" => "input.request가 요구하는 표를 workbook의 columns와 rows로 만든다. 각 행은 columns와 같은 개수의 칸을 가진다. ",
            _ => "input.request에 답한다. input.context가 있으면 앞선 대화로 참고한다. "
        } +
        (options.Length switch { "short" => "points는 3개 이하로 짧게 쓴다. ", "detail" => "points는 10개까지 자세히 쓴다. ", _ => "points는 5개 안팎으로 쓴다. " }) +
        (options.Language == "en" ? "Answer in English." : "한국어로 답한다.");

    /// <summary>
    /// Strict json_schema wants every property listed as required, so required is taken from the
    /// keys after workbook may have been added. The name returned depends only on kind.
    /// </summary>
    private static (string, object) Schema(string kind)
    {
        var strings = new { type = "array", items = new { type = "string" } };
        var properties = new Dictionary<string, object>
        {
            ["title"] = new { type = "string" },
            ["points"] = new
            {
                type = "array",
                items = new { type = "object", additionalProperties = false, required = new[] { "text", "sources", "quote" }, properties = new { text = new { type = "string" }, sources = strings, quote = new { type = "string" } } }
            },
            ["tags"] = strings
        };
        if (kind == "workbook")
            properties["workbook"] = new { type = "object", additionalProperties = false, required = new[] { "columns", "rows" }, properties = new { columns = strings, rows = new { type = "array", items = strings } } };
        var name = kind switch { "summary" => "document_summary", "tasks" => "document_tasks", "tags" => "document_tags", "diff" => "document_comparison", "workbook" => "document_workbook", _ => "document_answer" };
        return (name, new { type = "object", additionalProperties = false, required = properties.Keys.ToArray(), properties });
    }

    /// <summary>Posts one structured request and returns the JSON the model wrote.</summary>
    private async Task<JsonElement> AskAsync(string key, string model, string instructions, string input, string name, object schema, CancellationToken ct)
    {
        // strict makes the model's JSON follow the schema; the answer itself is then read from the
        // output text.
        var body = new { model, instructions, input, text = new { format = new { type = "json_schema", name, strict = true, schema } } };
        var (response, _, _) = await SendAsync(HttpMethod.Post, "responses", key, body, model, true, ct);
        // The answer is the first output_text of any output item, whatever the item's type.
        var text = Array(response, "output").SelectMany(item => Array(item, "content"))
            .Where(content => Text(content, "type") == "output_text").Select(content => Text(content, "text")).FirstOrDefault() ?? "";
        // An empty answer becomes a JsonException, as does JSON whose root is not an object. Clone
        // is needed because the document is disposed when the method returns.
        using var answer = JsonDocument.Parse(text.Length > 0 ? text : throw new JsonException("AI 응답에 결과가 없습니다."));
        return answer.RootElement.ValueKind == JsonValueKind.Object ? answer.RootElement.Clone() : throw new JsonException("AI 응답 형식이 올바르지 않습니다.");
    }

    /// <summary>
    /// Sends one request at a time. The saved organization and project go with a request only for
    /// the key they were found with. Failures become AiRequestException.
    /// </summary>
    private async Task<(JsonElement Body, string Organization, string Project)> SendAsync(HttpMethod method, string path, string key, object? body, string model, bool scoped, CancellationToken ct)
    {
        // Read before waiting at the gate, and only for scoped calls.
        var connection = scoped ? Connection211 : null;
        // Cancelling while waiting throws before any request is made, and the gate is not released
        // because it was never taken.
        await gate.WaitAsync(ct);
        try
        {
            using var request = new HttpRequestMessage(method, Api + path);
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", key);
            if (connection?.Organization.Length > 0) request.Headers.Add("OpenAI-Organization", connection.Organization);
            if (connection?.Project.Length > 0) request.Headers.Add("OpenAI-Project", connection.Project);
            if (body is not null) request.Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
            HttpResponseMessage response;
            // ResponseHeadersRead leaves the body to be read below, where its own timeout and
            // transport errors are caught. A cancellation while ct is not cancelled is taken as
            // the client timing out and becomes AiRequestException.Timeout.
            try { response = await http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct); }
            catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw AiRequestException.Timeout(model); }
            catch (HttpRequestException error) { throw AiRequestException.Transport(model, error.Message, key); }
            using (response)
            {
                // Any non-success status is turned into an AiRequestException built from the
                // response before the body is read here.
                if (!response.IsSuccessStatusCode) throw await AiRequestException.FromResponseAsync(response, model, key, ct);
                string content;
                try { content = await response.Content.ReadAsStringAsync(ct); }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested) { throw AiRequestException.Timeout(model, response); }
                catch (Exception error) when (error is HttpRequestException or IOException) { throw AiRequestException.Transport(model, error.Message, key, response); }
                string Header(string name) => response.Headers.TryGetValues(name, out var values) ? values.FirstOrDefault() ?? "" : "";
                using var json = JsonDocument.Parse(content);
                // Clone lets the element outlive the disposed document. A missing header gives "".
                return (json.RootElement.Clone(), Header("openai-organization"), Header("openai-project"));
            }
        }
        finally { gate.Release(); }
    }
}
