/*
 * Checks what the ICM module contributes once the platform runtime has started it. This covers its
 * services and web client, its client module name and entity types, its form layouts and
 * configuration tree, its branch of the system hierarchy, and a model synchronized twice from a
 * zipped network CSV. Every test calls TestHost.Start and so works on its own runtime and entity
 * store, which means entities added in one test never reach another.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.ICM.Configuration;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.ICM.Execution;
using FendaVia.Influx.Spatial;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using Xunit;

namespace FendaVia.Influx.ICM.Tests;

/// <summary>
/// Start-up: what ICMModule registers when the platform runtime starts it, and what the platform then
/// builds from those registrations.
/// </summary>
public class StartupTests
{
    [Fact]
    public void StartRegistersServicesClientNameEntityTypesAndUrl()
    {
        // The import service is checked by its name "ICM" and by interface in the store's
        // services, while the web client is resolved through a task execution context built on the
        // same store.
        var runtime = TestHost.Start();

        Assert.IsType<ICMImportService>(runtime.GetImportService("ICM"));
        Assert.IsType<ICMImportService>(runtime.Store.Services.GetService(typeof(IICMImportService)));
        Assert.IsType<ICMWebApi>(new TaskExecutionContext(runtime.Store).ServiceProvider.GetService(typeof(IICMWebApi)));
        Assert.Contains("ICMModule", runtime.ClientModuleNames);
        // Assert.Superset only requires the listed types to be among the registered object types,
        // so the module may register more than these ten.
        var types = runtime.Configurator.ObjectTypes;
        var expected = new HashSet<Type> { typeof(ICMModel), typeof(Weir), typeof(Manhole), typeof(GateRule), typeof(ICMInjectionNode),
            typeof(ICMPID), typeof(ICMScalarInput), typeof(DynamicInputTimeSeries), typeof(DynamicRuleInputDepth), typeof(DynamicRuleInputFlow) };
        Assert.Superset(expected, types.ToHashSet());
        // ICMLink must not be a registered object type, although it still has a form and appears
        // as a child type in the tree.
        Assert.DoesNotContain(typeof(ICMLink), types);
        // ICMEnvironment.Url is static and comes from the ICM:Url key that TestHost.Start puts in
        // the configuration.
        Assert.Equal(TestHost.ServiceUrl, ICMEnvironment.Url);
    }

    [Fact]
    public void FormsShowTheDeclaredFieldsByGroup()
    {
        var forms = TestHost.Start().FormMetadata;

        var model = forms.For<ICMModel>();
        Assert.Equal(AllFieldsBehavior.Omit, model.AllFieldsBehavior);
        Assert.Equal(new[] { ICMResources.GlobalSettings, ICMResources.Inputs, ICMResources.ICMSetting }, model.Groups.Select(g => g.Name));
        // Groups are compared by position, so index 2 is the third group, ICMSetting, and its
        // fields must come in exactly this order.
        Assert.Equal(new[] { "ResultTimeStepMultiplier", "TimeStep", "Timeout", "MaxLimitResult" }, model.Groups[2].Fields);
        Assert.Equal(new[] { "UpstreamNode", "DownstreamNode" }, forms.For<ICMLink>().Fields);
        // GatePositionTimeSeries is expected in two Weir groups, results settings before time
        // series, so one field can sit in more than one group.
        Assert.Equal(new[] { ICMResources.ResultsSetting, ICMResources.TimeSeries },
            forms.For<Weir>().Groups.Where(g => g.Fields.Contains(nameof(Weir.GatePositionTimeSeries))).Select(g => g.Name));
        Assert.Equal(new[] { ICMResources.TimeSeries, ICMResources.ResultsSetting }, forms.For<Orifice>().Groups.Select(g => g.Name));
    }

    [Fact]
    public void TreePutsTheModelContainerUnderModelsWithChildrenAndFolders()
    {
        var tree = TestHost.Start().ConfigurationTree;

        // Assert.Single fails unless the models node has exactly one child, so the ICM model
        // container must be the only one there.
        var container = Assert.IsType<EntityContainerNode>(Assert.Single(tree.GetModelsNode().Children));
        Assert.Equal(typeof(ICMModel), container.EntityType);
        Assert.True(container.HierarchicalMode);
        Assert.Equal(ICMResources.LabelICMModel, container.Name);
        Assert.Equal(ICMResources.LabelICMModel, container.DisplayName.Value);
        var children = tree.GetHierarchy(typeof(ICMModel));
        // The hierarchy mixes child types and folder entries; only the non-folder ones are
        // compared here, in order.
        Assert.Equal(new[] { typeof(ICMLink), typeof(ICMNode), typeof(ICMScalarInput) }, children.Where(c => !c.IsFolder).Select(c => c.ChildType));
        // ToDictionary would throw if two folder entries shared a child type, so each folder type
        // appears once among the 14.
        var folders = children.Where(c => c.IsFolder).ToDictionary(c => c.ChildType, c => c.FolderName.Value);
        Assert.Equal(14, folders.Count);
        Assert.Equal(ICMResources.Weir, folders[typeof(Weir)]);
        Assert.Equal(ICMResources.FolderEquipmentConstraints, folders[typeof(FendaVia.Influx.Model.Hydraulic.EquipmentConstraints)]);
    }

    [Fact]
    public void SystemHierarchyListsEachModelWithItsResultLinksAndNodes()
    {
        var runtime = TestHost.Start();
        Assert.Equal(ICMResources.ICMModel, runtime.HierarchyGroups.Groups[typeof(ICMModel)].Value);
        // Of the four results-saving candidates, C2 saves nothing and M2 has no parent model, so
        // neither should show up below.
        var first = runtime.Store.Add(new ICMModel { Name = "First" });
        var second = runtime.Store.Add(new ICMModel { Name = "Second" });
        var conduit = runtime.Store.Add(new Conduit { Name = "C1", Parent = first, SaveDsFlowResults = true });
        runtime.Store.Add(new Conduit { Name = "C2", Parent = first });
        var manhole = runtime.Store.Add(new Manhole { Name = "M1", Parent = second, SaveLevel = true });
        runtime.Store.Add(new Manhole { Name = "M2", SaveLevel = true });

        var models = runtime.Hierarchies.BuildHierarchy(StandardHierarchies.System).Find(StandardNodes.ModelsNodeId);

        // The models node holds a single ICM branch with one node per model in insertion order;
        // each model node's child 0 holds the conduit and child 1 the manhole.
        var branch = Assert.Single(models.Children);
        Assert.Equal(ICMResources.ICM, branch.Name.Value);
        var modelNodes = branch.Children.Cast<EntityHierarchyNode>().ToList();
        Assert.Equal(new IEntityBase[] { first, second }, modelNodes.Select(n => n.Entity));
        Assert.Equal(new IEntityBase[] { conduit }, modelNodes[0].Children[0].Entities);
        Assert.Empty(modelNodes[0].Children[1].Entities);
        Assert.Empty(modelNodes[1].Children[0].Entities);
        Assert.Equal(new IEntityBase[] { manhole }, modelNodes[1].Children[1].Entities);
    }

    [Fact]
    public void SystemHierarchyWithoutModelsStaysAsItWas()
    {
        var runtime = TestHost.Start();
        runtime.Store.Add(new Conduit { Name = "C1", SaveDsFlowResults = true });

        var hierarchy = runtime.Hierarchies.BuildHierarchy(StandardHierarchies.System);

        // With no ICMModel in the store the models node stays empty and the root keeps one child,
        // even though a conduit saving results exists.
        Assert.False(hierarchy.Find(StandardNodes.ModelsNodeId).HasChildren);
        Assert.Single(hierarchy.Root.Children);
    }

    [Fact]
    public async Task SynchronizeAsyncImportsThroughTheRegisteredServiceAndReportsTheChanges()
    {
        var runtime = TestHost.Start();
        // The model gets a projection from the Lambert93 text so the coordinates in the CSV rows
        // can be placed.
        var model = runtime.Store.Add(new ICMModel { Name = "Model", Projection = runtime.Store.Add(new ProjectionSystem(TestHost.Lambert93)) });
        // A header, then two nodes with coordinates and two links that leave the coordinate
        // columns empty and name their end nodes by NameId.
        string[] network = { "Type,NameId,CoordinateX,CoordinateY,UpStreamNodeName,DownStreamNodeName", "Manhole,N1,700000,6600000",
            "Outfall,N2,700100,6600100", "Conduit,C1,,,N1,N2", "Flap,F1,,,N2,N1" };
        // The first synchronization creates all four entities, from which the flap valve F1 is
        // taken.
        await model.SynchronizeAsync(new AssetConnectorContext(TestHost.Zip(("network.csv", network))));
        var flap = runtime.Store.GetChildren<FlapValve>(model).Single();

        // network[..^1] drops the last row, the Flap line, so this run finds F1 gone: nothing is
        // added, the model is updated, only the flap is deleted, and C1, N1 and N2 remain.
        var result = await model.SynchronizeAsync(new AssetConnectorContext(TestHost.Zip(("network.csv", network[..^1]))));

        Assert.Empty(result.AddedEntities);
        Assert.Contains(model, result.UpdatedEntities);
        Assert.Equal(new EntityBase[] { flap }, result.DeletedEntities);
        Assert.Equal(new[] { "C1", "N1", "N2" }, runtime.Store.GetChildren<IICMEntity>(model).Select(e => e.Name).Order());
    }
}
