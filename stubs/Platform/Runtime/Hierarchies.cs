// Stand-in for the platform's hierarchy view: nodes, hierarchies, extenders, groups and the services that hold them.
namespace FendaVia.Influx.Hierarchies;

using FendaVia.Em2s;

/// <summary>
/// A node of a hierarchy: a name, the entities it lists and its child nodes.
/// </summary>
public class HierarchyNode
{
    private readonly List<HierarchyNode> children = new List<HierarchyNode>();

    public HierarchyNode(LocalizableString name)
        : this(Guid.NewGuid().ToString(), name, Array.Empty<IEntityBase>())
    {
    }

    public HierarchyNode(LocalizableString name, IEnumerable<IEntityBase> entities)
        : this(Guid.NewGuid().ToString(), name, entities)
    {
    }

    internal HierarchyNode(string id, LocalizableString name, IEnumerable<IEntityBase> entities)
    {
        Id = id;
        Name = name;
        Entities = entities.ToList();
    }

    public string Id { get; }

    public LocalizableString Name { get; }

    public IReadOnlyList<IEntityBase> Entities { get; }

    public IReadOnlyList<HierarchyNode> Children => children;

    public bool HasChildren => children.Count > 0;

    public void AddChild(HierarchyNode child)
    {
        children.Add(child);
    }

    internal HierarchyNode Find(string nodeId)
    {
        return Id == nodeId ? this : children.Select(c => c.Find(nodeId)).FirstOrDefault(n => n != null);
    }
}

/// <summary>
/// A node standing for one entity; its id is the entity's id.
/// </summary>
public class EntityHierarchyNode : HierarchyNode
{
    public EntityHierarchyNode(IEntityBase entity)
        : base(entity.Id.ToString(), LocalizableString.FromString(entity.Name), Array.Empty<IEntityBase>())
    {
        Entity = entity;
    }

    public IEntityBase Entity { get; }
}

public static class StandardNodes
{
    public const string ModelsNodeId = "Models";
}

public static class StandardHierarchies
{
    public const string System = "System";
}

/// <summary>
/// A named hierarchy: a root holding the standard models node.
/// </summary>
public class Hierarchy
{
    internal Hierarchy(string name)
    {
        Root = new HierarchyNode(name, LocalizableString.FromString(name), Array.Empty<IEntityBase>());
        Root.AddChild(new HierarchyNode(StandardNodes.ModelsNodeId, LocalizableString.FromString(StandardNodes.ModelsNodeId), Array.Empty<IEntityBase>()));
    }

    public HierarchyNode Root { get; }

    /// <summary>
    /// The node with that id anywhere in the hierarchy, or null.
    /// </summary>
    public HierarchyNode Find(string nodeId)
    {
        return Root.Find(nodeId);
    }
}

public interface IHierarchyBuilderExtender
{
    void Extend(Hierarchy hierarchy);
}

public interface IHierarchyService
{
    void RegisterHierarchyExtender(string hierarchyName, IHierarchyBuilderExtender extender);
}

public interface IHierarchyGroupProvider
{
    void RegisterGroup(LocalizableString groupName, Type entityType);
}

/// <summary>
/// Keeps the extenders registered per hierarchy name; BuildHierarchy makes a fresh hierarchy and runs them on it in
/// registration order.
/// </summary>
public class HierarchyService : IHierarchyService
{
    private readonly Dictionary<string, List<IHierarchyBuilderExtender>> extenders = new Dictionary<string, List<IHierarchyBuilderExtender>>();

    public void RegisterHierarchyExtender(string hierarchyName, IHierarchyBuilderExtender extender)
    {
        if (!extenders.TryGetValue(hierarchyName, out var list))
        {
            list = new List<IHierarchyBuilderExtender>();
            extenders.Add(hierarchyName, list);
        }

        list.Add(extender);
    }

    public Hierarchy BuildHierarchy(string hierarchyName)
    {
        var hierarchy = new Hierarchy(hierarchyName);
        foreach (var extender in extenders[hierarchyName])
        {
            extender.Extend(hierarchy);
        }

        return hierarchy;
    }
}

/// <summary>
/// Keeps the groups of the hierarchy view: an entity type, shown under a label. A type belongs to one group; a later
/// registration of it replaces the label.
/// </summary>
public class HierarchyGroupProvider : IHierarchyGroupProvider
{
    private readonly Dictionary<Type, LocalizableString> groups = new Dictionary<Type, LocalizableString>();

    public IReadOnlyDictionary<Type, LocalizableString> Groups => groups;

    public void RegisterGroup(LocalizableString groupName, Type entityType)
    {
        groups[entityType] = groupName;
    }
}
