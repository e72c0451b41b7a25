// Stand-in for the platform's equipment-constraint filter.
// Rule: a constraint whose priority is 0 or below is switched off and is skipped; any other is
// used, whatever the forecast time and the run end.
namespace FendaVia.Influx.EquipmentConstraint;

public static class EquipmentConstraintFilteringHelper
{
    public static bool IsEquipmentConstraintToSkip(int priority, DateTime? forecastTime, DateTime endTime)
    {
        return priority <= 0;
    }
}
