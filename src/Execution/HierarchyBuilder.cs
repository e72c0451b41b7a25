/*
 * Adds an ICM branch to an existing hierarchy, with one entity node for each ICM model in the
 * store. Each model node gets a link group and a node group. The groups hold only the entities
 * whose parent is that model and which require results. The branch is attached under the standard
 * models node only when at least one model exists.
 */
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Execution;
using FendaVia.Influx.Hierarchies;
using FendaVia.Influx.ICM.Entities;

namespace FendaVia.Influx.ICM.Execution
{
    public class HierarchyBuilder : IHierarchyBuilderExtender
    {
        private readonly IEntityStore store;

        public HierarchyBuilder(IEntityStore store)
        {
            this.store = store;
        }

        public void Extend(Hierarchy hierarchy)
        {
            hierarchy.IsNotNull();

            var parentNode = new HierarchyNode(LocalizableString.FromString(ICMResources.ICM));
            // The links and nodes are read once and then filtered again for each model, rather
            // than being queried from the store per model.
            var icmLinks = store.GetEntities<ICMLink>();
            var icmNodes = store.GetEntities<ICMNode>();

            foreach (var model in store.GetEntities<ICMModel>())
            {
                var node = new EntityHierarchyNode(model);

                // Entities without a parent never match any model, so they are left out. So are
                // entities whose RequireResult is false.
                node.AddChild(
                        new HierarchyNode(
                            LocalizableString.FromResource(typeof(ICMResources), nameof(ICMResources.ICMLink)),
                            icmLinks.Where(e => e.Parent != null && e.Parent.Id == model.Id && e.RequireResult)));

                node.AddChild(
                        new HierarchyNode(
                            LocalizableString.FromResource(typeof(ICMResources), nameof(ICMResources.ICMNode)),
                            icmNodes.Where(e => e.Parent != null && e.Parent.Id == model.Id && e.RequireResult)));

                parentNode.AddChild(node);
            }

            // When the store has no models, the hierarchy is left unchanged.
            if (parentNode.HasChildren)
            {
                hierarchy.Find(StandardNodes.ModelsNodeId).AddChild(parentNode);
            }
        }
    }
}
