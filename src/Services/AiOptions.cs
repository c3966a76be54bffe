/*
 * Mutable per-request AI settings: answer length, language, extra prompt, and two internal flags.
 */
namespace AIExplorer.Services;

public sealed class AiOptions
{
    public string Length { get; set; } = "normal";
    public string Language { get; set; } = "ko";
    public string Prompt { get; set; } = "";
    internal bool BalanceDocumentBudget { get; set; }
    internal string ChatContext { get; set; } = "";
}
