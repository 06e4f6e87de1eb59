/*
 * Keeps dashboard workspaces and favorite entities as binary data-tree files under the local
 * database's permanent folder, and prefers those files over the cloud. Load registers the
 * settings, applies the Harmony patches and creates the folders once the engine is ready. One
 * prefix can block workspace saves, another loads a matching workspace file instead of the cloud
 * copy, and the entity prefix spawns from a matching file through a generic method chosen at
 * runtime. The two public save methods write the files that those patches read, so each path
 * builder must map a workspace path or entity to the same file name on both sides.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BepInEx.NET.Common;
using Elements.Core;
using FrooxEngine;
using FrooxEngine.Store;
using HarmonyLib;
using BepisModSettings.ConfigAttributes;
using BepisResoniteWrapper;
using BepInExResoniteShim;
using SkyFrost.Base;
using System;
using System.IO;
using System.Threading.Tasks;

#nullable enable

namespace LocalStuff;

[ResonitePlugin(
    PluginMetadata.GUID,
    PluginMetadata.NAME,
    PluginMetadata.VERSION,
    PluginMetadata.AUTHORS,
    PluginMetadata.REPOSITORY_URL)]
[BepInDependency(BepInExResoniteShim.PluginMetadata.GUID, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(BepisResoniteWrapper.PluginMetadata.GUID, BepInDependency.DependencyFlags.HardDependency)]
[BepInDependency(BepisModSettings.PluginMetadata.GUID, BepInDependency.DependencyFlags.HardDependency)]
public class Plugin : BasePlugin
{
    /// <summary>
    /// Load replaces this with the plugin's own logger so the static nested patch classes can reach
    /// it; it is null until then.
    /// </summary>
    internal new static ManualLogSource Log = null!;
    /// <summary>
    /// DisableAutosavePatch reads this on every SaveChanges call, so a change made in settings
    /// takes effect without a restart.
    /// </summary>
    internal static ConfigEntry<bool> BlockWorkspaceSave = null!;

    /// <summary>
    /// This depends on Engine.Current.LocalDB, so these paths are only usable once the engine is
    /// ready.
    /// </summary>
    public static string ModDir => Path.Combine(Engine.Current.LocalDB.PermanentPath, nameof(LocalStuff));
    public static string WorkspaceDir => Path.Combine(ModDir, "Workspaces");
    public static string EntityDir => Path.Combine(ModDir, "Entities");
    /// <summary>
    /// Slashes become underscores so the workspace path stays a single file name; for example, the
    /// path 'a/b' maps to WorkspaceDir/a_b.bin.
    /// </summary>
    public static string GetWorkspaceFilePath(string workspacePath) => Path.Combine(WorkspaceDir, workspacePath.Replace('/', '_') + ".bin");
    /// <summary>
    /// The file name comes from the entity's string form, so saving and spawning must get the same
    /// ToString result for one entity.
    /// </summary>
    public static string GetEntityFilePath(FavoriteEntity entity) => Path.Combine(EntityDir, $"{entity}.bin");

    public override void Load()
    {
        Log = base.Log;
        BlockWorkspaceSave = Config.Bind("General", "BlockWorkspaceSave", true, "Prevents saving of the dashboard and facet anchors.");

        // This entry and the next hold dummy values; they exist to carry a CustomDataFeed whose
        // ModSettings enumerators build the settings pages for stored workspaces and entity
        // interfaces.
        Config.Bind("Workspaces", "Workspaces", new dummy(), new ConfigDescription("",
            configAttributes: new CustomDataFeed(DataFeedMethod: ModSettings.EnumerateWorkspaceDataFeed)));

        Config.Bind("Entity Interfaces", "Entity Interfaces", new dummy(), new ConfigDescription("",
            configAttributes: new CustomDataFeed(DataFeedMethod: ModSettings.EnumerateEntityInterfaceDataFeed)));

        // Applies every HarmonyPatch class in this assembly, including the three nested patches
        // below.
        HarmonyInstance.PatchAll();

        // Folder creation waits for the engine because ModDir needs LocalDB.
        ResoniteHooks.OnEngineReady += () =>
        {
            // Make sure directory exists
            if (!Directory.Exists(ModDir))
            {
                Directory.CreateDirectory(ModDir);
            }
            if (!Directory.Exists(WorkspaceDir))
            {
                Directory.CreateDirectory(WorkspaceDir);
            }
            if (!Directory.Exists(EntityDir))
            {
                Directory.CreateDirectory(EntityDir);
            }
        };
    }

    /// <summary>
    /// Stops workspaces from saving
    /// </summary>
    [HarmonyPatch(typeof(Workspace))]
    [HarmonyPatch("SaveChanges")]
    class DisableAutosavePatch
    {
        /// <summary>
        /// With blocking on, returning false skips the original method and callers get an already
        /// completed task; with blocking off, the original runs and sets the result itself.
        /// </summary>
        static bool Prefix(ref Task __result)
        {
            __result = Task.CompletedTask;
            return !BlockWorkspaceSave.Value;
        }
    }

    /// <summary>
    /// Load workspaces locally
    /// </summary>
    [HarmonyPatch(typeof(Workspace))]
    [HarmonyPatch("OnChanges")]
    class LocalWorkspacePatch
    {
        static bool Prefix(Workspace __instance)
        {
            // Check for file
            string filePath = GetWorkspaceFilePath(__instance.WorkspacePath.Value);
            if (!File.Exists(filePath))
            {
                // Skip to cloud behavior
                return true;
            }
            // Once a local file exists, a change is dropped rather than passed to the cloud logic
            // if it comes outside the local user's userspace workspace, during a load or while
            // updates are suspended.
            if (__instance.World != Userspace.UserspaceWorld || __instance.User.Target != __instance.LocalUser || __instance.IsLoadingWorkspace || __instance.SuspendUpdates.Value)
            {
                return false;
            }
            if (!string.IsNullOrEmpty(__instance.CurrentWorkspacePath) && __instance.CurrentWorkspaceOwnerId != __instance.Cloud.CurrentUserID)
            {
                // Writes the private _currentOwnerId field through reflection, setting it to the
                // current user ID when a workspace is open under a different owner ID.
                Traverse.Create(__instance).Field("_currentOwnerId").SetValue(__instance.Cloud.CurrentUserID);
            }
            // Nothing is loaded when the requested path is already the current one.
            if (__instance.WorkspacePath.Value == __instance.CurrentWorkspacePath)
            {
                return false;
            }
            // Begin override
            __instance.StartTask(async () =>
            {
                // The file is read and parsed on the world thread here, and LoadWorkspaceData then
                // applies it on that same thread.
                await default(ToWorld);
                using var dataTreeStream = File.OpenRead(filePath);
                DataTreeDictionary data = DataTreeConverter.LoadAuto(dataTreeStream);
                await default(ToWorld);
                __instance.LoadWorkspaceData(data);
            });
            return false;
        }
    }

    /// <summary>
    /// Spawn entities locally
    /// </summary>
    [HarmonyPatch(typeof(EntityHelper))]
    [HarmonyPatch("LocalStuff_SpawnEntityPatch")]
    class LocalEntityPatch
    {
        /// <summary>
        /// The requested component type arrives as a Type, so the generic
        /// SpawnEntityPatched&lt;T&gt; cannot be called directly.
        /// </summary>
        static bool Prefix(ref Task<object?> __result, Slot slot, FavoriteEntity favorite, Delegate fallback, Type type)
        {
            // Check for file
            string filePath = GetEntityFilePath(favorite);
            if (!File.Exists(filePath))
            {
                // Skip to cloud behavior
                return true;
            }
            // We actually need a generic call here
            __result = (Task<object?>)(typeof(LocalEntityPatch).GetMethod("SpawnEntityPatched").MakeGenericMethod(type).Invoke(null, [slot, filePath, fallback]));
            // Returning false skips the original spawn, and the task from the reflected call
            // stands as the result.
            return false;
        }
        public static async Task<object?> SpawnEntityPatched<T>(Slot slot, string filePath, Delegate _fallback) where T : class
        {
            // The file is read and parsed off the world thread. The await on ToWorld returns to it
            // before the slot is touched.
            await default(ToBackground);
            using var dataTreeStream = File.OpenRead(filePath);
            DataTreeDictionary data = DataTreeConverter.LoadAuto(dataTreeStream);
            await default(ToWorld);
            // Preserve the old local position, rotation and scale
            var lPos = slot.LocalPosition;
            var lRot = slot.LocalRotation;
            var lScale = slot.LocalScale;
            // LoadObject brings in the saved transform, which is why the three values are read
            // before this call and written back after it.
            slot.LoadObject(data);
            slot.LocalPosition = lPos;
            slot.LocalRotation = lRot;
            slot.LocalScale = lScale;
            // Unpack the slot from being an item, as a slot with an item would usually have
            slot = slot.UnpackInventoryItem();
            // Grab the actual spawned component again
            T component = slot.GetComponentInChildren<T>();
            // A found EntityInterface is marked as an instance before it is returned.
            if (component is EntityInterface entityInterface)
            {
                entityInterface.MarkInstance();
            }
            return component;
        }
    }

    // Public API

    public static void SaveWorkspaceLocally(Workspace space, Action onDone)
    {
        // Serializing and writing run on a background thread, and File.Create replaces any earlier
        // file for the same workspace path. onDone runs back on the world thread, and it is not
        // reached if saving throws.
        space.StartGlobalTask(async () =>
        {
            await default(ToBackground);
            var data = space.SaveWorkspaceData();
            using var dataTreeStream = File.Create(GetWorkspaceFilePath(space.WorkspacePath.Value));
            DataTreeConverter.Save(data, dataTreeStream, DataTreeFormat.Binary);
            await default(ToWorld);
            onDone();
        });
    }

    public static void SaveFavoriteEntityLocally(FavoriteEntity entity, Action onDone)
    {
        // The task is hosted on the userspace root slot. Conversion and writing happen on a
        // background thread, and the callback returns to the world thread.
        Userspace.UserspaceWorld.RootSlot.StartGlobalTask(async () =>
        {
            await default(ToBackground);
            var data = entity.Data.ToDataWithReferences(entity.Cloud, forceCopyReferences: true);
            // When no data is produced, nothing is written, but onDone is still called.
            if (data != null)
            {
                using var dataTreeStream = File.Create(GetEntityFilePath(entity));
                DataTreeConverter.Save(data.Value.data, dataTreeStream, DataTreeFormat.Binary);
            }
            await default(ToWorld);
            onDone();
        });
    }
}
