// Stand-in for the game's cloud: the current user, the favourites of the user's profile, and the
// workspaces saved by path. It lives in memory only.
using System.Runtime.CompilerServices;
using FrooxEngine;
using SkyFrost.Base;

namespace SkyFrost.Base
{
    public enum FavoriteEntity { Home, Avatar, Keyboard, Camera, User, CloudVariable, CloudVariableDefinition }

    public class SkyFrostInterface
    {
        public string CurrentUserID { get; } = "U-" + Environment.UserName;
        public ProfileManager Profile { get; } = new();
        public Dictionary<string, DataTreeDictionary> Workspaces { get; } = [];
    }

    // At most one favourite a kind: the saved tree of the favourited item.
    public class ProfileManager
    {
        readonly Dictionary<FavoriteEntity, DataTreeDictionary> favorites = [];

        public DataTreeDictionary? GetCurrentFavorite(FavoriteEntity entity) => favorites.GetValueOrDefault(entity);

        public void SetFavorite(FavoriteEntity entity, Slot item) => favorites[entity] = item.SaveObject();
    }

    public static class FavoriteEntityExtensions
    {
        extension(FavoriteEntity entity)
        {
            public SkyFrostInterface Cloud => Engine.Current.Cloud;
            public DataTreeDictionary? Data => Engine.Current.Cloud.Profile.GetCurrentFavorite(entity);
        }

        // The stand-in has no assets, so no reference is copied.
        public static (DataTreeDictionary data, int copiedReferences)? ToDataWithReferences(this DataTreeDictionary? data, SkyFrostInterface cloud, bool forceCopyReferences) =>
            data == null ? null : (data, 0);
    }
}

namespace FrooxEngine
{
    public class EntityInterface : Component
    {
        public bool IsInstance { get; private set; }

        public void MarkInstance() => IsInstance = true;
    }

    public static class EntityHelper
    {
        public static async Task<T> SpawnEntity<T>(Slot slot, FavoriteEntity favorite, Func<Slot, T> fallback) where T : class =>
            (T)(await LocalStuff_SpawnEntityPatch(slot, favorite, fallback, typeof(T)))!;

        // The cloud behaviour: the current favourite loaded into the slot, else what the fallback makes.
        [MethodImpl(MethodImplOptions.NoInlining)]
        static Task<object?> LocalStuff_SpawnEntityPatch(Slot slot, FavoriteEntity favorite, Delegate fallback, Type type)
        {
            DataTreeDictionary? data = slot.Cloud.Profile.GetCurrentFavorite(favorite);
            if (data == null)
                return Task.FromResult(fallback.DynamicInvoke(slot));
            slot.LoadObject(data);
            return Task.FromResult<object?>(slot.GetComponentsInChildren<Component>(type.IsInstanceOfType, false, false, null).FirstOrDefault());
        }
    }
}
