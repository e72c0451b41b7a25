// Stand-in for the platform's localizable texts: strings resolved by name through a resource
// class's ResourceManager, and the display-name attribute that names one.
using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Resources;

namespace FendaVia.Em2s;

public class LocalizableString
{
    private readonly string text;

    private LocalizableString(Type resourceType, string resourceName, string text)
    {
        ResourceType = resourceType;
        ResourceName = resourceName;
        this.text = text;
    }

    public Type ResourceType { get; }

    public string ResourceName { get; }

    /// <summary>The text in the current UI culture.</summary>
    public string Value => ResourceType == null ? text : Resolve(ResourceType, ResourceName);

    public static LocalizableString FromResource(Type resourceType, string resourceName)
    {
        return new LocalizableString(resourceType, resourceName, null);
    }

    /// <summary>From a resource property, e.g. <c>() =&gt; Resources.Label</c>.</summary>
    public static LocalizableString FromResource(Expression<Func<string>> resourceProperty)
    {
        var member = ((MemberExpression)resourceProperty.Body).Member;
        return FromResource(member.DeclaringType, member.Name);
    }

    public static LocalizableString FromString(string value) => new LocalizableString(null, null, value);

    /// <summary>Reads the entry through the resource class's static (usually internal) ResourceManager property.</summary>
    private static string Resolve(Type resourceType, string name)
    {
        var property = resourceType.GetProperty("ResourceManager", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
        var manager = (ResourceManager)property.GetValue(null);
        return manager.GetString(name, CultureInfo.CurrentUICulture);
    }
}

[AttributeUsage(AttributeTargets.Class | AttributeTargets.Enum | AttributeTargets.Property)]
public sealed class LocalizableDisplayNameAttribute : Attribute
{
    public LocalizableDisplayNameAttribute(Type resourceType, string resourceName)
    {
        ResourceType = resourceType;
        ResourceName = resourceName;
    }

    public Type ResourceType { get; }

    public string ResourceName { get; }

    public string DisplayName => LocalizableString.FromResource(ResourceType, ResourceName).Value;
}
