/*
 * Holds a saved AI-service connection: a key fingerprint, its models, and the times it was last
 * checked.
 */

namespace AIExplorer.Services;

public sealed class AiConnection
{
    /// <summary>
    /// Empty parts are dropped, so only the first label always appears.
    /// </summary>
    public string Identity => string.Join(" · ", new[]
    {
        Alias.Length > 0 ? "연결 이름: " + Alias : "저장된 API 연결",
        Organization.Length > 0 ? "조직 " + Organization : "",
        Project.Length > 0 ? "프로젝트 " + Project : ""
    }.Where(part => part.Length > 0));
    public string KeyFingerprint { get; set; } = "";
    public string Organization { get; set; } = "";
    public string Project { get; set; } = "";
    public string Alias { get; set; } = "";
    public List<string> Models { get; set; } = [];
    public DateTime CheckedUtc { get; set; }
    public DateTime? FailedCheckUtc { get; set; }
    /// <summary>
    /// A null FailedCheckUtc compares false, so an unchecked connection or a failure later than the
    /// last success needs checking.
    /// </summary>
    internal bool NeedsVerification => CheckedUtc == default || FailedCheckUtc > CheckedUtc;
}
