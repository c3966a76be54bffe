/*
 * Two immutable records; a conversation turn nests the reply its prompt produced.
 */
using System;
using AIExplorer.Core;
using AIExplorer.Views;


namespace AIExplorer.Services
{
    /// <summary>
    /// Only Text is required; every other member defaults to null or false. Pending marks a
    /// reply that asks to send the request again later.
    /// </summary>
    internal sealed record AiWorkReply(
        string Text,
        AiResult Analysis = null,
        string[] Paths = null,
        AiErrorNotice Error = null,
        bool KeepDraft = false,
        string OutputPath = null,
        string SourceNote = null,
        bool Pending = false);

    /// <summary>
    /// Equality compares Reply by value, though its Paths array compares by reference.
    /// </summary>
    internal sealed record AiConversationTurn(
        string Id,
        DateTime SentUtc,
        string Prompt,
        AiWorkReply Reply);
}
