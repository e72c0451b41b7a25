/*
 * The kinds a stored node can have. The node converter maps four source node types onto them and
 * throws NotSupportedException for any other.
 */
namespace FendaVia.Influx.ICM.Entities
{
    using System.Runtime.Serialization;
    using FendaVia.Em2s;

    [DataContract(Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), "NodeType")]
    public enum TypeNode
    {
        [EnumMember]
        MANHOLE,

        [EnumMember]
        OUTFALL,

        [EnumMember]
        STORAGE,

        [EnumMember]
        POND,
    }
}
