// Stand-in for the platform's control-rule helpers.
using FendaVia.Influx.Model.Hydraulic;

namespace FendaVia.Influx.Extensions.Helpers;

public static class ControlRuleExtensions
{
    /// <summary>A rule is external when it was made from an equipment constraint.</summary>
    public static bool IsExternal(this ControlRuleBase rule) => rule.FromEquipmentConstraint;
}
