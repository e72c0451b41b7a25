/*
 * The kinds a stored link can have. The link converter maps each source link type to exactly one
 * of them and throws for any other type. The type is a data contract, and each member is an
 * EnumMember serialized under its own name, so renaming a member changes its stored form.
 */
namespace FendaVia.Influx.ICM.Entities
{
    using System.Runtime.Serialization;
    using FendaVia.Em2s;

    [DataContract(Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
    [LocalizableDisplayName(typeof(ICMResources), "LinkType")]
    public enum TypeLink
    {
        /// <summary>
        /// The members have no explicit values, so their numbers follow declaration order, and
        /// inserting a member shifts every later one.
        /// </summary>
        [EnumMember]
        COND,
        [EnumMember]
        FLAP,
        [EnumMember]
        ORIFIC,
        [EnumMember]
        SLUICE,
        [EnumMember]
        WEIR,
        [EnumMember]
        VCWEIR,
        [EnumMember]
        FIXPMP,
        [EnumMember]
        VSPPMP,
        [EnumMember]
        ROTPMP,
        [EnumMember]
        VFDPMP,
        [EnumMember]
        SCRPMP,
        [EnumMember]
        VLDORF,
        [EnumMember]
        VSGATE,
        [EnumMember]
        RSGATE,
        [EnumMember]
        VRGATE,
        [EnumMember]
        VWWEIR,
        [EnumMember]
        COWEIR,
        [EnumMember]
        VNWEIR,
        [EnumMember]
        TRWEIR,
        [EnumMember]
        BRWEIR,
    }
}
