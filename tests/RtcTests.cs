using FendaVia.Em2s;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.TimeSeries;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Execution.RTC;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.EquipmentConstraint;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Extensions.Helpers;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.ICM.Execution;
using FendaVia.Influx.Model.Hydraulic;
using FendaVia.Influx.Spatial;
using Xunit;

namespace FendaVia.Influx.ICM.Tests;

/// <summary>
/// Real-time control: dynamic rules under the model and equipment constraints mapped to its links become
/// control rules, are merged and are sent as RTC regulators; the service's results for a regulated link follow them.
/// </summary>
public class RtcTests
{
    private static readonly string[] Network =
    {
        "Type,NameId,CoordinateX,CoordinateY,UpStreamNodeName,DownStreamNodeName",
        "Manhole,N1,700000,6600000", "Manhole,N2,700100,6600000", "Storage,N3,700200,6600000", "Outfall,N4,700300,6600000",
        "VcWeir,W1,,,N1,N2", "VsGate,S1,,,N2,N3", "FixPmp,P1,,,N3,N4",
    };

    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    private readonly EntityStore store = TestHost.Start().Store;
    private readonly DateTime slot = DateTime.UtcNow.RoundDate(TimeSpan.FromMinutes(5));
    private readonly ICMModel model;
    private readonly Weir weir;
    private readonly Sluice sluice;
    private readonly Pump pump;

    public RtcTests()
    {
        model = store.Add(new ICMModel { Name = "Model", Projection = store.Add(new ProjectionSystem(TestHost.Lambert93)) });
        model.SynchronizeAsync(new AssetConnectorContext(TestHost.Zip(("network.csv", Network)))).GetAwaiter().GetResult();
        (model.ModelGroup, model.ModelNetwork, model.MaxLimitResult) = ("Group", "Network", 1000);
        (model.TimeStep, model.ResultTimeStepMultiplier, model.InputTimeStep) = (Minute, 5, 5 * Minute);
        (model.Initialization, model.HindCastOffset, model.Forecast) = (60 * Minute, 15 * Minute, 60 * Minute);
        store.Save(model);

        var links = store.GetChildren<ICMLink>(model).ToDictionary(l => l.Name);
        (weir, sluice, pump) = ((Weir)links["W1"], (Sluice)links["S1"], (Pump)links["P1"]);
        (weir.SaveGatePositionResults, weir.MinPosition, weir.MinHeight, weir.MaxHeight) = (true, 0.5, 0.5, 2);
        (sluice.SaveGatePositionResults, sluice.MaxHeight, sluice.MinFlow, sluice.MaxFlow) = (true, 2, 0.05, 0.9);
        pump.SavePumpStateResults = true;
        foreach (var link in links.Values)
        {
            store.Save(link);
        }
    }

