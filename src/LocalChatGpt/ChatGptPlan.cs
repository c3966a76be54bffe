/*
 * Keeps this app's ChatGPT plan connection state: the saved accounts, the active one, a sign-in
 * registration that was started but not finished, and the model chosen for each account. The state
 * is one JSON object encrypted for the current Windows user in ChatGptPlan/chatgpt-plan.bin and is
 * read again on every access, so another window's change shows at once.
 * Stand-in: the ChatGPT sign-in service itself (browser sign-in, plan consent, model catalog,
 * remote logout) is not part of this build; those calls refuse with a Failure that says so.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace LocalChatGpt;

public sealed class ChatGptPlan
{
    public sealed record Model(string Slug, string Label);
    public sealed record AccountInfo(string Id, string Label);
    public sealed record SignInResult(string? Account, bool PlanEnabled);
    public sealed class Failure(string code, string message, string resolution) : Exception(message)
    {
        public string Code { get; } = code;
        public string Resolution { get; } = resolution;
    }

    private sealed class Profile
    {
        public string Client { get; set; } = "";
        public string Subject { get; set; } = "";
        public string Label { get; set; } = "";
        public string IdToken { get; set; } = "";
        public string Access { get; set; } = "";
        public string Refresh { get; set; } = "";
        public DateTimeOffset Expiry { get; set; }
    }

    private sealed class State
    {
        public string Host { get; set; } = "urn:uuid:" + Guid.NewGuid();
        public string? Active { get; set; }
        public List<Profile> Profiles { get; set; } = [];
        public string? PendingClient { get; set; }
        public Dictionary<string, string> Models { get; set; } = [];
    }

    private readonly string file;

    public ChatGptPlan(string folder) => file = Path.Combine(folder, "chatgpt-plan.bin");

    public string? ActiveId => Read().Active;
    /// <summary>The active account's name while it holds an unexpired plan token.</summary>
    public string? Account => Active() is { Access.Length: > 0 } p && p.Expiry > DateTimeOffset.UtcNow ? p.Label : null;
    /// <summary>The active account's name when it is signed in but has no plan permission.</summary>
    public string? AccountWithoutPlan => Active() is { Access.Length: 0, IdToken.Length: > 0 } p ? p.Label : null;
    public IReadOnlyList<AccountInfo> Accounts => Read().Profiles.Select(p => new AccountInfo(p.Client, p.Label.Length > 0 ? p.Label : p.Client)).ToArray();
    public bool HasPendingRegistration => Read().PendingClient is not null;

    public Task SelectAsync(string? account)
    {
        var state = Read();
        if (account is not null && state.Profiles.All(p => p.Client != account))
            throw new InvalidOperationException("저장된 ChatGPT 계정을 찾을 수 없습니다.");
        state.Active = account;
        Write(state);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Forgets the active account in this app. Returns false because the connection on the ChatGPT
    /// side cannot be revoked from this build.
    /// </summary>
    public Task<bool> DisconnectAsync(CancellationToken token)
    {
        var state = Read();
        state.Profiles.RemoveAll(p => p.Client == state.Active);
        state.Active = null;
        Write(state);
        return Task.FromResult(false);
    }

    public Task<SignInResult?> SignInAsync(string? account, CancellationToken token, bool consent, bool newConnection) =>
        throw Unavailable();

    public Task<IReadOnlyList<Model>> ModelsAsync(CancellationToken token, string account) => throw Unavailable();

    public string? ReadModel(string account) => Read().Models.GetValueOrDefault(account);

    public void SaveModel(string account, string model)
    {
        var state = Read();
        if (model.Length == 0) state.Models.Remove(account); else state.Models[account] = model;
        Write(state);
    }

    private static Failure Unavailable() => new("chatgpt_unavailable",
        "이 빌드에서는 ChatGPT 계정 연결을 사용할 수 없습니다.", "AI 연결 설정에서 OpenAI API 키를 연결해 주세요.");

    private Profile? Active()
    {
        var state = Read();
        return state.Profiles.FirstOrDefault(p => p.Client == state.Active);
    }

    /// <summary>A file that does not decrypt for this user is reported as InvalidOperationException.</summary>
    private State Read()
    {
        if (!File.Exists(file)) return new();
        try { return JsonSerializer.Deserialize<State>(ProtectedData.Unprotect(File.ReadAllBytes(file), null, DataProtectionScope.CurrentUser)) ?? new(); }
        catch (CryptographicException error) { throw new InvalidOperationException("저장된 ChatGPT 연결을 읽을 수 없습니다.", error); }
    }

    private void Write(State state)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        string temp = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllBytes(temp, ProtectedData.Protect(JsonSerializer.SerializeToUtf8Bytes(state), null, DataProtectionScope.CurrentUser));
        File.Move(temp, file, overwrite: true);
    }
}
