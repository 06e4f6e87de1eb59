using BepInEx.Configuration;
using BepisModSettings;
using BepisResoniteWrapper;
using Elements.Core;
using FrooxEngine;
using FrooxEngine.UIX;
using LocalStuff;
using SkyFrost.Base;
using Xunit;

// Harmony patches are process-wide and the plug-in is loaded once, so no test runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests;

public class PluginTests
{
    /// <summary>
    /// Created once per run and used as the engine's permanent folder, so the plug-in's files land
    /// under its LocalStuff folder.
    /// </summary>
    static readonly string Dir = Directory.CreateTempSubdirectory().FullName;
    static readonly Plugin Loaded = new();

    // The host's part, once for the run: a stand-in engine on a temporary folder, and the plug-in loaded as the loader does.
    static PluginTests()
    {
        new Engine(Dir);
        Loaded.Load();
        ResoniteHooks.OnEngineReady?.Invoke();
    }

    /// <summary>
    /// Entries[0] assumes BlockWorkspaceSave is bound first, which the first test checks.
    /// </summary>
    static ConfigEntry<bool> Block => (ConfigEntry<bool>)Loaded.Config.Entries[0];

    static async Task<List<DataFeedItem>> Page(string key) => await SettingsPage.Show(Loaded.Config.Entries.Single(e => e.Key == key));

    /// <summary>
    /// Items are keyed by name plus a suffix: the Camera kind gives "Camera_Label" and
    /// "Camera_Button".
    /// </summary>
    static string Label(List<DataFeedItem> items, string key) =>
        items.OfType<DataFeedIndicator<string>>().Single(i => i.ItemKey == key + "_Label").Value.Value;

    static Button Button(List<DataFeedItem> items, string key) =>
        items.OfType<DataFeedAction>().Single(a => a.ItemKey == key + "_Button").Button;

    /// <summary>
    /// Every call adds a new workspace slot under the root, so workspaces from earlier tests stay.
    /// The user is set before the path because setting the path is what loads the workspace, and
    /// that load depends on whose workspace it is.
    /// </summary>
    static Workspace Open(string path, User? user = null)
    {
        Workspace space = Userspace.UserspaceWorld.RootSlot.AddSlot("Workspace").AttachComponent<Workspace>();
        space.User.Target = user ?? space.LocalUser;
        space.WorkspacePath.Value = path;
        return space;
    }

    static void Favorite(FavoriteEntity kind, string name)
    {
        // The favorite sits at (5, 5, 5), so a spawn that kept the slot's own transform shows that
        // the saved one was not applied.
        Slot item = new(Userspace.UserspaceWorld) { Name = name, LocalPosition = new float3(5, 5, 5) };
        item.AttachComponent<EntityInterface>();
        Engine.Current.Cloud.Profile.SetFavorite(kind, item);
    }

    /// <summary>
    /// The factory attaches a fresh interface to the given slot; it is what spawns when neither a
    /// file nor a favorite exists.
    /// </summary>
    static Task<EntityInterface> Spawn(FavoriteEntity kind, Slot slot) =>
        EntityHelper.SpawnEntity(slot, kind, s => s.AttachComponent<EntityInterface>());

    [Fact]
    public void LoadBindsTheSettingsAndMakesTheFolders()
    {
        Assert.Equal(("BlockWorkspaceSave", true), (Block.Key, Block.Value));
        Assert.Equal(["BlockWorkspaceSave", "Workspaces", "Entity Interfaces"], Loaded.Config.Entries.Select(e => e.Key));
        Assert.True(Directory.Exists(Path.Combine(Dir, "LocalStuff", "Workspaces")));
        Assert.True(Directory.Exists(Path.Combine(Dir, "LocalStuff", "Entities")));
    }

    [Fact]
    public void AutosaveReachesTheCloudOnlyWhenNotBlocked()
    {
        Workspace space = Open("Tests/autosave");
        space.SaveChanges();
        Assert.False(space.Cloud.Workspaces.ContainsKey("Tests/autosave"));
        Block.Value = false;
        try
        {
            space.SaveChanges();
            Assert.True(space.Cloud.Workspaces.ContainsKey("Tests/autosave"));
        }
        finally { Block.Value = true; }
    }

    [Fact]
    public void SavedWorkspaceLoadsFromItsFileNotTheCloud()
    {
        Workspace space = Open("Tests/saved");
        space.Slot.AddSlot("Cube");
        bool done = false;
        Plugin.SaveWorkspaceLocally(space, () => done = true);
        // The path's slash becomes an underscore in the file name: "Tests/saved" gives
        // "Tests_saved.bin".
        Assert.True(done && File.Exists(Path.Combine(Dir, "LocalStuff", "Workspaces", "Tests_saved.bin")));

        // The cloud copy holds different children, so finding "Cube" after reloading proves the
        // file won.
        space.Cloud.Workspaces["Tests/saved"] = new DataTreeDictionary { Children = [new() { Name = "FromCloud" }] };
        // Moving to another path empties the slot, and moving back loads it again.
        space.WorkspacePath.Value = "Tests/elsewhere";
        Assert.Empty(space.Slot.Children);
        space.WorkspacePath.Value = "Tests/saved";
        Assert.Equal("Cube", Assert.Single(space.Slot.Children).Name);
    }

