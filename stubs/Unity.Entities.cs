// Stand-in for Unity.Entities: a real component store per world (entities with index and
// version, component data, dynamic buffers, queries), worlds with a name and a sequence number,
// and systems whose OnUpdate is not inlined, so Harmony's patches on it run.
using System.Runtime.CompilerServices;
using Unity.Collections;

namespace Unity.Entities
{
    public interface IComponentData { }

    public interface IBufferElementData { }

    public struct Entity : IEquatable<Entity>
    {
        public int Index;
        public int Version;

        public static Entity Null => default;

        public bool Equals(Entity other) => Index == other.Index && Version == other.Version;
        public override bool Equals(object obj) => obj is Entity e && Equals(e);
        public override int GetHashCode() => HashCode.Combine(Index, Version);
        public static bool operator ==(Entity a, Entity b) => a.Equals(b);
        public static bool operator !=(Entity a, Entity b) => !a.Equals(b);
        public override string ToString() => $"Entity({Index}:{Version})";
    }

    public struct ComponentType
    {
        internal Type Type;

        /// <summary>
        /// ReadOnly and ReadWrite give the same value here: the access mode that Unity's
        /// ComponentType carries is dropped, so both match alike in a query.
        /// </summary>
        public static ComponentType ReadOnly<T>() => new ComponentType { Type = typeof(T) };
        public static ComponentType ReadWrite<T>() => new ComponentType { Type = typeof(T) };
    }

    /// <summary>The storage of one world: slots by index, each with its version and components.</summary>
    internal sealed class EntityStore
    {
        internal sealed class Slot
        {
            public int Version = 1;
            public bool Alive;
            public readonly Dictionary<Type, object> Components = new Dictionary<Type, object>();
        }

        internal readonly List<Slot> Slots = new List<Slot> { new Slot() }; // index 0 is Entity.Null
        internal readonly Stack<int> Free = new Stack<int>();
    }

    public readonly struct EntityManager
    {
        private readonly EntityStore _store;

        internal EntityManager(EntityStore store) { _store = store; }

        private EntityStore.Slot Slot(Entity e) =>
            e.Index > 0 && e.Index < _store.Slots.Count && _store.Slots[e.Index] is { Alive: true } s && s.Version == e.Version ? s : null;

        private EntityStore.Slot Require(Entity e) =>
            Slot(e) ?? throw new ArgumentException($"{e} does not exist.");

        public bool Exists(Entity e) => Slot(e) != null;

        public Entity CreateEntity(params ComponentType[] types)
        {
            int index;
            if (_store.Free.Count > 0) index = _store.Free.Pop();
            else
            {
                index = _store.Slots.Count;
                _store.Slots.Add(new EntityStore.Slot());
            }
            EntityStore.Slot slot = _store.Slots[index];
            slot.Alive = true;
            foreach (ComponentType t in types) slot.Components[t.Type] = NewComponent(t.Type);
            return new Entity { Index = index, Version = slot.Version };
        }

        private static object NewComponent(Type type) =>
            typeof(IBufferElementData).IsAssignableFrom(type)
                ? Activator.CreateInstance(typeof(List<>).MakeGenericType(type))
                : Activator.CreateInstance(type);

        /// <summary>Destroys the entity; its index is reused later with the next version.</summary>
        public void DestroyEntity(Entity e)
        {
            EntityStore.Slot slot = Require(e);
            slot.Alive = false;
            slot.Components.Clear();
            slot.Version++;
            _store.Free.Push(e.Index);
        }

        public bool HasComponent<T>(Entity e) => Slot(e)?.Components.ContainsKey(typeof(T)) == true;

        public T GetComponentData<T>(Entity e) where T : struct =>
            Require(e).Components.TryGetValue(typeof(T), out object value)
                ? (T)value
                : throw new ArgumentException($"{e} has no component {typeof(T).Name}.");

        public void SetComponentData<T>(Entity e, T data) where T : struct
        {
            EntityStore.Slot slot = Require(e);
            if (!slot.Components.ContainsKey(typeof(T))) throw new ArgumentException($"{e} has no component {typeof(T).Name}.");
            slot.Components[typeof(T)] = data;
        }

        public void AddComponentData<T>(Entity e, T data) where T : struct => Require(e).Components[typeof(T)] = data;

        public void RemoveComponent<T>(Entity e) => Require(e).Components.Remove(typeof(T));

        public DynamicBuffer<T> AddBuffer<T>(Entity e) where T : struct, IBufferElementData
        {
            Require(e).Components[typeof(T)] = new List<T>();
            return GetBuffer<T>(e);
        }

        public DynamicBuffer<T> GetBuffer<T>(Entity e, bool isReadOnly = false) where T : struct, IBufferElementData =>
            Require(e).Components.TryGetValue(typeof(T), out object list)
                ? new DynamicBuffer<T>((List<T>)list)
                : throw new ArgumentException($"{e} has no buffer {typeof(T).Name}.");

        public EntityQuery CreateEntityQuery(params ComponentType[] types) => new EntityQuery(_store, types);
    }

