// Stand-in for the platform's entity store: one in-memory store that serves the configuration
// side and the execution side, with the platform's services.
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.EquipmentConstraint;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Model.Hydraulic;

namespace FendaVia.Em2s;

public class EntityStore : IEntityStore, IExecutionEntityStore, IConfigurationApplication
{
    private readonly List<EntityBase> entities = new List<EntityBase>();

    public EntityStore()
    {
        Services = new ServiceRegistry();
        Services.Register(typeof(IConfigurationApplication), _ => this);
        Services.Register(typeof(IModelExecutionRepository), _ => new ModelExecutionRepository());
        Services.Register(typeof(IControlRuleMergeService), _ => new ControlRuleMergeService());
        Services.Register(typeof(IEquipmentConstraintControlRuleConverterService), _ => new EquipmentConstraintControlRuleConverterService());
        Services.Register(typeof(IEquipmentConstraintManager), _ => new EquipmentConstraintManager(this));
    }

    public ServiceRegistry Services { get; }

    /// <summary>The stored entities, in the order they were added.</summary>
    public IReadOnlyList<EntityBase> All => entities.ToList();

    public IEnumerable<IEntityBase> Entities => All;

    /// <summary>Stores the entity (once) and attaches it: its ServiceProvider becomes <see cref="Services"/>.</summary>
    public T Add<T>(T entity) where T : EntityBase
    {
        if (!entities.Contains(entity))
        {
            entities.Add(entity);
        }

        entity.ServiceProvider = Services;
        return entity;
    }

    public void Remove(EntityBase entity) => entities.Remove(entity);

    /// <summary>Adds the entity when absent, then runs its save hook with a repository over this store.</summary>
    public void Save(EntityBase entity)
    {
        Add(entity);
        if (entity is InfluxEntity influxEntity)
        {
            influxEntity.RunSave(new SaveChangesContext(this));
        }
    }

    /// <summary>The platform's validation of one entity (see EntityValidator); returns the errors.</summary>
    public IList<ObjectValidationError> Validate(EntityBase entity) => EntityValidator.Validate(entity, All);

    public IEnumerable<T> GetEntities<T>() => All.OfType<T>().ToList();

    public IEnumerable<T> GetChildren<T>(IEntityBase parent) => All.Where(e => e.Parent != null && e.Parent.Id == parent.Id).OfType<T>().ToList();

    public IEnumerable<T> FindDescendant<T>(IEntityBase ancestor) => All.Where(e => IsDescendant(e, ancestor)).OfType<T>().ToList();

    public T GetEntity<T>(Guid id) => All.Where(e => e.Id == id).OfType<T>().FirstOrDefault();

    public T GetService<T>() => (T)Services.GetService(typeof(T));

    private static bool IsDescendant(IEntityBase entity, IEntityBase ancestor)
    {
        for (var parent = entity.Parent; parent != null; parent = parent.Parent)
        {
            if (parent.Id == ancestor.Id)
            {
                return true;
            }
        }

        return false;
    }

    private sealed class SaveChangesContext : IInfluxEntitySaveChangesContext, IEntityRepository
    {
        private readonly EntityStore store;

        public SaveChangesContext(EntityStore store)
        {
            this.store = store;
        }

        public IEntityRepository Repository => this;

        public T Get<T>(Guid id) where T : class => store.GetEntity<T>(id);

        public T GetParent<T>(IEntityBase entity) where T : class => entity.Parent == null ? null : store.GetEntity<T>(entity.Parent.Id);
    }
}
