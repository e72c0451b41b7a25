/*
 * Sets up how ICM data is shown in the configuration tree. Links, nodes and scalar inputs are
 * declared as direct children of an ICM model. A hierarchical model container is then attached
 * under the tree's models node. A second pass over the same model hierarchy adds one localized
 * folder for each hydraulic element, rule and equipment-constraint type.
 */
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Model.Hydraulic;
using Lordetro.Em2s.Configuration.Services;
using Lordetro.Em2s.Configuration.Services.ConfigurationTree;
using FendaVia.Em2s;

namespace FendaVia.Influx.ICM;
public class ICMConfigurationTreeBuilder : IConfigurationTreeServiceBuilder
{
    public void Configure(IConfigurationTreeService treeService)
    {
        ValidationHelper.IsNotNull(treeService);

        // Links, nodes and scalar inputs go straight under a model, without the folders used for
        // the element types added further down.
        treeService.HierarchyForType<ICMModel>()
                .AddChildInHierarchy<ICMLink>()
                .AddChildInHierarchy<ICMNode>()
                .AddChildInHierarchy<ICMScalarInput>();

        // The models node is the parent for the ICM model container, and its Id is passed to
        // AddNode below.
        NodeContainerNode modelNode = treeService.GetModelsNode();

        // DisplayName stays tied to the resource accessor, while Name takes the resource string's
        // value at this moment.
        var modelContainer = EntityContainerNode.Create<ICMModel>()
                                                .WithHierarchicalMode()
                                                .WithDisplayName(LocalizableString.FromResource(() => ICMResources.LabelICMModel))
                                                .WithName(ICMResources.LabelICMModel)
                                                .Build();
        treeService.AddNode(modelContainer, modelNode.Id);

        // Each folder label is looked up under a resource key equal to the entity type's name, so
        // renaming a type needs a matching resource entry. EquipmentConstraints is the exception
        // and uses the explicit key FolderEquipmentConstraints.
        treeService.HierarchyForType<ICMModel>()
            .AddChildInHierarchyAsFolder<Manhole>(LocalizableString.FromResource(typeof(ICMResources), nameof(Manhole)))
            .AddChildInHierarchyAsFolder<Outfall>(LocalizableString.FromResource(typeof(ICMResources), nameof(Outfall)))
            .AddChildInHierarchyAsFolder<Pond>(LocalizableString.FromResource(typeof(ICMResources), nameof(Pond)))
            .AddChildInHierarchyAsFolder<Storage>(LocalizableString.FromResource(typeof(ICMResources), nameof(Storage)))
            .AddChildInHierarchyAsFolder<Weir>(LocalizableString.FromResource(typeof(ICMResources), nameof(Weir)))
            .AddChildInHierarchyAsFolder<Pump>(LocalizableString.FromResource(typeof(ICMResources), nameof(Pump)))
            .AddChildInHierarchyAsFolder<Orifice>(LocalizableString.FromResource(typeof(ICMResources), nameof(Orifice)))
            .AddChildInHierarchyAsFolder<Sluice>(LocalizableString.FromResource(typeof(ICMResources), nameof(Sluice)))
            .AddChildInHierarchyAsFolder<FlapValve>(LocalizableString.FromResource(typeof(ICMResources), nameof(FlapValve)))
            .AddChildInHierarchyAsFolder<Conduit>(LocalizableString.FromResource(typeof(ICMResources), nameof(Conduit)))
            .AddChildInHierarchyAsFolder<GateRule>(LocalizableString.FromResource(typeof(ICMResources), nameof(GateRule)))
            .AddChildInHierarchyAsFolder<WeirRule>(LocalizableString.FromResource(typeof(ICMResources), nameof(WeirRule)))
            .AddChildInHierarchyAsFolder<PumpRule>(LocalizableString.FromResource(typeof(ICMResources), nameof(PumpRule)))
            .AddChildInHierarchyAsFolder<EquipmentConstraints>(LocalizableString.FromResource(typeof(ICMResources), "FolderEquipmentConstraints"));
    }
}
