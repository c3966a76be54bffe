/*
 * Stands in for the OpenAI API in AIExplorer's tests: an HttpMessageHandler that answers the two
 * endpoints the app's AiService calls, GET /v1/models and POST /v1/responses. It checks the bearer
 * key, the organization and project headers and the request shape, answers failures in OpenAI's
 * {"error":{...}} form (a wrong key gives 401 invalid_api_key, an unknown model 404
 * model_not_found), and computes every answer from the request itself: points are sentences taken
 * from the sent segments and cite their ids, tags are the most frequent words, a table lists the
 * sentences that match the request, and a file organization plan comes from the file names. No
 * language model runs here.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace OpenAiStandIn;

public sealed class OpenAiStandInHandler(string key, params string[] models) : HttpMessageHandler
{
    private sealed record Sentence(string Document, string Segment, string Label, string Text);
    private static readonly Regex Word = new(@"[\p{L}\p{N}]{2,}");
    private static readonly HashSet<string> Stop = new(StringComparer.OrdinalIgnoreCase)
    { "그리고", "하지만", "또는", "있습니다", "합니다", "입니다", "했습니다", "주세요", "the", "and", "for", "with", "this", "that", "are", "was" };

    public string Organization { get; init; } = "org-standin";
    public string Project { get; init; } = "proj-standin";
    /// <summary>The bodies of the requests received, in order.</summary>
    public List<string> Requests { get; } = [];

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
    {
        var body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
        Requests.Add(body);
        var path = request.RequestUri?.AbsolutePath ?? "";
        if (request.RequestUri?.Host != "api.openai.com")
            return Error(HttpStatusCode.NotFound, "unknown_url", "Unknown request URL: " + request.RequestUri, null);
        var bearer = request.Headers.Authorization;
        if (bearer?.Scheme != "Bearer" || bearer.Parameter != key)
            return Error(HttpStatusCode.Unauthorized, "invalid_api_key", "Incorrect API key provided: " + Mask(bearer?.Parameter) + ". You can find your API key at https://platform.openai.com/account/api-keys.", null);
        if (Header(request, "OpenAI-Organization") is { } organization && organization != Organization)
            return Error(HttpStatusCode.Unauthorized, "mismatched_organization", "OpenAI-Organization header should match organization for API key", null);
        if (Header(request, "OpenAI-Project") is { } project && project != Project)
            return Error(HttpStatusCode.Unauthorized, "mismatched_project", "OpenAI-Project header should match project for API key", null);
        if (request.Method == HttpMethod.Get && path == "/v1/models")
        {
            // The created field is always 0 in this stub, whereas the real model list gives each
            // model's creation time in Unix seconds.
            var list = Json(new { @object = "list", data = models.Select(id => new { id, @object = "model", created = 0, owned_by = "openai" }) });
            list.Headers.Add("openai-organization", Organization);
            list.Headers.Add("openai-project", Project);
            return list;
        }
        if (request.Method == HttpMethod.Post && path == "/v1/responses") return Respond(body);
        return Error(HttpStatusCode.NotFound, "unknown_url", $"Unknown request URL: {request.Method} {path}.", null);
    }

    private HttpResponseMessage Respond(string body)
    {
        JsonElement root;
        try { root = JsonDocument.Parse(body).RootElement; }
        catch (JsonException) { return Error(HttpStatusCode.BadRequest, null, "We could not parse the JSON body of your request.", null); }
        var model = Text(root, "model");
        if (model.Length == 0) return Error(HttpStatusCode.BadRequest, "missing_required_parameter", "Missing required parameter: 'model'.", "model");
        if (!models.Contains(model)) return Error(HttpStatusCode.NotFound, "model_not_found", $"The model `{model}` does not exist or you do not have access to it.", "model");
        // Only a string input passes here; the Responses API also accepts an array of input items,
        // which this stub rejects with 400 invalid_type.
        if (Get(root, "input").ValueKind != JsonValueKind.String) return Error(HttpStatusCode.BadRequest, "invalid_type", "Invalid type for 'input': expected a string.", "input");
        var format = Get(Get(root, "text"), "format");
        var name = Text(format, "name");
        // This stub accepts only a json_schema format with a name and an object schema, whereas
        // the real endpoint treats text.format as optional and also takes plain text and
        // json_object formats.
        if (Text(format, "type") != "json_schema" || name.Length == 0 || Get(format, "schema").ValueKind != JsonValueKind.Object)
            return Error(HttpStatusCode.BadRequest, "invalid_value", "Invalid 'text.format': a json_schema format needs a name and a schema.", "text.format");
        JsonElement input;
        // The input string is parsed as JSON here, and text that is not JSON yields an empty
        // element rather than an error; the real API passes input to the model as prompt text.
        try { input = JsonDocument.Parse(Text(root, "input")).RootElement; }
        catch (JsonException) { input = default; }
        var answer = name == "file_organization" ? Organize(input, Text(root, "instructions")) : Analyze(name, input);
        // The reply carries only id, object, status, model and output, whereas the real Responses
        // object also includes fields such as created_at and usage.
        return Json(new
        {
            id = "resp_" + Guid.NewGuid().ToString("N"), @object = "response", status = "completed", model,
            output = new[] { new { type = "message", role = "assistant", content = new[] { new { type = "output_text", text = JsonSerializer.Serialize(answer) } } } }
        });
    }

    /// <summary>
    /// Answers a document request by the schema's name: a summary takes the first sentence of each
    /// segment, a to-do list the sentences that ask for work, tags the most frequent words, a
    /// comparison the words the documents share and the words only one has, and any other request
    /// the sentences that share the most words with it, as a table too when one is asked for.
    /// </summary>
    private static object Analyze(string name, JsonElement input)
    {
        var documents = Array(input, "documents").ToArray();
        var names = documents.ToDictionary(d => Text(d, "id"), d => Text(d, "name"));
        var sentences = documents.SelectMany(d => Array(d, "segments").SelectMany(s =>
            Regex.Split(Text(s, "text"), @"(?<=[.!?。])\s+|\n").Select(t => t.Trim()).Where(t => t.Length > 0)
                .Select(t => new Sentence(Text(d, "id"), Text(s, "id"), Text(s, "label"), t)))).ToList();
        var frequent = Frequent(sentences.Select(s => s.Text), 5);
        var request = Text(input, "request");
        List<Sentence> chosen;
        var tags = frequent.Take(3).ToList();
        string title;
        switch (name)
        {
            case "document_summary":
                chosen = sentences.DistinctBy(s => s.Segment).Take(5).ToList();
                title = (documents.Length == 1 ? Path.GetFileNameWithoutExtension(names.Values.First()) : $"문서 {documents.Length}개") + " 요약";
                break;
            case "document_tasks":
                chosen = sentences.Where(s => Regex.IsMatch(s.Text, @"해야|하세요|해 주세요|까지|필요|요청|제출|완료|확인|검토|준비|\b(todo|must|should|due|need)\b", RegexOptions.IgnoreCase)).Take(8).ToList();
                title = $"할 일 {chosen.Count}건";
                break;
            case "document_tags":
                tags = frequent;
                chosen = frequent.Select(tag => sentences.FirstOrDefault(s => s.Text.Contains(tag, StringComparison.OrdinalIgnoreCase))).OfType<Sentence>().ToList();
                title = "추천 태그 " + string.Join(", ", tags);
                break;
            case "document_comparison":
                var words = documents.Select(d => Frequent(sentences.Where(s => s.Document == Text(d, "id")).Select(s => s.Text), 20)).ToArray();
                var shared = words.Length == 0 ? new List<string>() : words.Aggregate((a, b) => a.Intersect(b, StringComparer.OrdinalIgnoreCase).ToList()).Take(3).ToList();
                var points = shared.Select(w => Point($"모든 문서가 ‘{w}’을(를) 다룹니다.", sentences.Where(s => s.Text.Contains(w, StringComparison.OrdinalIgnoreCase)).DistinctBy(s => s.Document).ToList()))
                    .Concat(documents.Select((d, i) => (Name: Text(d, "name"), Only: words[i].Except(shared, StringComparer.OrdinalIgnoreCase).FirstOrDefault(), Id: Text(d, "id")))
                        .Where(x => x.Only is not null)
                        .Select(x => Point($"‘{x.Name}’에만 ‘{x.Only}’ 내용이 있습니다.", sentences.Where(s => s.Document == x.Id && s.Text.Contains(x.Only!, StringComparison.OrdinalIgnoreCase)).Take(1).ToList())))
                    .ToList();
                return new { title = string.Join(" · ", names.Values) + " 비교", points, tags = shared };
            default:
                var asked = Word.Matches(request).Select(m => m.Value).Where(w => !Stop.Contains(w)).ToArray();
                // A word also matches without its last letter, so "기한을" finds "기한".
                chosen = sentences.Select(s => (Sentence: s, Score: asked.Count(w => s.Text.Contains(w, StringComparison.OrdinalIgnoreCase) || w.Length >= 3 && s.Text.Contains(w[..^1], StringComparison.OrdinalIgnoreCase))))
                    .Where(x => x.Score > 0).OrderByDescending(x => x.Score).Take(5).Select(x => x.Sentence).ToList();
                title = request.Length > 40 ? request[..40] : request;
                if (name == "document_workbook")
                    return new
                    {
                        title, points = chosen.Select(s => Point(s.Text, [s])), tags,
                        workbook = new { columns = new[] { "내용", "문서", "위치" }, rows = chosen.Select(s => new[] { s.Text, names[s.Document], s.Label }) }
                    };
                break;
        }
        return new { title, points = chosen.Select(s => Point(s.Text, [s])), tags };
    }

    private static object Point(string text, List<Sentence> sources) =>
        new { text, sources = sources.Select(s => s.Segment), quote = sources.FirstOrDefault()?.Text ?? "" };

    /// <summary>
    /// Plans each file from its name: an existing folder whose name the file name contains, else
    /// the words of the name that are not numbers, one folder level each, as many as the
    /// instructions allow ("N단계 이하"), else the extension.
    /// </summary>
    private static object Organize(JsonElement input, string instructions)
    {
        var folders = Array(input, "folders").Select(f => f.GetString() ?? "").Where(f => f.Length > 0).ToArray();
        var depth = Regex.Match(instructions, @"(\d+)단계 이하") is { Success: true } allowed ? int.Parse(allowed.Groups[1].Value) : 1;
        return new
        {
            items = Array(input, "files").Select(file =>
            {
                var stem = Path.GetFileNameWithoutExtension(Text(file, "Name"));
                var words = Regex.Split(stem, @"[\s_\-.()\[\]]+").Where(w => w.Length > 0 && !Regex.IsMatch(w, @"^\d+$")).ToArray();
                var existing = folders.FirstOrDefault(f => stem.Contains(f, StringComparison.OrdinalIgnoreCase));
                var folder = existing ?? (words.Length > 0 ? string.Join("/", words.Take(depth)) : Text(file, "Extension").TrimStart('.').ToUpperInvariant());
                var body = Frequent([Text(file, "Body")], 1);
                return new
                {
                    id = Text(file, "Id"),
                    folder,
                    title = words.Length > 0 ? string.Join(" ", words) : stem,
                    reason = existing is not null ? $"기존 폴더 ‘{existing}’와 이름이 맞습니다." : $"파일 이름의 ‘{folder}’에 따라 분류했습니다.",
                    tags = new[] { folder }.Concat(body).Distinct().ToArray()
                };
            }).ToArray()
        };
    }

    private static List<string> Frequent(IEnumerable<string> texts, int count) => texts
        .SelectMany(t => Word.Matches(t).Select(m => m.Value))
        .Where(w => !Stop.Contains(w) && !Regex.IsMatch(w, @"^\d+$"))
        .GroupBy(w => w, StringComparer.OrdinalIgnoreCase)
        .OrderByDescending(g => g.Count()).ThenBy(g => g.Key, StringComparer.Ordinal)
        .Take(count).Select(g => g.Key).ToList();

    private static string Mask(string? value) => value is null ? "(none)" : value.Length <= 8 ? "****" : value[..3] + new string('*', 8) + value[^4..];
    private static string? Header(HttpRequestMessage request, string name) => request.Headers.TryGetValues(name, out var values) ? values.First() : null;
    private static JsonElement Get(JsonElement element, string name) => element.ValueKind == JsonValueKind.Object && element.TryGetProperty(name, out var value) ? value : default;
    private static string Text(JsonElement element, string name) => Get(element, name) is { ValueKind: JsonValueKind.String } value ? value.GetString()! : "";
    private static IEnumerable<JsonElement> Array(JsonElement element, string name) => Get(element, name) is { ValueKind: JsonValueKind.Array } array ? array.EnumerateArray() : [];

    private static HttpResponseMessage Json(object value) =>
        new(HttpStatusCode.OK) { Content = new StringContent(JsonSerializer.Serialize(value), Encoding.UTF8, "application/json") };

    private static HttpResponseMessage Error(HttpStatusCode status, string? code, string message, string? param) =>
        new(status) { Content = new StringContent(JsonSerializer.Serialize(new { error = new { message, type = "invalid_request_error", param, code } }), Encoding.UTF8, "application/json") };
}
