// Stand-in for the platform's entity base types: identity, name, parent, the services of the
// store that holds the entity, and the validation and save hooks that entities override.
using System.Collections.ObjectModel;
using FendaVia.Em2s.Configuration;

namespace FendaVia.Em2s;

public interface IEntityBase
{
    Guid Id { get; }

    string Name { get; set; }

    IEntityBase Parent { get; set; }
}

public interface IInfluxEntity : IEntityBase
{
}

public interface IEntityRepository
{
    T Get<T>(Guid id) where T : class;

    T GetParent<T>(IEntityBase entity) where T : class;
}

public interface IInfluxEntitySaveChangesContext
{
    IEntityRepository Repository { get; }
}

public abstract class EntityBase : IEntityBase
{
    public Guid Id { get; } = Guid.NewGuid();

    public string Name { get; set; }

    public IEntityBase Parent { get; set; }

    /// <summary>The services of the store that holds the entity; set when a store takes it.</summary>
    public IServiceProvider ServiceProvider { get; internal set; }

    protected virtual void OnValidate(ICollection<ObjectValidationError> errors)
    {
    }

    protected virtual void OnValidate(IObjectValidationContext context)
    {
    }

    protected virtual void OnValidate(IConfigurationVersionObjectValidationContext context)
    {
    }

    protected virtual void OnValidateVersionContext(ReadOnlyCollection<IEntityBase> entities, ICollection<ObjectValidationError> errors)
    {
    }

    /// <summary>Runs every validation hook, in the order the platform calls them.</summary>
    internal void RunValidationHooks(EntityValidationContext context)
    {
        OnValidate(context.Errors);
        OnValidate((IObjectValidationContext)context);
        OnValidate((IConfigurationVersionObjectValidationContext)context);
        OnValidateVersionContext(context.Entities, context.Errors);
    }
}

public abstract class InfluxEntity : EntityBase, IInfluxEntity
{
    protected virtual void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
    {
    }

    internal void RunSave(IInfluxEntitySaveChangesContext context) => OnSaveInfluxEntity(context);
}
