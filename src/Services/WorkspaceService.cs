/*
 * Keeps named layout presets in the store as one list and moves an older single saved layout into
 * that list. Save, Rename and Delete each start from List, which adds the older layout under a
 * fixed id the first time it is found and writes the list back. Each change then writes the whole
 * list again. Presets come back newest first by save time.
 */
using System.Collections.Generic;
using System.Text.Json.Serialization;
using AIExplorer.Core;

namespace AIExplorer.Services;

/// <summary>A saved whole-app arrangement that can be restored at startup or on demand.</summary>
public sealed class WorkspacePreset
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    public DateTime SavedUtc { get; set; } = DateTime.UtcNow;
    public FolderSession Layout { get; set; } = new();
    public string Display => $"{Name}  ·  {SavedUtc.ToLocalTime():yyyy-MM-dd HH:mm}";
}

/// <summary>Store-backed preset management. The legacy single layout remains readable as an automatic fallback.</summary>
public sealed class WorkspaceService
{
    private readonly Store store;
    public WorkspaceService(Store store) => this.store = store;
    public List<WorkspacePreset> List()
    {
        var presets = store.Get("workspaces", new List<WorkspacePreset>());
        var legacy = store.Get<FolderSession?>("workspace", null);
        // The fixed id makes the move happen only once.
        if (legacy is not null && !presets.Any(w => w.Id == "legacy-workspace"))
        {
            presets.Add(new WorkspacePreset { Id = "legacy-workspace", Name = "기존 작업환경", Layout = legacy });
            store.Set("workspaces", presets);
        }
        return presets.OrderByDescending(w => w.SavedUtc).ToList();
    }
    public WorkspacePreset Save(string name, FolderSession layout)
    {
        name = name.Trim();
        if (name.Length == 0) throw new ArgumentException("작업환경 이름을 입력하세요.");
        var presets = List();
        string chosen = name;
        // If "Plan" and "Plan (2)" exist, ignoring case, the new preset is named "Plan (3)".
        for (int n = 2; presets.Any(w => w.Name.Equals(chosen, StringComparison.OrdinalIgnoreCase)); n++) chosen = $"{name} ({n})";
        var preset = new WorkspacePreset { Name = chosen, Layout = layout };
        presets.Add(preset);
        store.Set("workspaces", presets);
        return preset;
    }
    public void Rename(string id, string name)
    {
        var presets = List(); name = name.Trim();
        // A preset may keep its own name, but not take another preset's name in any letter case.
        if (name.Length == 0 || presets.Any(w => w.Id != id && w.Name.Equals(name, StringComparison.OrdinalIgnoreCase))) throw new ArgumentException("다른 이름을 입력하세요.");
        // Single throws if no preset has this id.
        presets.Single(w => w.Id == id).Name = name;
        store.Set("workspaces", presets);
    }
    public void Delete(string id)
    {
        var presets = List();
        presets.RemoveAll(w => w.Id == id);
        // Clearing the old key keeps List from adding the deleted layout again.
        if (id == "legacy-workspace") store.Set<FolderSession?>("workspace", null);
        store.Set("workspaces", presets);
    }
}