    [Fact]
    public void ScheduledRun_SendsRulesAndConstraintsAsRegulators_AndResultsFollowThem()
    {
        var api = new RecordingApi();
        store.Services.Register(typeof(IICMWebApi), _ => api);

        // W1: 1 then 2 in the hindcast, 3 in the forecast. S1: a level at N2 (min from the input, max from the link), then a
        // flow on S1 (bounds from the link). P1: a rule whose condition holds at the hindcast end (-15 min), not at the forecast.
        store.Save(new WeirRule { Link = weir, HindcastInput = Input<DynamicInputTimeSeries>((-120, 1), (-45, 2)), ForecastInput = Input<DynamicInputTimeSeries>((0, 3)) });
        var depth = Input<DynamicRuleInputDepth>((-120, 1.2));
        (depth.Node, depth.Min) = (store.GetChildren<ICMNode>(model).Single(n => n.Name == "N2"), 0.1);
        var flow = Input<DynamicRuleInputFlow>((0, 0.4));
        flow.Link = sluice;
        store.Save(new GateRule { Link = sluice, HindcastInput = depth, ForecastInput = flow });
        var always = Input<DynamicInputTimeSeries>((-120, 1));
        store.Save(new PumpRule { Link = pump, HindcastInput = always, ForecastInput = always, ConditionValue = 1, ConditionTimeSeries = Series((-120, 1), (-10, 0)) });

        // Constraints: gate G-1 (top sill, relative positions) on W1 from +30 to +45 min, over W1's own rules; pump group PG-1 a flow on P1.
        var gate = store.Add(new Gate { OpeningDirection = OpeningDirectionEnum.TopSeuil, GatePositionTimeSeries = new ScalarTimeSeries("Position", new Quantity("m")) });
        var constraints = store.Add(new EquipmentConstraints { ModelId = model.Id });
        constraints.EquipmentConstraintHydraulicSingleElementRulesMapping.Add(new() { PlantEntityMnemonic = "G-1", ModelEntityIdentifier = "W1" });
        var group = new EquipmentConstraintPumpGroupControlRuleMapping { PlantEntityMnemonic = "PG-1" };
        group.EquipmentConstraintPumpGroupElements.Add(new() { ModelEntityIdentifier = "P1" });
        constraints.EquipmentConstraintPumpGroupControlRulesMapping.Add(group);
        store.Add(new EquipmentConstraintWithBounds { PlantEntityMnemonic = "G-1", PlantEntity = gate, Type = EquipmentConstraintType.GatePosition, StartDate = slot.AddMinutes(30), EndDate = slot.AddMinutes(45), Value = 0.25, Priority = 1 });
        store.Add(new EquipmentConstraintWithBounds { PlantEntityMnemonic = "PG-1", Type = EquipmentConstraintType.Flow, StartDate = slot.AddMinutes(15), EndDate = slot.AddMinutes(90), Value = 0.8, Priority = 1 });

        model.Execute(new TaskExecutionContext(store) { CurrentTime = slot });

        // Hindcast (-75 to -15 min) then forecast (-15 to +60 min): one regulator a link, its type by the link's kind.
        Assert.Equal(2, api.Regulators.Count);
        Assert.All(api.Regulators, s => Assert.Equal(new[] { ("W1", RegulatorType.WeirSillLevel), ("S1", RegulatorType.OrificeRadialGate), ("P1", RegulatorType.PumpStationSetpoint) }, s.Select(r => (r.Id, r.Type))));
        var forecast = api.Regulators[1].ToDictionary(r => r.Id);

        // W1's inputs in time order: hindcast rules, forecast rules but the one from +30 min, merged away by the constraint's
        // higher priority, then the constraint (0.25 + MinPosition 0.5) in its window.
        var w1 = forecast["W1"].Inputs;
        Assert.Equal(new[] { "-15:2 0:2", "15:3 45:3 60:3", "30:0.75" }, w1.Select(i => string.Join(" ", i.Samples.Select(s => FormattableString.Invariant($"{Minutes(s.Time)}:{s.Value}")))));
        Assert.Equal((slot.AddMinutes(30), slot.AddMinutes(45)), (w1[2].Start, w1[2].End));
        var (level, setPoint) = (Assert.IsType<RTCPIDInput>(forecast["S1"].Inputs[0]), Assert.IsType<RTCPIDInput>(forecast["S1"].Inputs[1]));
        Assert.Equal((RangeType.Water_Level, "N2", (double?)0.1, (double?)2, -20d), (level.RangeType, level.ObjectId, level.Min, level.Max, level.PID.Proportional));
        Assert.Equal((RangeType.Flow, "S1", (double?)0.05, (double?)0.9), (setPoint.RangeType, setPoint.ObjectId, setPoint.Min, setPoint.Max));
        Assert.Equal((15d, 0.8), (Minutes(forecast["P1"].Inputs.Single().Samples[0].Time), forecast["P1"].Inputs.Single().Samples[0].Value));

        Assert.Equal(new[] { 1, 2, 2, 3, 0.75, 3 }, At(weir.GatePositionTimeSeries, -75, -45, 10, 15, 30, 45));
        Assert.Equal(new[] { 1.2, 1.2, 0.4 }, At(sluice.GatePositionTimeSeries, -75, 10, 15));
        Assert.Equal(new[] { 1, 1, 0, 0.8 }, At(pump.PumpStateTimeSeries, -75, -20, 0, 15));
    }

