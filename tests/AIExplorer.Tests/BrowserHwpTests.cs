/*
 * Checks that BrowserHwp.CommandExecutable takes the program path from a registered open command,
 * quoted or unquoted with spaces, and returns null for a path that goes on past .exe or for a bare
 * program name.
 */
using AIExplorer.Services;

namespace AIExplorer.Tests;

public class BrowserHwpTests
{
    [Theory]
    [InlineData("\"/opt/My Browser/browser.exe\" --single-argument %1", "/opt/My Browser/browser.exe")]
    [InlineData("/opt/My Browser/browser.exe --profile x %1", "/opt/My Browser/browser.exe")]
    [InlineData("/opt/browser.exe.evil --x %1", null)]
    [InlineData("chrome.exe --x %1", null)]
    public void TakesTheExecutableFromARegisteredCommand(string command, string? expected)
        => Assert.Equal(expected, BrowserHwp.CommandExecutable(command));
}
