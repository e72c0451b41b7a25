// Stand-in for the ICM library's web-service data types (FendaVia.ICM.Execution and .Execution.RTC):
// plain classes exchanged as JSON with the simulation service.
using FendaVia.ICM.Execution.RTC;
using FendaVia.ICM.Results;

namespace FendaVia.ICM.Execution
{
    public enum ICMSimStatus
    {
        notRunned,
        inProgress,
        ICMSimEndedSimulationNoErrors,
        ICMSimEndedSimulationWithErrors,
        ICMSimCanceled,
    }

    /// <summary>
    /// Kinds of input: node flow, node level, catchment rainfall.
    /// </summary>
    public enum InputType
    {
        IwQTM,
        IwZTM,
        IwGlobQTM,
    }

    public enum RegulatorType
    {
        WeirSillLevel,
        OrificeRadialGate,
        PumpStationSetpoint,
    }

    public class Sample
    {
        public DateTime Time { get; set; }
        public double Value { get; set; }
    }

    /// <summary>
    /// The input samples of one object (node or catchment).
    /// </summary>
    public class ObjectSample
    {
        public string Id { get; set; }
        public InputType CodeIW { get; set; }
        public Sample[] Samples { get; set; }
    }

    public class RunParameters
    {
        public string ModelGroup { get; set; }
        public string ModelNetwork { get; set; }
        public string WasteWater { get; set; }
        public int ResultsMultiplier { get; set; }
        public TimeSpan Timeout { get; set; }
        public string RunName { get; set; }
        public string PreviousRunName { get; set; }
        public bool SaveResultAtEnd { get; set; }
        public List<string> SelectedNodeIDs { get; set; }
        public List<string> SelectedLinkIDs { get; set; }
        public List<ICMResultType> ResultTypesToExport { get; set; }
    }

    public class RTCInput
    {
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        public RangeType RangeType { get; set; }
        public Sample[] Samples { get; set; }
    }

    /// <summary>
    /// The control of one link (Id) by its inputs.
    /// </summary>
    public class RTCRegulator
    {
        public string Id { get; set; }
        public bool OverrideOtherControl { get; set; }
        public double InitialValue { get; set; }
        public double ThresholdValue { get; set; }
        public double RatesChangePositive { get; set; }
        public double RatesChangeNegative { get; set; }
        public double DistanceDownStream { get; set; }
        public RegulatorType Type { get; set; }
        public RTCInput[] Inputs { get; set; }
    }
}

namespace FendaVia.ICM.Execution.RTC
{
    using FendaVia.ICM.Execution;

    public enum RangeType
    {
        Constant,
        Water_Level,
        Flow,
    }

    public class RTCPID
    {
        public int MeasurementInterval { get; set; }
        public double FilterCoefficient { get; set; }
        public double Proportional { get; set; }
        public double Integral { get; set; }
        public double Differential { get; set; }
    }

    /// <summary>
    /// An input regulated by PID on the level or flow measured at ObjectId.
    /// </summary>
    public class RTCPIDInput : RTCInput
    {
        public double? Min { get; set; }
        public double? Max { get; set; }
        public RTCPID PID { get; set; }
        public string ObjectId { get; set; }
    }
}
