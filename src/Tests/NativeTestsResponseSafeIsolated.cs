namespace AIExplorer.Tests;

public static partial class NativeTests
{
}
#pragma warning restore S2971
