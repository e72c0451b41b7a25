// Stand-in for the platform's entity store interfaces, as the configuration, hierarchy and
// execution sides see the store.
using FendaVia.Em2s;

namespace FendaVia.Em2s.Execution
{
    public interface IEntityStore
    {
        IEnumerable<T> GetEntities<T>();
    }
}

namespace FendaVia.Influx.Execution
{
    public interface IExecutionEntityStore
    {
        IEnumerable<IEntityBase> Entities { get; }

        /// <summary>The entities whose Parent is the given one.</summary>
        IEnumerable<T> GetChildren<T>(IEntityBase parent);

        /// <summary>The entities that have the given one anywhere up their Parent chain.</summary>
        IEnumerable<T> FindDescendant<T>(IEntityBase ancestor);

        T GetEntity<T>(Guid id);

        T GetService<T>();
    }
}

namespace FendaVia.Influx.Configuration
{
    /// <summary>The configuration side of the platform: its entities, and adding, saving and removing them.</summary>
    public interface IConfigurationApplication
    {
        IReadOnlyList<EntityBase> All { get; }

        void Save(EntityBase entity);

        void Remove(EntityBase entity);
    }
}
