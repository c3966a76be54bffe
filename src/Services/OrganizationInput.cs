/*
 * Carries one file's id, name, extension, modification time text and optional body excerpt into an
 * AI organization request.
 */
using System.Security.Cryptography;

namespace AIExplorer.Services;

public sealed class OrganizationInput
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Extension { get; set; } = "";
    public string Modified { get; set; } = "";
    public string Body { get; set; } = "";
}
