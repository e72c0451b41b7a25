/*
 * The import matches source objects to entities by comparing their names to UniqueIdentifier.
 */
namespace FendaVia.Influx.ICM.Entities
{
    using FendaVia.Em2s;

    public interface IICMEntity : IInfluxEntity
    {
        string UniqueIdentifier { get; set; }
    }
}
