/*
 * Brings a stored node entity in line with a source node in a fixed order. It first merges the
 * coordinates, where a missing source value keeps the stored one. It then derives a WGS location
 * from the merged coordinates and finally maps the node type. The method returns true when the
 * coordinates, the location or the type changed. The base ProcessEntity runs first but returns
 * false.
 */
namespace FendaVia.Influx.ICM.Configuration
{
    using System;
    using FendaVia.Em2s;
    using FendaVia.ICM;
    using FendaVia.Influx.Configuration;
    using FendaVia.Influx.ICM.Entities;
    using FendaVia.Influx.Spatial;

    using ICMNode = FendaVia.ICM.Entities.Node;
    using NodeType = FendaVia.ICM.Entities.NodeType;

    internal class ICMNodeConverter<TICMNode, TInfluxNode>
        : ICMObjectConverter<TICMNode, TInfluxNode>
        where TICMNode : ICMNode
        where TInfluxNode : Entities.ICMNode
    {
        /// <summary>
        /// Optional: when null, the coordinates are taken to be longitude (X) and latitude (Y)
        /// already.
        /// </summary>
        private readonly ProjectionSystem projection;

        protected ICMNodeConverter(ICMModel model, ICMProject project, ProjectionSystem projection)
            : base(model, project)
        {
            this.projection = projection;
        }

        public static new ICMNodeConverter<TICMNode, TInfluxNode> Create(ICMModel model, ICMProject project, ProjectionSystem projection)
        {
            return new ICMNodeConverter<TICMNode, TInfluxNode>(model, project, projection);
        }

        public override bool ProcessEntity(IConfigurationImportContext context, TICMNode icm, TInfluxNode entity)
        {
            bool result = base.ProcessEntity(context, icm, entity);

            // A coordinate the source has no value for keeps the stored one.
            if (entity.CoordinateX != (icm.CoordinateX ?? entity.CoordinateX) || entity.CoordinateY != (icm.CoordinateY ?? entity.CoordinateY))
            {
                // Both axes are written together; for example stored (10, 20) with source X 15 and
                // Y missing gives (15, 20) and sets the flag.
                entity.CoordinateX = icm.CoordinateX ?? entity.CoordinateX;
                entity.CoordinateY = icm.CoordinateY ?? entity.CoordinateY;
                result = true;
            }

            // The location is recomputed on every call from the merged coordinates, so it follows
            // a projection change even when the coordinates stay the same.
            double longitude = entity.CoordinateX;
            double latitude = entity.CoordinateY;
            if (projection != null)
            {
                var location = (Location)this.projection.ConvertToWgs(entity.CoordinateX, entity.CoordinateY);
                longitude = location.Longitude;
                latitude = location.Latitude;
            }

            // The Location constructor takes latitude first, the reverse of the X and Y order
            // above.
            var wgsLocation = new Location(latitude, longitude);
            // The comparison uses exact doubles. An existing Location object is edited in place
            // rather than replaced, so other holders of that object see the new values.
            if (entity.Location == null || (entity.Location.Latitude != wgsLocation.Latitude || entity.Location.Longitude != wgsLocation.Longitude))
            {
                if (entity.Location == null)
                {
                    entity.Location = wgsLocation;
                }
                else
                {
                    entity.Location.Latitude = wgsLocation.Latitude;
                    entity.Location.Longitude = wgsLocation.Longitude;
                }

                result = true;
            }

            // The type is written on every call and a type change sets the result flag. Unmapped
            // node types throw NotSupportedException.
            var type = entity.Type;
            switch (icm.Type)
            {
                case NodeType.Manhole:
                    entity.Type = Entities.TypeNode.MANHOLE;
                    break;
                case NodeType.Outfall:
                    entity.Type = Entities.TypeNode.OUTFALL;
                    break;
                case NodeType.Pond:
                    entity.Type = Entities.TypeNode.POND;
                    break;
                case NodeType.Storage:
                    entity.Type = Entities.TypeNode.STORAGE;
                    break;
                default:
                    throw new NotSupportedException();
            }

            return result || entity.Type != type;
        }
    }
}
