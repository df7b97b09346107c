// Stand-in for Unity.Entities: entities that hold components and buffers in memory, with just the
// members that the mod, the example and the tests call. Unity's ECS itself is not here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Unity.Entities
{
    public readonly record struct Entity(int Index);

    public class EntityManager
    {
        // Each entity's components by type; a buffer of T stands under typeof(DynamicBuffer<T>).
        private readonly Dictionary<Entity, Dictionary<Type, object>> entities = new();

        public Entity CreateEntity()
        {
            var entity = new Entity(entities.Count + 1);
            entities[entity] = new Dictionary<Type, object>();
            return entity;
        }

        public bool Exists(Entity entity) => entities.ContainsKey(entity);

        public bool HasComponent<T>(Entity entity) => Has(entity, typeof(T));

        public T GetComponentData<T>(Entity entity) where T : struct => (T)entities[entity][typeof(T)];

        public void AddComponentData<T>(Entity entity, T data) where T : struct => entities[entity][typeof(T)] = data;

        public void SetComponentData<T>(Entity entity, T data) where T : struct => entities[entity][typeof(T)] = data;

        public bool HasBuffer<T>(Entity entity) where T : struct => Has(entity, typeof(DynamicBuffer<T>));

        public DynamicBuffer<T> GetBuffer<T>(Entity entity) where T : struct =>
            new DynamicBuffer<T>((List<T>)entities[entity][typeof(DynamicBuffer<T>)]);

        public DynamicBuffer<T> AddBuffer<T>(Entity entity) where T : struct
        {
            var items = new List<T>();
            entities[entity][typeof(DynamicBuffer<T>)] = items;
            return new DynamicBuffer<T>(items);
        }

        public EntityQuery CreateEntityQuery(params ComponentType[] componentTypes) =>
            new EntityQuery(entities.Keys.Where(entity => componentTypes.All(type => Has(entity, type.Type))).ToList(), this);

        private bool Has(Entity entity, Type type) => entities.TryGetValue(entity, out var components) && components.ContainsKey(type);
    }

    /// <summary>
    /// A view of one entity's buffer: setting an element writes into the entity's buffer.
    /// </summary>
    public readonly struct DynamicBuffer<T> where T : struct
    {
        private readonly List<T> items;

        internal DynamicBuffer(List<T> items) => this.items = items;

        public int Length => items.Count;

        public T this[int index]
        {
            get => items[index];
            set => items[index] = value;
        }

        public void Add(T item) => items.Add(item);
    }

    public class World
    {
        public World(string name) => Name = name;

        public static World DefaultGameObjectInjectionWorld { get; set; }

        public string Name { get; }

        // The stand-in's worlds are never destroyed.
        public bool IsCreated => true;

        public EntityManager EntityManager { get; } = new EntityManager();
    }

    public readonly struct ComponentType
    {
        private ComponentType(Type type) => Type = type;

        public Type Type { get; }

        public static ComponentType ReadOnly<T>() => new ComponentType(typeof(T));
    }

    /// <summary>
    /// The entities that held all the query's component types when it was made.
    /// </summary>
    public class EntityQuery : IDisposable
    {
        private readonly List<Entity> matches;
        private readonly EntityManager entityManager;

        internal EntityQuery(List<Entity> matches, EntityManager entityManager)
        {
            this.matches = matches;
            this.entityManager = entityManager;
        }

        public bool IsEmpty => matches.Count == 0;

        public T GetSingleton<T>() where T : struct
        {
            if (matches.Count != 1)
                throw new InvalidOperationException($"GetSingleton<{typeof(T).Name}>() needs exactly one entity, and {matches.Count} match");
            return entityManager.GetComponentData<T>(matches[0]);
        }

        // The stand-in's queries hold nothing that needs freeing.
        public void Dispose()
        {
        }
    }
}
