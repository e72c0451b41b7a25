// Stand-in for the platform's configuration attributes, entity references and the validation
// context of a configuration version.
namespace FendaVia.Em2s.Configuration;

/// <summary>Marks a property that the configuration stores.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class ConfigurationPersistableAttribute : Attribute
{
}

/// <summary>
/// On a number or TimeSpan: a negative value is an error; zero is an error unless both zero and
/// the default value are permitted.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class PositiveValueAttribute : Attribute
{
    public PositiveValueAttribute(bool decimalIsDefaultValuePermitted = true, bool allowZero = true)
    {
        DecimalIsDefaultValuePermitted = decimalIsDefaultValuePermitted;
        AllowZero = allowZero;
    }

    public bool DecimalIsDefaultValuePermitted { get; }

    public bool AllowZero { get; }
}

/// <summary>On an entity reference: a reference without an instance is an error.</summary>
[AttributeUsage(AttributeTargets.Property)]
public sealed class RequiredEntityReferenceAttribute : Attribute
{
}

internal interface IEntityReference
{
    IEntityBase Instance { get; }
}

/// <summary>A reference to another entity: the instance and its Id.</summary>
public class EntityReference<T> : IEntityReference where T : class, IEntityBase
{
    public T Instance { get; set; }

    public Guid? Id => Instance?.Id;

    IEntityBase IEntityReference.Instance => Instance;
}

/// <summary>The entities of the configuration version being validated.</summary>
public interface IConfigurationVersionEntityStore : IEnumerable<IEntityBase>
{
    IEnumerable<T> GetAll<T>();
}

public interface IConfigurationVersionObjectValidationContext
{
    IConfigurationVersionEntityStore EntityStore { get; }

    void AddError(ObjectValidationError error);

    void AddValidationExceptionError(IEntityBase entity, Exception exception);
}
