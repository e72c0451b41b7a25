// Stand-in for the platform's equipment-constraint manager.
// Rule: Get returns the EquipmentConstraintWithBounds entities of the store whose period overlaps
// the query's (constraint start < query end and query start < constraint end), in store order.
using FendaVia.Em2s;

namespace FendaVia.Influx.EquipmentConstraint;

public class EquipmentConstraintManager : IEquipmentConstraintManager
{
    private readonly EntityStore store;

    public EquipmentConstraintManager(EntityStore store)
    {
        this.store = store;
    }

    public IEnumerable<EquipmentConstraintWithBounds> Get(EquipmentConstraintQuery query)
    {
        return store.All.OfType<EquipmentConstraintWithBounds>()
            .Where(c => c.StartDate < query.EndDate && query.StartDate < c.EndDate)
            .ToList();
    }
}
