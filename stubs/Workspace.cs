// Stand-in for the engine's workspace: a component whose slot's children are kept in the cloud
// under its path. Changing WorkspacePath runs OnChanges at once, as the engine does after a change.
using System.Runtime.CompilerServices;

namespace FrooxEngine;

public class Workspace : Component
{
    string? _currentOwnerId;

    public Sync<string> WorkspacePath { get; }
    public Sync<bool> SuspendUpdates { get; } = new();
    public SyncRef<User> User { get; } = new();
    public bool IsLoadingWorkspace { get; private set; }
    public string? CurrentWorkspacePath { get; private set; }
    public string? CurrentWorkspaceOwnerId => _currentOwnerId;

    public Workspace() => WorkspacePath = new Sync<string>(OnChanges);

    [MethodImpl(MethodImplOptions.NoInlining)]
    void OnChanges()
    {
        if (WorkspacePath.Value != CurrentWorkspacePath)
            LoadWorkspaceData(Cloud.Workspaces.GetValueOrDefault(WorkspacePath.Value) ?? new DataTreeDictionary());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Task SaveChanges()
    {
        Cloud.Workspaces[WorkspacePath.Value] = SaveWorkspaceData();
        return Task.CompletedTask;
    }

    public DataTreeDictionary SaveWorkspaceData() => new() { Children = Slot.SaveObject().Children };

    public void LoadWorkspaceData(DataTreeDictionary data)
    {
        IsLoadingWorkspace = true;
        Slot.LoadChildren(data.Children);
        CurrentWorkspacePath = WorkspacePath.Value;
        _currentOwnerId = Cloud.CurrentUserID;
        IsLoadingWorkspace = false;
    }
}
