/*
 * Turns a failed AI API reply into one structured exception. FromResponseAsync reads at most 64
 * KiB of the body and takes error code, type, param and message from a JSON "error" object. It
 * also collects the request id, Retry-After and rate-limit headers, then picks a single failure
 * kind, checking specific error codes before HTTP status. All server text and the model name pass
 * through Safe, which masks the key and token-like strings and shortens long text. The private
 * constructor builds a copyable Details report from every field, and Transport and Timeout build
 * failures for requests that never produced a body to classify.
 */
using System.Net.Http;
using System.Text.Json;

namespace AIExplorer.Services;

/// <summary>
/// Structured OpenAI API failure.
/// </summary>
public sealed class AiRequestException : Exception
{
    /// <summary>
    /// Help pages attached as AiErrorLink entries; each failure branch picks the pages that match
    /// its kind.
    /// </summary>
    const string Billing = "https://platform.openai.com/settings/organization/billing";
    const string Limits = "https://platform.openai.com/settings/organization/limits";
    const string Projects = "https://platform.openai.com/settings/organization/projects";
    const string RateGuide = "https://developers.openai.com/api/docs/guides/rate-limits";
    const string Models = "https://developers.openai.com/api/docs/models";
    const string ErrorGuide = "https://developers.openai.com/api/docs/guides/error-codes";
    const string Access = "https://platform.openai.com/settings/organization";

    public AiFailureKind Kind { get; }
    public string Title { get; }
    public string Reason { get; }
    public string NextAction { get; }
    public int? StatusCode { get; }
    public string ErrorCode { get; }
    public string ErrorType { get; }
    public string ProviderMessage { get; }
    public string Parameter { get; }
    public string Model { get; }
    public string RequestId { get; }
    /// <summary>
    /// Masked raw header text, empty when the header is absent; RetryDelay holds the parsed wait.
    /// </summary>
    public string RetryAfter { get; }
    public TimeSpan? RetryDelay { get; }
    /// <summary>
    /// True only for RateLimit, Server, Network and Timeout failures; every other branch passes
    /// false.
    /// </summary>
    public bool CanRetry { get; }
    public bool IsKeyIssue => Kind == AiFailureKind.Authentication;
    public IReadOnlyList<AiErrorLink> HelpLinks { get; }
    /// <summary>
    /// Multi-line diagnostic report built once in the constructor, meant to be copied whole for
    /// support.
    /// </summary>
    public string Details { get; }

    /// <summary>
    /// The base Message is title, reason and action joined by newlines; headers are preformatted
    /// "name: value" lines that go into Details unchanged.
    /// </summary>
    AiRequestException(AiFailureKind kind, string title, string reason, string action, int? status,
        string code, string type, string message, string parameter, string model,
        string requestId, string retryAfter, TimeSpan? retryDelay, bool retry,
        IReadOnlyList<AiErrorLink> links, IReadOnlyList<string>? headers = null) : base(title + "\n" + reason + "\n" + action)
    {
        Kind = kind;
        Title = title;
        Reason = reason;
        NextAction = action;
        StatusCode = status;
        ErrorCode = code;
        ErrorType = type;
        ProviderMessage = message;
        Parameter = parameter;
        Model = model;
        RequestId = requestId;
        RetryAfter = retryAfter;
        RetryDelay = retryDelay;
        CanRetry = retry;
        HelpLinks = links;
        var details = new System.Text.StringBuilder("AI탐색기 · OpenAI API 오류 진단\n");
        // Records when the exception was built, not when the server replied, in invariant
        // round-trip format so the report reads the same under any UI culture.
        details.AppendLine("시각 (UTC): " + DateTimeOffset.UtcNow.ToString("O", System.Globalization.CultureInfo.InvariantCulture));
        details.AppendLine("HTTP: " + (status.HasValue ? status.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : "응답 없음"));
        details.AppendLine("model: " + Display(model));
        details.AppendLine("error.code: " + Display(code));
        details.AppendLine("error.type: " + Display(type));
        details.AppendLine("error.param: " + Display(parameter));
        details.AppendLine("x-request-id: " + Display(requestId));
        details.AppendLine("Retry-After: " + Display(retryAfter));
        // Rounds up so the shown wait is never shorter than the server's, e.g. 1.2 s is shown as
        // 2.
        if (retryDelay.HasValue) details.AppendLine("서버 최소 대기: " + Math.Ceiling(retryDelay.Value.TotalSeconds).ToString("N0", System.Globalization.CultureInfo.InvariantCulture) + "초");
        if (headers != null) foreach (var header in headers) details.AppendLine(header);
        details.AppendLine("\n서버 오류 메시지:\n" + Display(message));
        details.AppendLine("\n판정: " + title + "\n" + reason + "\n다음 조치: " + action);
        foreach (var link in links) details.AppendLine(link.Title + ": " + link.Url);
        Details = details.ToString();
    }

