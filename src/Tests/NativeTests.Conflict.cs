/*
 * Fakes HTTP handlers and platform interfaces for the native tests. Three handlers capture the
 * outgoing request and answer with a completed response envelope whose output_text holds a JSON
 * string, so code under test must parse nested JSON twice. One handler returns whatever a supplied
 * factory builds, and one content type fails when its body is read. An in-memory store mimics a
 * backslash-separated key tree, and a foreground fake steers window activation through public
 * flags. Each fake keeps its state on the instance, so a test reads its fields after making its
 * call.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows;
using AIExplorer.Interop;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public static partial class NativeTests
{
    private sealed partial class OrganizationMock : HttpMessageHandler
    {
        /// <summary>
        /// Holds the last raw request body for the test to inspect; each call overwrites it.
        /// </summary>
        public string Body = "";
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Content is dereferenced with !, so a request without content throws a
            // NullReferenceException here.
            Body = await request.Content!.ReadAsStringAsync(token);
            using var outer = JsonDocument.Parse(Body);
            // The "input" property is itself a JSON string, so it is parsed a second time. It must
            // contain a "files" array whose items carry an "Id" string.
            using var input = JsonDocument.Parse(outer.RootElement.GetProperty("input").GetString()!);
            // One item per input file, echoing its Id. When InvalidPath is set, every folder
            // becomes a parent-escaping relative path; otherwise it is a fixed folder name.
            // Example: Id "a" yields title "새이름_a".
            var files = JsonSerializer.Serialize(new
            {
                items = input.RootElement.GetProperty("files").EnumerateArray().Select(item => new
                {
                    id = item.GetProperty("Id").GetString(),
                    folder = InvalidPath ? "../탈출" : "분류",
                    title = "새이름_" + item.GetProperty("Id").GetString(),
                    reason = "검증용 분류",
                    tags = new[] { "검토" }
                }).ToArray()
            });
            // The sorted result is serialized to text and nested as output_text inside
            // status/output/content, the shape the client reads.
            var bodyJson = JsonSerializer.Serialize(new { status = "completed", output = new[] { new { type = "message", content = new[] { new { type = "output_text", text = files } } } } });
            return new(HttpStatusCode.OK) { Content = new StringContent(bodyJson, Encoding.UTF8, "application/json") };
        }
    }

    /// <summary>
    /// Records the request fields of the last call and always returns the same workbook of two
    /// columns and two rows.
    /// </summary>
    private sealed class FolderWorkbookApiFixture : HttpMessageHandler
    {
        internal int Calls { get; private set; }
        internal string Input { get; private set; } = "";
        internal string Instructions { get; private set; } = "";
        internal string Schema { get; private set; } = "";

        protected override async Task<HttpResponseMessage> SendAsync(
            HttpRequestMessage request,
            CancellationToken cancellationToken)
        {
            // Calls is counted before parsing, so it includes sends whose body later fails to
            // parse.
            Calls++;
            using var payload = JsonDocument.Parse(await request.Content!.ReadAsStringAsync(cancellationToken));
            var root = payload.RootElement;
            Input = root.GetProperty("input").GetString() ?? "";
            Instructions = root.GetProperty("instructions").GetString() ?? "";
            // Schema comes from text.format.name. A request lacking any of these properties throws
            // KeyNotFoundException.
            Schema = root.GetProperty("text").GetProperty("format").GetProperty("name").GetString() ?? "";
            var output = """
            {"title":"가상 검증 목록","points":[],"tags":[],"workbook":{"columns":["항목","근거 구분"],
            "rows":[["승인 후 연결","문서 확인"],["새 세션 재시도","합성 예시"]]}}
            """;
            // Unlike the other mocks, this output entry has no type field, so the reader must find
            // output_text without relying on type "message".
            var body = JsonSerializer.Serialize(new { status = "completed", output = new[]
            {
                new { content = new[] { new { type = "output_text", text = output } } }
            } });
            return new HttpResponseMessage(HttpStatusCode.OK)
            {
                Content = new StringContent(body, Encoding.UTF8, "application/json")
            };
        }
    }

    /// <summary>
    /// Content whose body read always fails with TaskCanceledException. This simulates a timeout
    /// after the response arrived, not during the send.
    /// </summary>
    private sealed class ApiBodyTimeoutContent : HttpContent
    {
        protected override Task SerializeToStreamAsync(Stream stream, TransportContext? context) =>
            Task.FromException(new TaskCanceledException("mock body timeout"));

        /// <summary>
        /// Returning false reports an unknown length, so no Content-Length is computed and the
        /// failure surfaces only when the body is serialized.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = 0;
            return false;
        }
    }

    /// <summary>
    /// Delegates the reply to a factory, so tests can return any status or content, such as error
    /// codes or the timeout content.
    /// </summary>
    private sealed class ApiErrorHandler(Func<HttpRequestMessage, HttpResponseMessage> factory) : HttpMessageHandler
    {
        public int Calls { get; private set; }
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Cancellation is checked before counting, so a cancelled request leaves Calls
            // unchanged.
            cancellationToken.ThrowIfCancellationRequested();
            Calls++;
            // Assert fails the test when the request targets any other host.
            Assert(request.RequestUri?.Host == "api.openai.com", "모의 HTTP 대상만 사용");
            return Task.FromResult(factory(request));
        }
    }

    private sealed class MockAi : HttpMessageHandler
    {
        public bool Called; public string Body = "";
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token)
        {
            // Called is set before the address assertion, so it is true even when that check
            // fails.
            Called = true; Assert(request.RequestUri!.AbsoluteUri == "https://api.openai.com/v1/responses", "공식 주소");
            Body = await request.Content!.ReadAsStringAsync(token);
            // The reply is a single summary point whose sources reference "D0_S1" and whose quote
            // equals its text. This lets tests check that cited quotes match source segments.
            var bodyJson = JsonSerializer.Serialize(new
            {
                status="completed",
                output=new[]{new
                {
                    type="message",
                    content=new[]{new{type="output_text",text=JsonSerializer.Serialize(new
                    {
                        title="회의 요약",
                        points=new[]{new
                        {
                            text="출시일은 12월 4일입니다.",
                            sources=new[]{"D0_S1"},
                            quote="출시일은 12월 4일입니다."
                        }},
                        tags=new[]{"일정"}
                    })}}
                }}
            });
            return new(HttpStatusCode.OK){Content=new StringContent(bodyJson,Encoding.UTF8,"application/json")};
        }
    }

    /// <summary>
    /// In-memory key tree standing in for the association store; paths and value names are compared
    /// ignoring case.
    /// </summary>
    private sealed class MemoryAssociations : IAssociationStore
    {
        /// <summary>
        /// BeforeSet runs before any key is created, so a test can throw from it to simulate a
        /// write failure that leaves the tree unchanged.
        /// </summary>
        public Action<string, string, AssociationValue>? BeforeSet;
        public readonly Dictionary<string, Dictionary<string, AssociationValue>> Keys = new(StringComparer.OrdinalIgnoreCase);
        public bool KeyExists(string path) => Keys.ContainsKey(path);
        public AssociationValue? Get(string path, string name) =>
            Keys.TryGetValue(path, out var values) && values.TryGetValue(name, out var value) ? value : null;
        public void Set(string path, string name, AssociationValue value)
        {
            BeforeSet?.Invoke(path, name, value);
            // Creates every ancestor by trimming at the last backslash: "A\B\C" ensures "A\B\C",
            // "A\B" and "A" exist. Existing keys keep their values.
            for (var item = path; item is not null; item = item.Contains('\\') ? item[..item.LastIndexOf('\\')] : null)
                if (!Keys.ContainsKey(item)) Keys[item] = new(StringComparer.OrdinalIgnoreCase);
            Keys[path][name] = value;
        }
        public void DeleteValue(string path, string name)
        {
            if (Keys.TryGetValue(path, out var values)) values.Remove(name);
        }
        /// <summary>
        /// Removes the key only when it has no values and no subkeys; otherwise it silently does
        /// nothing.
        /// </summary>
        public void TryRemoveEmptyKey(string path)
        {
            if (!Keys.TryGetValue(path, out var values) || values.Count != 0 ||
                Keys.Keys.Any(k => k.StartsWith(path + '\\', StringComparison.OrdinalIgnoreCase))) return;
            Keys.Remove(path);
        }
        public bool TryRemoveOwnedVerb(string path, string command)
        {
            // The verb is removed only if its command default value equals the given command
            // exactly (ordinal comparison).
            if (Get(path + @"\command", "")?.AsText() != command) return false;
            // Any subkey other than command blocks removal, so verbs extended with other subkeys
            // survive.
            if (Keys.Keys.Any(k => k.StartsWith(path + '\\', StringComparison.OrdinalIgnoreCase) &&
                !k.Equals(path + @"\command", StringComparison.OrdinalIgnoreCase))) return false;
            // Only the default value, MUIVerb, Icon and MultiSelectModel may sit on the verb key;
            // any extra value makes removal fail.
            if (Keys[path].Keys.Any(name => !new[] { "", "MUIVerb", "Icon", "MultiSelectModel" }.Contains(name, StringComparer.OrdinalIgnoreCase))) return false;
            Keys.Remove(path + @"\command");
            Keys.Remove(path);
            return true;
        }
    }

    /// <summary>
    /// Windows map to fixed process ids: the owner to 10, 2 to 20, 3 to 30 and 4 to 20. Window 4 is
    /// treated as owned by window 2. Flags let tests deny activation, keep the foreground unchanged
    /// or fail observation.
    /// </summary>
    private sealed class ForegroundFake : IForegroundPlatform
    {
        private readonly Dictionary<nint, uint> processes = new();
        private readonly List<Action<nint>> observers = new();
        public readonly HashSet<nint> Minimized = new();
        public readonly List<uint> Allowed = new();
        public nint Owner;
        public nint Foreground { get; private set; }
        public uint UnknownProcess;
        public bool DenyActivation, KeepForeground, FailObservation;
        public int Restores, Activations;
        public int Observers => observers.Count;
        public static ForegroundFake Create(nint owner = default)
        {
            // A zero owner defaults to window 1. Foreground starts on the owner.
            if (owner == 0) owner = new(1);
            return new() { Owner = owner, Foreground = owner,
                processes = { [owner] = 10, [new(2)] = 20, [new(3)] = 30, [new(4)] = 20 } };
        }
        /// <summary>
        /// Observers are notified from a snapshot, so a callback may dispose its subscription
        /// during invocation.
        /// </summary>
        public void ChangeForeground(nint value) { Foreground = value; foreach (var item in observers.ToArray()) item(value); }
        /// <summary>
        /// Unlisted windows report UnknownProcess, which defaults to 0.
        /// </summary>
        public uint ProcessOf(nint window) => processes.TryGetValue(window, out var process) ? process : UnknownProcess;
        /// <summary>
        /// Window 4 resolves to 2. The owner, and any unlisted window when UnknownProcess is
        /// nonzero, resolve to the owner. Any other window is its own root.
        /// </summary>
        public nint RootOwner(nint window) => window == new nint(4) ? new nint(2) : window == Owner || !processes.ContainsKey(window) && UnknownProcess != 0 ? Owner : window;
        /// <summary>
        /// A nonzero UnknownProcess makes every nonzero handle count as a live window.
        /// </summary>
        public bool IsWindow(nint window) => window != 0 && (processes.ContainsKey(window) || UnknownProcess != 0);
        public bool IsMinimized(nint window) => Minimized.Contains(window);
        public void Restore(nint window) { Restores++; Minimized.Remove(window); }
        public void Allow(uint process) => Allowed.Add(process);
        /// <summary>
        /// Activations counts every attempt, including denied ones. With KeepForeground set, the
        /// call reports success but the foreground does not move.
        /// </summary>
        public bool Activate(nint window)
        {
            Activations++;
            if (DenyActivation) return false;
            if (!KeepForeground) ChangeForeground(window);
            return true;
        }
        /// <summary>
        /// A foreground on window 4 counts as belonging to window 2, matching RootOwner.
        /// </summary>
        public bool ForegroundBelongsTo(nint window) => Foreground == window || (Foreground == new nint(4) && window == new nint(2));
        /// <summary>
        /// Window 4 is skipped, so a lookup for process 20 finds window 2; with no match the result
        /// is 0.
        /// </summary>
        public nint FindProcessWindow(uint process) => processes.FirstOrDefault(x => x.Value == process && x.Key != new nint(4)).Key;
        public IDisposable Observe(Action<nint> changed)
        {
            // Throws before registering, so a failed Observe leaves Observers unchanged.
            if (FailObservation) throw new InvalidOperationException("synthetic observer failure");
            observers.Add(changed);
            return new Callback029(() => observers.Remove(changed));
        }
        private sealed class Callback029(Action action) : IDisposable
        {
            /// <summary>
            /// Interlocked.Exchange clears the action, so a second Dispose does nothing.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref action, null)?.Invoke();
        }
    }
}
