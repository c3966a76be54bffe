namespace AIExplorer.Tests;

public static partial class NativeTests
{
}