    /// <summary>
    /// Blank or null values get a placeholder so no report line ends empty.
    /// </summary>
    static string Display(string? value) => string.IsNullOrWhiteSpace(value) ? "제공되지 않음" : value;

    /// <summary>
    /// Masks in a fixed order: the exact key first, then Bearer tokens, then sk- strings with at
    /// least six more characters, then "api_key=" or "authorization:" pairs, keeping the matched
    /// label through $1. For example, "Authorization: abc123" becomes "Authorization=[숨김]". Control
    /// and Unicode format characters then become spaces. Text longer than max is cut to max
    /// characters plus "…", so 1600 characters with max 1500 yields 1501.
    /// </summary>
    static string Safe(string? value, string? key, int max = 1500)
    {
        value ??= "";
        // Skipped for a null or empty key, because replacing an empty string would throw.
        if (!string.IsNullOrEmpty(key)) value = value.Replace(key, "[API 키 숨김]", StringComparison.Ordinal);
        value = System.Text.RegularExpressions.Regex.Replace(value, @"(?i)\bBearer\s+[A-Za-z0-9._~+/=\-]+", "Bearer [숨김]");
        value = System.Text.RegularExpressions.Regex.Replace(value, @"(?i)\bsk-[A-Za-z0-9_\-]{6,}", "[API 키 숨김]");
        value = System.Text.RegularExpressions.Regex.Replace(value, @"(?i)\b(api[_ -]?key|authorization)\s*[:=]\s*[^\s,;]+", "$1=[숨김]");
        // Format characters include zero-width and text-direction marks that could hide or reorder
        // text in the UI.
        value = new string(value.Select(c => char.IsControl(c) || System.Globalization.CharUnicodeInfo.GetUnicodeCategory(c) == System.Globalization.UnicodeCategory.Format ? ' ' : c).ToArray());
        return value.Length <= max ? value : value[..max] + "…";
    }

