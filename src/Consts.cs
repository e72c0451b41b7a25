/*
 * Holds shared constants and a factory for the trace source that classes in this namespace log
 * through.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;

using FendaVia.Em2s;

namespace FendaVia.Influx.ICM;

[ExcludeFromCodeCoverage]
internal static class Consts
{
    public const string DataContractNamespace = "http://schemas.fendavia.com/influx/icm/1.0.0";
    public const int AquadvancedControlRulePriority = 0;

    public static TraceSource CreateTraceSource()
    {
        // Builds the source from this class's namespace string.
        return typeof(Consts).Namespace.Create();
    }
}
