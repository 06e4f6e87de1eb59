// Stand-in for the game engine: one userspace world of slots and components, run on the caller's
// thread, with the engine's local folder and cloud. Only what the plug-in uses or patches.
using System.Runtime.CompilerServices;
using Elements.Core;
using FrooxEngine.Store;
using SkyFrost.Base;

namespace FrooxEngine.Store
{
    public class LocalDB(string permanentPath)
    {
        public string PermanentPath => permanentPath;
    }
}

namespace FrooxEngine
{
    public class Engine
    {
        public static Engine Current { get; private set; } = null!;
        public LocalDB LocalDB { get; }
        public SkyFrostInterface Cloud { get; } = new();

        public Engine(string permanentPath)
        {
            LocalDB = new LocalDB(permanentPath);
            Current = this;
            Userspace.UserspaceWorld = new World();
        }
    }

    public static class Userspace
    {
        public static World UserspaceWorld { get; internal set; } = null!;
    }

    public class User { }

    public class World
    {
        public User LocalUser { get; } = new();
        public Slot RootSlot { get; }

        public World() => RootSlot = new Slot(this);
    }

    // The world runs on the caller's thread, so switching to it or away completes at once.
    public struct ToWorld
    {
        public readonly TaskAwaiter GetAwaiter() => Task.CompletedTask.GetAwaiter();
    }

    public struct ToBackground
    {
        public readonly TaskAwaiter GetAwaiter() => Task.CompletedTask.GetAwaiter();
    }

    public interface IField<T>
    {
        T Value { get; set; }
    }

    public class Sync<T>(Action? changed = null) : IField<T>
    {
        T value = default!;

        public T Value
        {
            get => value;
            set { this.value = value; changed?.Invoke(); }
        }
    }

    public class SyncRef<T> where T : class
    {
        public T? Target { get; set; }
    }

    public abstract class Worker
    {
        public abstract World World { get; }
        public User LocalUser => World.LocalUser;
        public SkyFrostInterface Cloud => Engine.Current.Cloud;

        /// <summary>
        /// The task is called inline and runs at once on the caller's thread, unlike the engine,
        /// which hands it to the world's scheduler to run during updates.
        /// </summary>
        public Task StartTask(Func<Task> task) => task();
        public Task StartGlobalTask(Func<Task> task) => task();
    }

    public abstract class Component : Worker
    {
        public Slot Slot { get; internal set; } = null!;
        public override World World => Slot.World;
    }

    public class Slot(World world) : Worker
    {
        public override World World => world;
        public string Name { get; set; } = "";
        public float3 LocalPosition { get; set; }
        public floatQ LocalRotation { get; set; }
        public float3 LocalScale { get; set; } = new(1, 1, 1);
        public List<Slot> Children { get; } = [];
        public List<Component> Components { get; } = [];

        public Slot AddSlot(string name)
        {
            Slot child = new(world) { Name = name };
            Children.Add(child);
            return child;
        }

        public T AttachComponent<T>() where T : Component, new() => (T)AttachComponent(new T());

        public Component AttachComponent(Component component)
        {
            component.Slot = this;
            Components.Add(component);
            return component;
        }

        public T? GetComponent<T>() where T : class => Components.OfType<T>().FirstOrDefault();

        public T? GetComponentInChildren<T>() where T : class => GetComponentsInChildren<T>(null, false, false, null).FirstOrDefault();

        // The stand-in has no local slots and no cache.
        public List<T> GetComponentsInChildren<T>(Predicate<T>? filter, bool includeLocal, bool cacheItems, Predicate<Slot>? slotFilter) where T : class =>
            [.. Components.OfType<T>().Where(c => filter?.Invoke(c) != false),
             .. Children.Where(c => slotFilter?.Invoke(c) != false).SelectMany(c => c.GetComponentsInChildren(filter, includeLocal, cacheItems, slotFilter))];

        // The stand-in packs no items, so the slot itself holds what was spawned.
        public Slot UnpackInventoryItem() => this;

        /// <summary>
        /// Components are saved as type names only, so a loaded copy gets fresh components with
        /// default fields, unlike the engine, whose saved trees keep each component's field values.
        /// </summary>
        public DataTreeDictionary SaveObject() => new()
        {
            Name = Name,
            Position = LocalPosition,
            Rotation = LocalRotation,
            Scale = LocalScale,
            Components = [.. Components.Select(c => c.GetType().FullName!)],
            Children = [.. Children.Select(c => c.SaveObject())],
        };

        public void LoadObject(DataTreeDictionary data)
        {
            Name = data.Name;
            LocalPosition = data.Position;
            LocalRotation = data.Rotation;
            LocalScale = data.Scale;
            Components.Clear();
            // Only types from this stub's own assembly resolve, and any other name throws because
            // GetType is asked to, unlike the engine, which can load component types from other
            // assemblies.
            foreach (string type in data.Components)
                AttachComponent((Component)Activator.CreateInstance(typeof(Slot).Assembly.GetType(type, true)!)!);
            LoadChildren(data.Children);
        }

        public void LoadChildren(List<DataTreeDictionary> children)
        {
            Children.Clear();
            foreach (DataTreeDictionary child in children)
                AddSlot(child.Name).LoadObject(child);
        }
    }
}