    /// <summary>
    /// The key is used only for masking; the response content stream is read here and disposed.
    /// </summary>
    public static async Task<AiRequestException> FromResponseAsync(HttpResponseMessage response, string model,
        string? key = null, CancellationToken cancellation = default)
    {
        // The default message stays when the body is not JSON, has no error object, or has an
        // empty message.
        var code = ""; var type = ""; var message = "서버가 구조화된 오류 메시지를 제공하지 않았습니다."; var parameter = "";
        using (var input = await response.Content.ReadAsStreamAsync(cancellation))
        using (var memory = new System.IO.MemoryStream())
        {
            var buffer = new byte[4096];
            // Each read asks for at most the remaining room, so the buffer never exceeds 65536
            // bytes. At 63488 bytes, for example, the next read asks for 2048. A body cut off at
            // the cap usually fails to parse and keeps the defaults.
            while (memory.Length < 65536)
            {
                var read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, 65536 - memory.Length)), cancellation);
                if (read == 0) break;
                memory.Write(buffer, 0, read);
            }
            try
            {
                // The root must be an object with an object-valued "error"; any other JSON shape
                // is ignored.
                using var body = JsonDocument.Parse(memory.ToArray());
                if (body.RootElement.ValueKind == JsonValueKind.Object &&
                    body.RootElement.TryGetProperty("error", out var error) &&
                    error.ValueKind == JsonValueKind.Object)
                {
                    // Code, type and param are capped at 160 characters, while the message uses
                    // Safe's default of 1500.
                    code = Safe(String(error, "code"), key, 160);
                    type = Safe(String(error, "type"), key, 160);
                    parameter = Safe(String(error, "param"), key, 160);
                    var serverMessage = String(error, "message");
                    if (serverMessage.Length > 0) message = Safe(serverMessage, key);
                }
            }
            catch (JsonException) { }
        }

        var requestId = Header(response, "x-request-id", key);
        var retryAfter = Header(response, "Retry-After", key);
        TimeSpan? retryDelay = null;
        // Retry-After may be delta seconds or an HTTP date. A date already in the past gives a
        // zero delay rather than a negative one.
        if (System.Net.Http.Headers.RetryConditionHeaderValue.TryParse(retryAfter, out var retry) &&
            retry?.Delta is { } deltaDelay && deltaDelay >= TimeSpan.Zero) retryDelay = deltaDelay;
        else if (retry?.Date is { } date) retryDelay = date > DateTimeOffset.UtcNow ? date - DateTimeOffset.UtcNow : TimeSpan.Zero;
        // Fallback for a plain number the header parser did not accept, such as a fractional
        // value. The upper bound keeps TimeSpan.FromSeconds from overflowing.
        if (!retryDelay.HasValue && double.TryParse(retryAfter, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out var seconds) && double.IsFinite(seconds) &&
            seconds >= 0 && seconds < TimeSpan.MaxValue.TotalSeconds - 1) retryDelay = TimeSpan.FromSeconds(seconds);
        // Only rate-limit headers present on the reply are listed, in this fixed order, and each
        // is masked by Header.
        var rateHeaders = new List<string>();
        foreach (var name in new[] { "x-ratelimit-limit-requests", "x-ratelimit-limit-tokens",
            "x-ratelimit-remaining-requests", "x-ratelimit-remaining-tokens",
            "x-ratelimit-reset-requests", "x-ratelimit-reset-tokens",
            "x-ratelimit-limit-project-tokens", "x-ratelimit-remaining-project-tokens",
            "x-ratelimit-reset-project-tokens" })
        {
            var value = Header(response, name, key);
            if (value.Length > 0) rateHeaders.Add(name + ": " + value);
        }
        var status = (int)response.StatusCode;
        // Lower-cased so the code and type match regardless of case; the original casing is kept
        // for display.
        var c = code.ToLowerInvariant();
        var t = type.ToLowerInvariant();

        bool retryAllowed = false;

        // Branch order decides the result: code-based checks come before status checks. A 429
        // carrying this code therefore reports Credits, not a rate limit, and a 401 with a quota
        // code reports Quota.
        if (c == "credit_balance_exhausted")
        {
            return new AiRequestException(AiFailureKind.Credits, "API 크레딧 잔액이 소진되었습니다",
                "OpenAI가 현재 조직의 선불 API 크레딧 부족을 알렸습니다.",
                "결제 설정에서 API 크레딧 잔액과 결제 상태를 확인해 주세요. 잔액을 보충한 뒤 다시 실행하세요. ChatGPT 구독과 API 결제는 별도입니다.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                false, new[] { new AiErrorLink("API 결제·크레딧 확인", Billing) }, rateHeaders);
        }
        // One branch covers three codes; the project flag picks the Projects link, and the other
        // two codes get Limits.
        if (c is "organization_spend_limit_exceeded" or "project_spend_limit_exceeded" or "organization_usage_limit_exceeded")
        {
            var project = c == "project_spend_limit_exceeded";
            var usageLimit = c == "organization_usage_limit_exceeded";
            return new AiRequestException(project ? AiFailureKind.ProjectSpendLimit : usageLimit ? AiFailureKind.UsageLimit : AiFailureKind.OrganizationSpendLimit,
                project ? "프로젝트 API 지출 한도에 도달했습니다" : usageLimit ? "조직 API 사용 한도에 도달했습니다" : "조직 API 지출 한도에 도달했습니다",
                usageLimit ? "OpenAI가 조직에 부여한 사용 한도에 도달했습니다." : "현재 " + (project ? "프로젝트" : "조직") + "에 설정된 API 월간 지출 한도가 요청을 차단했습니다.",
                usageLimit ? "조직 관리자에게 사용 한도 상향을 요청하거나 OpenAI 지원에 문의해 주세요. 즉시 재시도해도 한도가 해제되지 않습니다."
                           : "관리자가 해당 " + (project ? "프로젝트" : "조직") + "의 Limits 설정을 확인해 한도를 조정하거나 다음 한도 갱신까지 기다려야 합니다.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                false, new[] { new AiErrorLink(project ? "프로젝트 설정 확인" : "조직 한도 확인", project ? Projects : Limits) }, rateHeaders);
        }
        // With no code, it falls back to the error type, or to a 429 whose message mentions
        // "current quota". A plain 429 without any of these falls through to the last branch.
        if (c is "insufficient_quota" or "usage_limit_exceeded" ||
            (c.Length == 0 && (t == "insufficient_quota" || (status == 429 && message.Contains("current quota", StringComparison.OrdinalIgnoreCase)))))
        {
            return new AiRequestException(AiFailureKind.Quota, "API 잔액 또는 사용 한도를 확인해 주세요",
                "OpenAI가 API 할당량 부족을 알렸습니다. 이 응답만으로 크레딧 잔액과 지출 한도 중 어느 항목인지 확정할 수 없습니다.",
                "등록한 키가 속한 조직·프로젝트의 API 결제 잔액과 Limits를 확인해 주세요. 이 오류는 반복 요청이나 잠시 기다리는 것만으로 해결되지 않습니다. ChatGPT 구독과 API 결제는 별도입니다.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                false, new[] { new AiErrorLink("API 결제·크레딧 확인", Billing), new AiErrorLink("조직 사용 한도 확인", Limits) }, rateHeaders);
        }
        // Matched by code or type whatever the status, and retryable. The server's wait, when
        // known, is placed before the generic advice.
        if (c is "rate_limit_exceeded" or "slow_down" || t is "rate_limit_error" or "rate_limit_exceeded")
        {
            return new AiRequestException(AiFailureKind.RateLimit,
                c == "slow_down" ? "AI 요청 속도가 너무 빠르게 증가했습니다" : "일시적인 API 요청 제한입니다",
                "짧은 시간에 보낸 요청 수 또는 토큰 사용량이 현재 허용 범위를 넘었습니다.",
                WaitText(retryDelay) + "동시에 실행하는 AI 작업과 선택 문서 수를 줄이고, 요청 사이의 간격을 늘려 주세요.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                true, new[] { new AiErrorLink("요청 제한·대기 시간 안내", RateGuide), new AiErrorLink("현재 API 제한 확인", Limits) }, rateHeaders);
        }
        // Any 401 lands here even without a code; this is the only branch where IsKeyIssue is
        // true.
        if (status == 401 || c == "invalid_api_key")
        {
            return new AiRequestException(AiFailureKind.Authentication, "API 인증에 실패했습니다",
                c == "invalid_api_key" ? "등록한 API 키를 OpenAI가 유효한 키로 확인하지 못했습니다." : "현재 키 또는 조직·프로젝트·접속 IP의 인증 조건이 맞지 않습니다.",
                "AI 키 관리에서 현재 사용자의 키를 확인해 주세요. 키의 삭제·만료 여부와 소속 조직·프로젝트, IP 허용 목록을 확인하세요.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                false, new[] { new AiErrorLink("OpenAI 조직·프로젝트 설정", Access) }, rateHeaders);
        }
        // Every 404 is treated as a missing model, whatever the code says.
        if (c == "model_not_found" || status == 404)
        {
            return new AiRequestException(AiFailureKind.ModelNotFound, "AI 모델을 찾거나 사용할 수 없습니다",
                "설정된 모델이 없거나 현재 키의 프로젝트에 해당 모델을 사용할 권한이 없습니다.",
                "AI 설정의 모델 이름을 확인하고 해당 프로젝트의 모델 접근 권한과 지원 API를 확인해 주세요.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                false, new[] { new AiErrorLink("모델 이름·지원 기능 확인", Models), new AiErrorLink("프로젝트 권한 확인", Projects) }, rateHeaders);
        }
        if (status == 403)
        {
            return new AiRequestException(AiFailureKind.Permission, "API 접근 권한이 없습니다",
                "OpenAI가 요청을 거부했습니다. 모델·프로젝트 권한, 조직 정책 또는 지원 지역 조건을 확인해야 합니다.",
                "등록한 키가 의도한 조직·프로젝트에 속하는지, 필요한 모델 권한이 있는지 관리자에게 확인해 주세요. 세부 원인은 아래 서버 메시지를 참고하세요.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                false, new[] { new AiErrorLink("조직·프로젝트 설정", Access), new AiErrorLink("API 오류 안내", ErrorGuide) }, rateHeaders);
        }
        // All 5xx replies are retryable; only 503 gets the congestion reason.
        if (status >= 500)
        {
            return new AiRequestException(AiFailureKind.Server, "OpenAI 서버가 일시적으로 응답하지 못했습니다",
                status == 503 ? "서버 또는 선택한 모델이 일시적으로 혼잡하거나 사용할 수 없는 상태입니다." : "OpenAI 서버가 요청을 처리하는 중 오류를 반환했습니다.",
                WaitText(retryDelay) + "잠시 후 다시 실행해 주세요. 계속되면 아래 요청 ID와 오류 내용을 복사해 지원에 문의하세요.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                true, new[] { new AiErrorLink("API 오류·복구 안내", ErrorGuide) }, rateHeaders);
        }
        // Only context_length_exceeded changes the reason; every other code in these statuses
        // shares the generic text.
        if (status is 400 or 413 or 422)
        {
            return new AiRequestException(AiFailureKind.InvalidRequest, "AI 요청 내용을 처리할 수 없습니다",
                c == "context_length_exceeded" ? "선택 문서의 내용이 해당 모델의 입력 길이를 넘었습니다." : "요청 형식·분석 크기 또는 모델 옵션이 지원 조건과 맞지 않습니다.",
                "선택 문서 수와 분석 범위를 줄이고 설정한 모델을 확인해 주세요. 아래 오류 코드·항목과 서버 메시지에서 원인을 확인할 수 있습니다.",
                status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
                false, new[] { new AiErrorLink("API 오류 안내", ErrorGuide) }, rateHeaders);
        }
        // Catches everything not matched above. A 429 with no usable code, type or quota text gets
        // its own title and reason, and other statuses such as 409 show their number in the title.
        return new AiRequestException(AiFailureKind.Unknown, status == 429 ? "API 요청이 제한되었습니다 · 세부 원인 확인 필요" : "AI 요청에 실패했습니다 (HTTP " + status + ")",
            status == 429 ? "서버가 HTTP 429를 반환했지만 잔액·사용 한도·일시적인 요청 제한 중 원인을 판정할 오류 코드가 없습니다." : "서버가 요청을 처리하지 못했습니다.",
            "아래 HTTP 상태·서버 메시지·오류 코드를 확인해 주세요. 내용과 요청 ID를 복사해 관리자 또는 지원에 문의할 수 있습니다.",
            status, code, type, message, parameter, Safe(model, key, 160), requestId, retryAfter, retryDelay,
            retryAllowed, new[] { new AiErrorLink("API 오류 안내", ErrorGuide) }, rateHeaders);
    }

    /// <summary>
    /// Rounds up, so 2.3 s becomes 3 seconds. Without a delay it gives generic wait text. Both
    /// texts end with a space because callers append more text after them.
    /// </summary>
    static string WaitText(TimeSpan? delay)
        => delay is { } value ? "서버 안내에 따라 최소 " + Math.Ceiling(value.TotalSeconds).ToString("N0", System.Globalization.CultureInfo.CurrentCulture) + "초 뒤 다시 실행하세요. "
                               : "잠시 기다린 뒤 다시 실행하세요. ";

    /// <summary>
    /// Joins repeated header values with ", ", masks them, caps the result at 220 characters, and
    /// returns empty when the header is absent.
    /// </summary>
    static string Header(HttpResponseMessage response, string name, string? key)
        => response.Headers.TryGetValues(name, out var values) ? Safe(string.Join(", ", values), key, 220) : "";

    /// <summary>
    /// Same as Header for the request id, but accepts a null response and returns empty for it.
    /// </summary>
    static string ResponseId(HttpResponseMessage? response, string? key)
        => response != null && response.Headers.TryGetValues("x-request-id", out var values) ? Safe(string.Join(", ", values), key, 220) : "";

    /// <summary>
    /// A null response means the connection failed before any headers arrived. A non-null response
    /// means headers came but reading the body failed, so the status and request id are still
    /// reported. These failures have no help links or rate headers and are always retryable.
    /// </summary>
    internal static AiRequestException Transport(string model, string message, string? key, HttpResponseMessage? response = null)
    {
        const AiFailureKind kind = AiFailureKind.Network;
        return new AiRequestException(kind, response == null ? "OpenAI API에 연결하지 못했습니다" : "AI 응답을 끝까지 받지 못했습니다",
            response == null ? "HTTP 응답을 받기 전에 네트워크 연결이 실패했습니다. API 잔액이나 키 오류로 판정할 수 없습니다." : "HTTP 응답 헤더는 받았지만 응답 본문을 읽는 중 연결이 끊겼습니다.",
            "인터넷·VPN·프록시·방화벽에서 api.openai.com 접속이 허용되는지 확인한 뒤 다시 실행해 주세요.",
            response == null ? null : (int)response.StatusCode, "", "", Safe(message, key), "", Safe(model, key, 160), ResponseId(response, key), "", null, true,
            Array.Empty<AiErrorLink>());
    }

    /// <summary>
    /// The message is fixed app text, not server output. The model passes through Safe without a
    /// key, so only the pattern-based masking applies.
    /// </summary>
    internal static AiRequestException Timeout(string model, HttpResponseMessage? response = null)
    {
        const AiFailureKind kind = AiFailureKind.Timeout;
        return new AiRequestException(kind, "AI 요청 대기 시간이 초과되었습니다",
            response == null ? "제한 시간 안에 요청을 완료하지 못했습니다." : "HTTP 응답 헤더는 받았지만 제한 시간 안에 응답 본문을 모두 받지 못했습니다.",
            "문서 수와 분석 범위를 줄여 다시 실행해 주세요. 반복되면 네트워크 상태를 확인하세요.",
            response == null ? null : (int)response.StatusCode, "", "", "앱의 요청 제한 시간 초과", "", Safe(model, null, 160), ResponseId(response, null), "", null, true,
            Array.Empty<AiErrorLink>());
    }

    /// <summary>
    /// Returns empty for a missing, null or non-string property, so a numeric "code" counts as no
    /// code.
    /// </summary>
    static string String(JsonElement element, string name)
        => element.TryGetProperty(name, out var value) && value.ValueKind == JsonValueKind.String ? value.GetString() ?? "" : "";
}

/// <summary>
/// Carries only a fixed user-facing message asking the user to connect an account or API key.
/// </summary>
public sealed class AiKeyRequiredException : Exception
{
    public AiKeyRequiredException() : base("AI 기능에서 ChatGPT 계정 또는 API 키를 연결해 주세요.") { }
}

public enum AiFailureKind { Unknown, Authentication, Credits, InvalidRequest, ModelNotFound, Network, OrganizationSpendLimit, Permission, ProjectSpendLimit, Quota, RateLimit, Server, Timeout, UsageLimit }
