// Stand-in for the platform's object validation: errors, validation contexts, and the validator
// that applies the property attributes and runs the entities' validation hooks.
using System.Collections;
using System.Collections.ObjectModel;
using System.Reflection;
using FendaVia.Em2s.Configuration;
using RequiredAttribute = System.ComponentModel.DataAnnotations.RequiredAttribute;

namespace FendaVia.Em2s;

public enum ObjectValidationErrorType
{
    Error,
}

public class ObjectValidationError
{
    public ObjectValidationError(ObjectValidationErrorType type, string message)
    {
        Message = message;
    }

    public string Message { get; }
}

public interface IValidatableObject
{
    IEnumerable<ObjectValidationError> Validate();
}

public interface IObjectValidationContext
{
    void AddError(ObjectValidationError error);
}

/// <summary>The one context handed to all validation hooks of an entity.</summary>
internal sealed class EntityValidationContext : IObjectValidationContext, IConfigurationVersionObjectValidationContext
{
    public EntityValidationContext(IReadOnlyList<EntityBase> entities)
    {
        Entities = new ReadOnlyCollection<IEntityBase>(entities.Cast<IEntityBase>().ToList());
        EntityStore = new VersionEntityStore(Entities);
    }

    public List<ObjectValidationError> Errors { get; } = new List<ObjectValidationError>();

    public ReadOnlyCollection<IEntityBase> Entities { get; }

    public IConfigurationVersionEntityStore EntityStore { get; }

    public void AddError(ObjectValidationError error) => Errors.Add(error);

    public void AddValidationExceptionError(IEntityBase entity, Exception exception)
    {
        Errors.Add(new ObjectValidationError(ObjectValidationErrorType.Error, $"{entity.Name}: {exception.Message}"));
    }

    private sealed class VersionEntityStore : IConfigurationVersionEntityStore
    {
        private readonly IReadOnlyList<IEntityBase> entities;

        public VersionEntityStore(IReadOnlyList<IEntityBase> entities)
        {
            this.entities = entities;
        }

        public IEnumerable<T> GetAll<T>() => entities.OfType<T>().ToList();

        public IEnumerator<IEntityBase> GetEnumerator() => entities.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

/// <summary>
/// Validates one entity: the attributes on its properties ([Required]: null or empty;
/// [RequiredEntityReference]: no instance; [PositiveValue] on numbers and TimeSpans: negative, and
/// zero unless allowed), Validate() of the IValidatableObject values held in its properties and
/// collections (the module's objects held are checked the same way, except entities of the store,
/// which only get Validate() called), then its validation hooks.
/// </summary>
internal static class EntityValidator
{
    public static List<ObjectValidationError> Validate(EntityBase entity, IReadOnlyList<EntityBase> entities)
    {
        var context = new EntityValidationContext(entities);
        new Checker(context.Errors, entities).CheckObject(entity);
        entity.RunValidationHooks(context);
        return context.Errors;
    }

    private sealed class Checker
    {
        private readonly List<ObjectValidationError> errors;
        private readonly HashSet<EntityBase> stored;

        public Checker(List<ObjectValidationError> errors, IReadOnlyList<EntityBase> entities)
        {
            this.errors = errors;
            stored = new HashSet<EntityBase>(entities, ReferenceEqualityComparer.Instance);
        }

        public void CheckObject(object value)
        {
            if (value is IValidatableObject validatable)
            {
                errors.AddRange(validatable.Validate());
            }

            foreach (var property in GetProperties(value.GetType()))
            {
                var propertyValue = property.GetValue(value);
                CheckAttributes(property, propertyValue, errors);
                if (propertyValue is IEnumerable items && propertyValue is not string
                    && !(propertyValue is Array array && array.GetType().GetElementType().IsValueType))
                {
                    foreach (var item in items)
                    {
                        CheckHeld(item);
                    }
                }
                else
                {
                    CheckHeld(propertyValue);
                }
            }
        }

        /// <summary>An entity of the store is validated on its own (only its Validate() runs here); anything else held is owned and checked whole.</summary>
        private void CheckHeld(object value)
        {
            if (value is EntityBase entity && stored.Contains(entity))
            {
                if (value is IValidatableObject validatable)
                {
                    errors.AddRange(validatable.Validate());
                }
            }
            else if (value != null && IsPlainObject(value.GetType()))
            {
                CheckObject(value);
            }
        }
    }

    private static bool IsPlainObject(Type type)
    {
        // Only the module's own objects: the platform's and the framework's hold no such attributes.
        var ns = type.Namespace ?? string.Empty;
        return type.IsClass && type.Assembly != typeof(EntityValidator).Assembly && !typeof(Delegate).IsAssignableFrom(type)
               && !ns.StartsWith("System", StringComparison.Ordinal) && !ns.StartsWith("Microsoft", StringComparison.Ordinal);
    }

    private static void CheckAttributes(PropertyInfo property, object value, List<ObjectValidationError> errors)
    {
        if (property.IsDefined(typeof(RequiredAttribute), true)
            && (value == null || value is string { Length: 0 } || value is ICollection { Count: 0 }))
        {
            errors.Add(Error("{0} is required.", property));
        }

        if (property.IsDefined(typeof(RequiredEntityReferenceAttribute), true)
            && (value == null || (value is IEntityReference reference && reference.Instance == null)))
        {
            errors.Add(Error("{0} must reference an entity.", property));
        }

        var positive = property.GetCustomAttribute<PositiveValueAttribute>(true);
        if (positive != null && ToNumber(value) is double number)
        {
            if (number < 0)
            {
                errors.Add(Error("{0} must not be negative.", property));
            }
            else if (number == 0 && !(positive.AllowZero && positive.DecimalIsDefaultValuePermitted))
            {
                errors.Add(Error("{0} must be greater than zero.", property));
            }
        }
    }

    private static double? ToNumber(object value) => value switch
    {
        TimeSpan span => span.Ticks,
        int number => number,
        double number => number,
        _ => null,
    };

    private static ObjectValidationError Error(string format, PropertyInfo property)
    {
        var label = property.GetCustomAttribute<LocalizableDisplayNameAttribute>(true)?.DisplayName ?? property.Name;
        return new ObjectValidationError(ObjectValidationErrorType.Error, string.Format(System.Globalization.CultureInfo.InvariantCulture, format, label));
    }

    /// <summary>Every instance property of the type and its bases, public or not, once each.</summary>
    private static IEnumerable<PropertyInfo> GetProperties(Type type)
    {
        var seen = new HashSet<MethodInfo>();
        for (var current = type; current != null && current != typeof(object); current = current.BaseType)
        {
            foreach (var property in current.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            {
                var getter = property.GetGetMethod(true);
                if (getter != null && property.GetIndexParameters().Length == 0 && seen.Add(getter.GetBaseDefinition()))
                {
                    yield return property;
                }
            }
        }
    }
}
