/*
 * Pairs a link with the kind of real-time control rule it follows.
 */
namespace FendaVia.Influx.ICM.Entities
{
    public interface IDynamicLinkRule
    {
        ICMLink ICMLink { get; }

        RTCRuleType RTCRuleType { get; }
    }
}
