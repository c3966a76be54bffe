/*
 * Checks how AiRequestException.FromResponseAsync turns an HTTP error response into a failure
 * kind, a retry decision and a message. Classify builds each response from a status, a body and an
 * optional Retry-After header, and passes the model name and key along with it.
 */
using System.Net;
using System.Net.Http;
using AIExplorer.Services;

namespace AIExplorer.Tests;

public class AiErrorTests
{
    /// <summary>
    /// Retry-After is added with TryAddWithoutValidation, so the raw text reaches the parser
    /// unchanged; the key is passed so the exception can keep it out of what it reports.
    /// </summary>
    static Task<AiRequestException> Classify(HttpStatusCode status, string body, string? retryAfter = null, string? key = null)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(body) };
        if (retryAfter != null) response.Headers.TryAddWithoutValidation("Retry-After", retryAfter);
        return AiRequestException.FromResponseAsync(response, "gpt-4.1-mini", key);
    }

    [Fact]
    public async Task ClassifiesErrorBodiesByCodeBeforeStatus()
    {
        // The first two cases share status 429, so only the body's code or type decides between
        // Quota, which cannot be retried, and RateLimit, which waits the Retry-After seconds.
        var quota = await Classify((HttpStatusCode)429, """{"error":{"code":"insufficient_quota","message":"You exceeded your current quota"}}""");
        Assert.Equal(AiFailureKind.Quota, quota.Kind);
        Assert.False(quota.CanRetry);

        var rate = await Classify((HttpStatusCode)429, """{"error":{"type":"rate_limit_error","message":"slow"}}""", "5");
        Assert.Equal(AiFailureKind.RateLimit, rate.Kind);
        Assert.True(rate.CanRetry);
        Assert.Equal(TimeSpan.FromSeconds(5), rate.RetryDelay);

        // A body that is not JSON, an empty JSON object and an empty body fall back to the status:
        // 404 gives ModelNotFound and 503 gives Server, but 429 alone gives Unknown.
        Assert.Equal(AiFailureKind.ModelNotFound, (await Classify(HttpStatusCode.NotFound, "not json")).Kind);
        Assert.Equal(AiFailureKind.Unknown, (await Classify((HttpStatusCode)429, "{}")).Kind);
        Assert.Equal(AiFailureKind.Server, (await Classify(HttpStatusCode.ServiceUnavailable, "")).Kind);
    }

    [Fact]
    public async Task AuthenticationFailureHidesTheKey()
    {
        const string key = "sk-proj-abcdefghijklmnopqrstuvwxyz0123456789";
        var error = await Classify(HttpStatusCode.Unauthorized, "{\"error\":{\"message\":\"Incorrect API key provided: " + key + "\"}}", key: key);
        Assert.True(error.IsKeyIssue);
        Assert.DoesNotContain(key, error.Details);
        Assert.DoesNotContain(key, error.ProviderMessage);
    }
}
