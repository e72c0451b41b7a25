// Stand-in for the platform configurator's tree: node types, the builder interfaces and a service that records them.
namespace Lordetro.Em2s.Configuration.Services.ConfigurationTree;

using FendaVia.Em2s;

/// <summary>
/// A node of the configurator tree.
/// </summary>
public abstract class ConfigurationTreeNode
{
    private readonly List<ConfigurationTreeNode> children = new List<ConfigurationTreeNode>();

    protected ConfigurationTreeNode(string name, LocalizableString displayName)
    {
        Name = name;
        DisplayName = displayName;
    }

    public Guid Id { get; } = Guid.NewGuid();

    public string Name { get; }

    public LocalizableString DisplayName { get; }

    public ConfigurationTreeNode Parent { get; private set; }

    public IReadOnlyList<ConfigurationTreeNode> Children => children;

    internal void Attach(ConfigurationTreeNode child)
    {
        child.Parent = this;
        children.Add(child);
    }

    internal IEnumerable<ConfigurationTreeNode> SelfAndDescendants()
    {
        return children.SelectMany(c => c.SelfAndDescendants()).Prepend(this);
    }
}

/// <summary>
/// A node that only groups other nodes (the standard models node is one).
/// </summary>
public class NodeContainerNode : ConfigurationTreeNode
{
    public NodeContainerNode(string name, LocalizableString displayName)
        : base(name, displayName)
    {
    }
}

/// <summary>
/// A node listing the entities of one type, flat or, in hierarchical mode, with their hierarchy children.
/// </summary>
public class EntityContainerNode : ConfigurationTreeNode
{
    internal EntityContainerNode(Type entityType, string name, LocalizableString displayName, bool hierarchicalMode)
        : base(name, displayName)
    {
        EntityType = entityType;
        HierarchicalMode = hierarchicalMode;
    }

    public Type EntityType { get; }

    public bool HierarchicalMode { get; }

    public static EntityContainerNodeBuilder Create<T>()
    {
        return new EntityContainerNodeBuilder(typeof(T));
    }
}

/// <summary>
/// Builds an EntityContainerNode.
/// </summary>
public class EntityContainerNodeBuilder
{
    private readonly Type entityType;
    private bool hierarchicalMode;
    private LocalizableString displayName;
    private string name;

    internal EntityContainerNodeBuilder(Type entityType)
    {
        this.entityType = entityType;
    }

    public EntityContainerNodeBuilder WithHierarchicalMode()
    {
        hierarchicalMode = true;
        return this;
    }

    public EntityContainerNodeBuilder WithDisplayName(LocalizableString displayName)
    {
        this.displayName = displayName;
        return this;
    }

    public EntityContainerNodeBuilder WithName(string name)
    {
        this.name = name;
        return this;
    }

    public EntityContainerNode Build()
    {
        return new EntityContainerNode(entityType, name, displayName, hierarchicalMode);
    }
}

public interface IHierarchyForTypeBuilder<T>
{
    IHierarchyForTypeBuilder<T> AddChildInHierarchy<TChild>();

    IHierarchyForTypeBuilder<T> AddChildInHierarchyAsFolder<TChild>(LocalizableString folderName);
}

public interface IConfigurationTreeService
{
    IHierarchyForTypeBuilder<T> HierarchyForType<T>();

    NodeContainerNode GetModelsNode();

    void AddNode(ConfigurationTreeNode node, Guid parentId);
}

public interface IConfigurationTreeServiceBuilder
{
    void Configure(IConfigurationTreeService treeService);
}

/// <summary>
/// A child type in an entity type's hierarchy; FolderName is null when the children sit directly under the parent.
/// </summary>
public sealed class HierarchyChild
{
    internal HierarchyChild(Type childType, LocalizableString folderName)
    {
        ChildType = childType;
        FolderName = folderName;
    }

    public Type ChildType { get; }

    public LocalizableString FolderName { get; }

    public bool IsFolder => FolderName != null;
}

/// <summary>
/// Records what tree builders declare: a root holding the standard models node, the nodes added under them, and per
/// entity type its hierarchy children in order.
/// </summary>
public class ConfigurationTreeService : IConfigurationTreeService
{
    private readonly Dictionary<Type, List<HierarchyChild>> hierarchies = new Dictionary<Type, List<HierarchyChild>>();
    private readonly NodeContainerNode modelsNode = new NodeContainerNode("Models", LocalizableString.FromString("Models"));

    public ConfigurationTreeService()
    {
        Root.Attach(modelsNode);
    }

    public NodeContainerNode Root { get; } = new NodeContainerNode("Root", LocalizableString.FromString("Root"));

    public IReadOnlyList<HierarchyChild> GetHierarchy(Type parentType)
    {
        return hierarchies[parentType];
    }

    public ConfigurationTreeNode Find(Guid id)
    {
        return Root.SelfAndDescendants().FirstOrDefault(n => n.Id == id);
    }

    public NodeContainerNode GetModelsNode()
    {
        return modelsNode;
    }

    public void AddNode(ConfigurationTreeNode node, Guid parentId)
    {
        Find(parentId).Attach(node);
    }

    public IHierarchyForTypeBuilder<T> HierarchyForType<T>()
    {
        if (!hierarchies.TryGetValue(typeof(T), out var children))
        {
            children = new List<HierarchyChild>();
            hierarchies.Add(typeof(T), children);
        }

        return new HierarchyForTypeBuilder<T>(children);
    }

    private sealed class HierarchyForTypeBuilder<T> : IHierarchyForTypeBuilder<T>
    {
        private readonly List<HierarchyChild> children;

        public HierarchyForTypeBuilder(List<HierarchyChild> children)
        {
            this.children = children;
        }

        public IHierarchyForTypeBuilder<T> AddChildInHierarchy<TChild>()
        {
            children.Add(new HierarchyChild(typeof(TChild), null));
            return this;
        }

        public IHierarchyForTypeBuilder<T> AddChildInHierarchyAsFolder<TChild>(LocalizableString folderName)
        {
            children.Add(new HierarchyChild(typeof(TChild), folderName));
            return this;
        }
    }
}
