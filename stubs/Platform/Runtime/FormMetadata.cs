// Stand-in for the platform's configurator form metadata: the builder interfaces and a service that records them.
namespace Lordetro.Em2s.Configuration.Services;

using System.Linq.Expressions;

public enum AllFieldsBehavior
{
    Omit,
}

public interface IFormTypeMetadataBuilder<T>
{
    IFormTypeMetadataBuilder<T> Show<TProperty>(Expression<Func<T, TProperty>> property);

    IFormTypeMetadataBuilder<T> BeginGroup(string groupName);

    IFormTypeMetadataBuilder<T> EndGroup();
}

public interface IFormMetadataService
{
    IFormTypeMetadataBuilder<T> ForType<T>(AllFieldsBehavior allFieldsBehavior);
}

public interface IFormMetadataBuilder
{
    void Configure(IFormMetadataService metadataService);
}

/// <summary>
/// A named group of a form and the fields it shows, in order.
/// </summary>
public sealed class FormGroup
{
    internal FormGroup(string name)
    {
        Name = name;
    }

    public string Name { get; }

    public List<string> Fields { get; } = new List<string>();
}

/// <summary>
/// The form of one type: the fields shown outside any group, and the groups, in declaration order.
/// </summary>
public sealed class FormTypeMetadata
{
    internal FormTypeMetadata(AllFieldsBehavior allFieldsBehavior)
    {
        AllFieldsBehavior = allFieldsBehavior;
    }

    public AllFieldsBehavior AllFieldsBehavior { get; }

    public List<string> Fields { get; } = new List<string>();

    public List<FormGroup> Groups { get; } = new List<FormGroup>();
}

/// <summary>
/// Records what form metadata builders declare. ForType starts the type's form afresh; Show takes a property of the
/// form's type (e => e.Property); EndGroup closes the open group.
/// </summary>
public class FormMetadataService : IFormMetadataService
{
    private readonly Dictionary<Type, FormTypeMetadata> forms = new Dictionary<Type, FormTypeMetadata>();

    /// <summary>
    /// The form recorded for the type.
    /// </summary>
    public FormTypeMetadata For<T>() => forms[typeof(T)];

    public IFormTypeMetadataBuilder<T> ForType<T>(AllFieldsBehavior allFieldsBehavior)
    {
        var form = new FormTypeMetadata(allFieldsBehavior);
        forms[typeof(T)] = form;
        return new Builder<T>(form);
    }

    private sealed class Builder<T> : IFormTypeMetadataBuilder<T>
    {
        private readonly FormTypeMetadata form;
        private FormGroup openGroup;

        public Builder(FormTypeMetadata form)
        {
            this.form = form;
        }

        public IFormTypeMetadataBuilder<T> Show<TProperty>(Expression<Func<T, TProperty>> property)
        {
            (openGroup?.Fields ?? form.Fields).Add(((MemberExpression)property.Body).Member.Name);
            return this;
        }

        public IFormTypeMetadataBuilder<T> BeginGroup(string groupName)
        {
            openGroup = new FormGroup(groupName);
            form.Groups.Add(openGroup);
            return this;
        }

        public IFormTypeMetadataBuilder<T> EndGroup()
        {
            openGroup = null;
            return this;
        }
    }
}
