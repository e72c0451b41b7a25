// Stand-in for the platform's equipment-constraint to control-rule converter.
// Rule: for each constraint and each mapping whose PlantEntityMnemonic equals the constraint's,
// one control rule on each mapped model link (a single-element mapping maps one link, a pump-group
// mapping one link per element). The rule kind follows the constraint's Type (GatePosition,
// PumpState, WaterLevel, Flow); its interval is the constraint's period cut to the run's
// [StartTime, EndTime] (rules left empty are dropped); it carries the constraint's priority and
// value, the constraint's Id as rule entity id and the plant entity, which makes it external.
using FendaVia.Influx.Entities;
using FendaVia.Influx.Model.Hydraulic;

namespace FendaVia.Influx.EquipmentConstraint;

public class EquipmentConstraintControlRuleConverterService : IEquipmentConstraintControlRuleConverterService
{
    public IEnumerable<ControlRuleBase> ConvertEquipmentConstraintToControlRule(EquipmentConstraintControlRuleConversionContext context)
    {
        var rules = new List<ControlRuleBase>();
        foreach (var constraint in context.EquipmentConstraints)
        {
            var start = constraint.StartDate > context.StartTime ? constraint.StartDate : context.StartTime;
            var end = constraint.EndDate < context.EndTime ? constraint.EndDate : context.EndTime;
            if (end <= start)
            {
                continue;
            }

            foreach (var mapping in context.EquipmentConstraintHydraulicModelMapping.Where(m => m.PlantEntityMnemonic == constraint.PlantEntityMnemonic))
            {
                foreach (var linkId in GetLinkIds(mapping))
                {
                    rules.Add(CreateRule(constraint, linkId, new InfluxPeriodInterval(start, end))
                        .WithControlRuleEntityId(constraint.Id)
                        .WithEquipmentConstraint(constraint.PlantEntity));
                }
            }
        }

        return rules;
    }

    private static IEnumerable<string> GetLinkIds(EquipmentConstraintHydraulicModelMapping mapping) => mapping switch
    {
        EquipmentConstraintHydraulicSingleElementMapping single => new[] { single.ModelEntityIdentifier },
        EquipmentConstraintPumpGroupControlRuleMapping group => group.EquipmentConstraintPumpGroupElements.Select(e => e.ModelEntityIdentifier),
        _ => Enumerable.Empty<string>(),
    };

    private static ControlRuleBase CreateRule(EquipmentConstraintWithBounds constraint, string linkId, InfluxPeriodInterval interval) => constraint.Type switch
    {
        EquipmentConstraintType.GatePosition => new GatePositionControlRule(linkId, interval, constraint.Priority, constraint.Value),
        EquipmentConstraintType.PumpState => new PumpStateControlRule(linkId, interval, constraint.Priority, constraint.Value),
        EquipmentConstraintType.WaterLevel => new WaterLevelControlRule(linkId, interval, constraint.Priority, constraint.Value, null),
        _ => new FlowControlRule(linkId, interval, constraint.Priority, constraint.Value),
    };
}