    [Fact]
    public void WithoutAFileTheCloudLoadsAndAnotherUsersWorkspaceLoadsNeither()
    {
        Engine.Current.Cloud.Workspaces["Tests/cloud"] = new DataTreeDictionary { Children = [new() { Name = "Sphere" }] };
        Assert.Equal("Sphere", Assert.Single(Open("Tests/cloud").Slot.Children).Name);

        Workspace mine = Open("Tests/mine");
        mine.Slot.AddSlot("Cone");
        Plugin.SaveWorkspaceLocally(mine, () => { });
        // The file for this path exists, yet a workspace owned by another user gets no current
        // path and loads nothing.
        Workspace theirs = Open("Tests/mine", new User());
        Assert.Null(theirs.CurrentWorkspacePath);
        Assert.Empty(theirs.Slot.Children);
    }

    [Fact]
    public async Task SavedEntitySpawnsFromItsFileInPlaceAsAnInstance()
    {
        Favorite(FavoriteEntity.Keyboard, "Saved keyboard");
        bool done = false;
        Plugin.SaveFavoriteEntityLocally(FavoriteEntity.Keyboard, () => done = true);
        Assert.True(done && File.Exists(Path.Combine(Dir, "LocalStuff", "Entities", "Keyboard.bin")));
        // The favorite is replaced after saving, so the spawned name "Saved keyboard" can only
        // come from the file.
        Favorite(FavoriteEntity.Keyboard, "Newer keyboard");

        Slot slot = new(Userspace.UserspaceWorld) { LocalPosition = new(1, 2, 3), LocalRotation = new(0, 1, 0, 0), LocalScale = new(2, 2, 2) };
        EntityInterface spawned = await Spawn(FavoriteEntity.Keyboard, slot);
        Assert.Equal("Saved keyboard", spawned.Slot.Name);
        // The slot keeps its own position, rotation and scale rather than taking the favorite's
        // (5, 5, 5).
        Assert.Equal((new float3(1, 2, 3), new floatQ(0, 1, 0, 0), new float3(2, 2, 2)), (slot.LocalPosition, slot.LocalRotation, slot.LocalScale));
        Assert.True(spawned.IsInstance);
    }

    [Fact]
    public async Task WithoutAFileTheCloudFavoriteSpawnsElseTheFallback()
    {
        Favorite(FavoriteEntity.Avatar, "Cloud avatar");
        Assert.Equal("Cloud avatar", (await Spawn(FavoriteEntity.Avatar, new Slot(Userspace.UserspaceWorld))).Slot.Name);

        bool done = false;
        // Home was never favorited, so the save still calls back but writes no file.
        Plugin.SaveFavoriteEntityLocally(FavoriteEntity.Home, () => done = true);
        Assert.True(done && !File.Exists(Plugin.GetEntityFilePath(FavoriteEntity.Home)));
        Slot slot = new(Userspace.UserspaceWorld) { Name = "Spawn" };
        EntityInterface spawned = await Spawn(FavoriteEntity.Home, slot);
        // The fallback builds on the given slot itself and leaves its name alone.
        Assert.Equal((slot, "Spawn"), (spawned.Slot, slot.Name));
    }

    [Fact]
    public async Task EntityPageShowsEachKindsStateAndSaves()
    {
        List<DataFeedItem> items = await Page("Entity Interfaces");
        // Labels come in the order Home, Avatar, Keyboard, Camera.
        Assert.Equal(["Home_Label", "Avatar_Label", "Keyboard_Label", "Camera_Label"], items.OfType<DataFeedIndicator<string>>().Select(i => i.ItemKey));
        Assert.Contains("Not favorited.", Label(items, "Camera"));
        // Without a favorite there is nothing to save, so the button is off.
        Assert.False(Button(items, "Camera").Enabled.Value);

        Favorite(FavoriteEntity.Camera, "Camera");
        items = await Page("Entity Interfaces");
        Assert.Contains("Not saved.", Label(items, "Camera"));
        Button(items, "Camera").Press();
        Assert.True(File.Exists(Plugin.GetEntityFilePath(FavoriteEntity.Camera)));
        // Pressing updates the items already returned, without fetching the page again.
        Assert.Contains("Saved!", Label(items, "Camera"));
        Assert.True(Button(items, "Camera").Enabled.Value);
        Assert.Contains("Saved!", Label(await Page("Entity Interfaces"), "Camera"));
    }

    [Fact]
    public async Task WorkspacePageListsEachWorkspaceAndSaves()
    {
        Open("Tests/page").Slot.AddSlot("Cube");
        List<DataFeedItem> items = await Page("Workspaces");
        // Each workspace gives two items, a label and a button, and the count covers every
        // workspace opened so far by any test.
        Assert.Equal(2 * Userspace.UserspaceWorld.RootSlot.GetComponentsInChildren<Workspace>(null, false, false, null).Count, items.Count);
        Assert.Contains("Not saved.", Label(items, "Tests/page"));
        Button(items, "Tests/page").Press();
        Assert.True(File.Exists(Plugin.GetWorkspaceFilePath("Tests/page")));
        Assert.Contains("Saved!", Label(items, "Tests/page"));
    }
}
