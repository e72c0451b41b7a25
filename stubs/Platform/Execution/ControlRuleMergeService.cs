// Stand-in for the platform's control-rule merge service.
// Rule: rules are compared link by link; a rule whose interval overlaps (start < other end and
// other start < end) the interval of a rule of strictly higher Priority on the same link is
// dropped. Everything else is kept, in the order given.
namespace FendaVia.Influx.Model.Hydraulic;

public interface IControlRuleMergeService
{
    IEnumerable<ControlRuleBase> Merge(IEnumerable<ControlRuleBase> controlRules);
}

public class ControlRuleMergeService : IControlRuleMergeService
{
    public IEnumerable<ControlRuleBase> Merge(IEnumerable<ControlRuleBase> controlRules)
    {
        var rules = controlRules.ToList();
        return rules.Where(r => !rules.Any(o => o.LinkId == r.LinkId
                                                && o.Priority > r.Priority
                                                && o.StartTime < r.EndTime
                                                && r.StartTime < o.EndTime))
                    .ToList();
    }
}