    public readonly struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> _items;

        internal DynamicBuffer(List<T> items) { _items = items; }

        public int Length => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);
    }

    public readonly struct EntityQuery
    {
        private readonly EntityStore _store;
        private readonly Type[] _types;

        internal EntityQuery(EntityStore store, ComponentType[] types)
        {
            _store = store;
            _types = types.Select(t => t.Type).ToArray();
        }

        /// <summary>The live entities that have every component of the query, by index.</summary>
        public NativeArray<Entity> ToEntityArray(Allocator allocator)
        {
            var found = new List<Entity>();
            for (int i = 1; i < _store.Slots.Count; i++)
            {
                EntityStore.Slot slot = _store.Slots[i];
                // Only the presence of each type is tested, whereas Unity's queries by default
                // also skip entities with a Disabled or Prefab component and return entities in
                // chunk order rather than by index.
                if (slot.Alive && _types.All(slot.Components.ContainsKey))
                    found.Add(new Entity { Index = i, Version = slot.Version });
            }
            return new NativeArray<Entity>(found.ToArray(), allocator);
        }
    }

    public sealed class World : IDisposable
    {
        private static ulong _nextSequenceNumber = 1;

        /// <summary>Every world that exists.</summary>
        public static readonly List<World> s_AllWorlds = new List<World>();

        private readonly List<SystemBase> _systems = new List<SystemBase>();

        public string Name { get; }
        public ulong SequenceNumber { get; }
        public bool IsCreated { get; private set; } = true;
        public EntityManager EntityManager { get; }

        public World(string name)
        {
            Name = name;
            SequenceNumber = _nextSequenceNumber++;
            EntityManager = new EntityManager(new EntityStore());
            s_AllWorlds.Add(this);
        }

        public T AddSystem<T>(T system) where T : SystemBase
        {
            system.World = this;
            _systems.Add(system);
            system.OnCreate();
            return system;
        }

        /// <summary>The system of that type, or null; never creates one.</summary>
        public T GetExistingSystemManaged<T>() where T : class => _systems.OfType<T>().FirstOrDefault();

        /// <summary>
        /// Unlike Unity, no system is destroyed and no entity freed here, and the world's
        /// EntityManager stays usable after this call.
        /// </summary>
        public void Dispose()
        {
            IsCreated = false;
            s_AllWorlds.Remove(this);
        }
    }

    public abstract class SystemBase
    {
        public World World { get; internal set; }

        public EntityManager EntityManager => World.EntityManager;

        /// <summary>Sets up the system's queries once it belongs to a world.</summary>
        public virtual void OnCreate() { }

        public abstract void OnUpdate();

        /// <summary>
        /// Update always calls OnUpdate, whereas Unity's Update skips a disabled system or one
        /// whose required queries match nothing.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Update() => OnUpdate();
    }
}
