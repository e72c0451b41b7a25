/*
 * Read-only control settings: initial value, threshold, and positive and negative change rates.
 */
namespace FendaVia.Influx.ICM.Entities
{
    public interface IControlableNetworkElement
    {
        double InitialValue { get; }

        double ThresholdValue { get; }

        double RatesChangePositive { get; }

        double RatesChangeNegative { get; }
    }
}