    [Fact]
    public void DynamicRule_GivesOneControlRulePerInputSampleInterval()
    {
        var depth = Input<DynamicRuleInputDepth>((-30, 1), (-15, 2));
        depth.Node = store.GetChildren<ICMNode>(model).Single(n => n.Name == "N1");
        var rule = store.Add(new WeirRule { Link = weir, HindcastInput = depth, ForecastInput = Input<DynamicInputTimeSeries>((0, 5), (30, 6)) });

        var rules = new ControlRuleConverter().ConvertIcmControlRuleIntoHydraulicModelControlRule(slot, slot.AddMinutes(-30), slot.AddMinutes(60), new[] { rule }).ToList();

        // Hindcast samples every 15 min up to the forecast time, each held to the next; then forecast samples after it, the last held to the end.
        Assert.Equal(new[] { ("WaterLevelControlRule", -30d, -15d, 1d), ("WaterLevelControlRule", -15, 0, 2), ("WaterLevelControlRule", 0, 0, 2),
                ("TimeControlRule", 15, 30, 5), ("TimeControlRule", 30, 45, 6), ("TimeControlRule", 45, 60, 6), ("TimeControlRule", 60, 60, 6) },
            rules.Select(r => (r.GetType().Name, Minutes(r.StartTime), Minutes(r.EndTime), r.Value)));
        Assert.All(rules, r => Assert.Equal(("W1", (Guid?)rule.Id, false), (r.LinkId, r.ControlRuleId, r.IsExternal())));
        Assert.Equal("N1", ((WaterLevelControlRule)rules[0]).NodeId);
    }

    [Fact]
    public void ConstraintRules_BecomeGateOpeningsAndSetPointsThroughTheLinksPid()
    {
        // Positions given as levels: 12.5 on a bottom-sill gate whose low invert is 12.25 is an opening of 0.25.
        var gate = store.Add(new Gate { HasAbsoluteGatePosition = true, LowInvert = 12.25, GatePositionTimeSeries = new ScalarTimeSeries("Level", new Quantity("m")) });
        weir.PID.Proportional = -5;
        var context = new ControlRuleToRtcRegulatorConversionContext(store, slot, model) { SimulationEndTime = slot.AddMinutes(60) };
        context.ControlRules.Add(new GatePositionControlRule("W1", Between(-30, 0), 1, 12.5).WithEquipmentConstraint(gate));
        context.ControlRules.Add(new WaterLevelControlRule("W1", Between(0, 60), 1, 1.5, null).WithEquipmentConstraint(gate));
        context.ControlRules.Add(new FlowControlRule("S1", Between(10, 20), 1, 0.3).WithEquipmentConstraint(gate));

        var regulators = new ControlRuleConverter().ConvertControlRuleIntoRTCRegulator(context).ToDictionary(r => r.Id);

        // W1: the hindcast opening in its window, then a level measured at its regulation node N1, bounded by its heights, with its PID.
        var (opening, level) = (regulators["W1"].Inputs[0], Assert.IsType<RTCPIDInput>(regulators["W1"].Inputs[1]));
        Assert.Equal((RangeType.Constant, 0.25, slot.AddMinutes(-30), slot), (opening.RangeType, opening.Samples.Single().Value, opening.Start, opening.End));
        Assert.Equal((RangeType.Water_Level, "N1", (double?)0.5, (double?)2, -5d, 1.5), (level.RangeType, level.ObjectId, level.Min, level.Max, level.PID.Proportional, level.Samples.Single().Value));
        var flow = Assert.IsType<RTCPIDInput>(regulators["S1"].Inputs.Single());
        Assert.Equal((RangeType.Flow, "S1", 0.3, -20d), (flow.RangeType, flow.ObjectId, flow.Samples.Single().Value, flow.PID.Proportional));
        Assert.Equal(((double?)0.05, (double?)0.9), (flow.Min, flow.Max)); // the link's flow bounds
    }

    private double Minutes(DateTime time) => (time - slot).TotalMinutes;

    private InfluxPeriodInterval Between(int from, int to) => new(slot.AddMinutes(from), slot.AddMinutes(to));

    private double[] At(ScalarTimeSeries series, params int[] minutes) => minutes.Select(m => series.GetDataSample(slot.AddMinutes(m)).Value).ToArray();

    private ScalarTimeSeries Series(params (int Minute, double Value)[] values)
    {
        var series = new ScalarTimeSeries();
        foreach (var (minute, value) in values)
        {
            series.SetValue(slot.AddMinutes(minute), value);
        }

        return series;
    }

    private T Input<T>(params (int Minute, double Value)[] values) where T : ICMScalarInput, new() =>
        new T { SourceTimeSeries = Series(values), AggregationPeriod = 15 * Minute };
}
