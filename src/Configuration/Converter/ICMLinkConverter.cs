/*
 * Brings a stored link entity in line with a source link by resolving the link's upstream and
 * downstream node names to the node entities of the current model, then mapping the source link
 * type onto TypeLink. ProcessEntity reports true when either node reference or the type changed.
 * The generic object converter's Process calls it for each source link before applying property
 * mappings, and uses that flag to decide whether an existing entity is updated.
 */
namespace FendaVia.Influx.ICM.Configuration.Converter
{
    using System;
    using System.Globalization;
    using System.Linq;
    using FendaVia.Em2s;
    using FendaVia.ICM;
    using FendaVia.Influx.Configuration;
    using FendaVia.Influx.Entities;
    using FendaVia.Influx.ICM.Entities;

    using ICMLink = FendaVia.ICM.Entities.Link;
    using LinkType = FendaVia.ICM.Entities.LinkType;

    /// <summary>
    /// The generic converter's Process drives this class: ProcessEntity runs first, then the
    /// registered property mappings, and an existing entity is updated when either step returns
    /// true.
    /// </summary>
    internal class ICMLinkConverter<TICMLink, TInfluxLink>
        : ICMObjectConverter<TICMLink, TInfluxLink>
        where TICMLink : ICMLink
        where TInfluxLink : Entities.ICMLink
    {
        protected ICMLinkConverter(ICMModel model, ICMProject project)
            : base(model, project)
        {
        }

        /// <summary>
        /// The new modifier hides the base Create, so a call through this type builds a link
        /// converter instead of the base converter, whose ProcessEntity always returns false.
        /// </summary>
        public static new ICMLinkConverter<TICMLink, TInfluxLink> Create(ICMModel model, ICMProject project)
        {
            return new ICMLinkConverter<TICMLink, TInfluxLink>(model, project);
        }

        public override bool ProcessEntity(IConfigurationImportContext context, TICMLink icm, TInfluxLink entity)
        {
            // Both names are resolved before anything is written, so a node that cannot be found
            // throws and leaves the entity untouched.
            var upstream = GetRelatedNode(context.AllEntities, icm.UpStreamNodeName);
            var downStream = GetRelatedNode(context.AllEntities, icm.DownStreamNodeName);

            var result = false;
            // GetRelatedNode never returns null, so comparing Ids is enough; a missing reference
            // on the entity also counts as a change.
            if (entity.DownstreamNode == null || entity.DownstreamNode.Id != downStream.Id)
            {
                entity.DownstreamNode = downStream;
                result = true;
            }

            if (entity.UpstreamNode == null || entity.UpstreamNode.Id != upstream.Id)
            {
                entity.UpstreamNode = upstream;
                result = true;
            }

            // The type is set on every call and a type change sets the result flag. Link types with
            // no mapping throw NotSupportedException.
            var type = entity.Type;
            switch (icm.Type)
            {
                case LinkType.BrWeir:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.BRWEIR;
                    break;
                case LinkType.Conduit:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.COND;
                    break;
                case LinkType.CoWeir:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.COWEIR;
                    break;
                case LinkType.FixPmp:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.FIXPMP;
                    break;
                case LinkType.Flap:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.FLAP;
                    break;
                case LinkType.Orific:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.ORIFIC;
                    break;
                case LinkType.RotPmp:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.ROTPMP;
                    break;
                case LinkType.RSGate:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.RSGATE;
                    break;
                case LinkType.ScrPmp:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.SCRPMP;
                    break;
                case LinkType.Sluice:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.SLUICE;
                    break;
                case LinkType.TrWeir:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.TRWEIR;
                    break;
                case LinkType.VcWeir:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VCWEIR;
                    break;
                case LinkType.VfdPMp:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VFDPMP;
                    break;
                case LinkType.VLDOrf:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VLDORF;
                    break;
                case LinkType.VnWeir:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VNWEIR;
                    break;
                case LinkType.VrGate:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VRGATE;
                    break;
                case LinkType.VsGate:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VSGATE;
                    break;
                case LinkType.VsPPmp:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VSPPMP;
                    break;
                case LinkType.VwWeir:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.VWWEIR;
                    break;
                case LinkType.Weir:
                    entity.Type = FendaVia.Influx.ICM.Entities.TypeLink.WEIR;
                    break;
                default:
                    throw new NotSupportedException();
            }

            // For example, a link stored as COND whose source type is Weir becomes WEIR and
            // returns true even when both nodes are unchanged.
            return result || entity.Type != type;
        }

        /// <summary>
        /// Searches all context entities, keeping only NetworkNode instances whose parent is this
        /// converter's model, and matches the name with invariant, case-insensitive comparison, so
        /// "mh1" finds "MH1".
        /// </summary>
        protected NetworkNode GetRelatedNode(EntityBase[] repository, string nodeId)
        {
            // Nodes of other models with the same name are skipped, but two nodes of this model
            // whose names differ only in case make SingleOrDefault throw
            // InvalidOperationException.
            var node = repository.OfType<NetworkNode>()
                    .Where(e => e.Parent != null && e.Parent.Id == Model.Id)
                    .SingleOrDefault(e => e.Name.Equals(nodeId, StringComparison.InvariantCultureIgnoreCase));

            if (node != null)
            {
                return node;
            }

            // The ArgumentException is not caught here, so it ends ProcessEntity and the Process
            // loop that called it.
            throw new ArgumentException(string.Format(CultureInfo.CurrentCulture, ICMResources.NotFoundNode, nodeId));
        }
    }
}
