/*
 * The kinds of real-time control rule: gate, pump or weir.
 */
namespace FendaVia.Influx.ICM.Entities
{
    public enum RTCRuleType
    {
        GATE,
        PUMP,
        WEIR
    }
}
