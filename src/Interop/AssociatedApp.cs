namespace AIExplorer.Interop;

/// <summary>An application associated with a Windows Shell item.</summary>
public sealed record AssociatedApp(string Id, string Name, string IconPath, int IconIndex);
