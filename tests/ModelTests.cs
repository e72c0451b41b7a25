/*
 * Imports a six-node chain through the model's SynchronizeAsync and indexes every child entity by
 * name for the tests. The tests then change save flags and save entities through the store, whose
 * save attaches or drops result series and fills regulation defaults. They also call the model's
 * sewer-profile conversion, its validation and its link end-node lookups. SewerChain must run
 * before the conversion, because it turns on and saves the depth and gate-position results that
 * the conversion reads.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.Model.Hydraulic;
using FendaVia.Influx.Runtime.Client;
using FendaVia.Influx.Spatial;
using Xunit;

namespace FendaVia.Influx.ICM.Tests;

/// <summary>Save hooks, sewer profile and link end-node lookup on an imported model.</summary>
public class ModelTests
{
    /// <summary>
    /// The chain runs from N1 to N6 with one link between each pair, plus P1 back to N1. VcWeir and
    /// VsGate rows become Weir and Sluice. The two added columns hold the sluice's and orifice's
    /// invert levels and the orifice's diameter.
    /// </summary>
    private static readonly string[] Network =
    {
        "Type,NameId,CoordinateX,CoordinateY,FloodLevel,UpStreamNodeName,DownStreamNodeName,Length,Height,UpStreamInvertLevel,DsStreamInvertLevel,Crest,MinHeight,MaxHeight,MaxOpening,InvertLevel,Diameter",
        "Manhole,N1,700000,6600000,12.5", "Manhole,N2,700100,6600000,12", "Manhole,N3,700200,6600000,11.5",
        "Manhole,N4,700300,6600000,11", "Manhole,N5,700400,6600000,10.5", "Outfall,N6,700500,6600000,10",
        "Conduit,C1,,,,N1,N2,100,1250,10.5,10.25", "VcWeir,W1,,,,N2,N3,,,,,8.5,0.5,2", "Conduit,C2,,,,N3,N4,50,800,9.75,9.5",
        "VsGate,S1,,,,N4,N5,,,,,,,,1.5,9", "Orific,O1,,,,N5,N6,,,,,,,,,8.75,0.5", "FixPmp,P1,,,,N6,N1",
    };

    /// <summary>
    /// A fixed UTC instant, so the formatted times in the sewer-profile assertions do not depend on
    /// the clock.
    /// </summary>
    private static readonly DateTime Time = new(2024, 1, 1, 12, 0, 0, DateTimeKind.Utc);

    private readonly EntityStore store = TestHost.Start().Store;
    private readonly ICMModel model;
    private readonly Dictionary<string, InfluxEntity> entities;

    public ModelTests()
    {
        model = store.Add(new ICMModel { Name = "Model", Projection = store.Add(new ProjectionSystem(TestHost.Lambert93)) });
        // GetAwaiter().GetResult() waits for the import, because a constructor cannot await.
        model.SynchronizeAsync(new AssetConnectorContext(TestHost.Zip(("network.csv", Network)))).GetAwaiter().GetResult();
        // Names are unique across nodes and links, or ToDictionary would throw.
        entities = store.GetChildren<InfluxEntity>(model).ToDictionary(e => e.Name);
    }

    [Fact]
    public void Save_FollowsTheSaveFlags_GivesRuleAndRegulationDefaults_AndBumpsTheModelVersion()
    {
        var (node, weir, pump) = (Get<ICMNode>("N1"), Get<Weir>("W1"), Get<Pump>("P1"));
        (node.SaveLevel, weir.SaveDsFlowResults, weir.SaveGatePositionResults, pump.SavePumpStateResults) = (true, true, true, true);
        (weir.RegulationNodeId, weir.PID) = (null, null);
        // Each entity is saved on its own, and the save attaches the series that the flags choose.
        Save(node, weir, pump);

        Assert.Equal(new[] { ICMResources.LevelTimeSeries, ICMResources.DsFlowTimeSeries, ICMResources.GatePositionTimeSeries, ICMResources.PumpStateTimeSeries },
            new[] { node.LevelTimeSeries, weir.DsFlowTimeSeries, weir.GatePositionTimeSeries, pump.PumpStateTimeSeries }.Select(s => s.Name));
        // N1's SaveInflow is not set, so no inflow series is attached.
        Assert.Null(node.InflowTimeSeries);
        // The default regulation node, N2, is W1's upstream end in the network, and the default
        // proportional gain is -20.
        Assert.Equal(("N2", -20d), (weir.RegulationNodeId, weir.PID.Proportional));

        (node.SaveLevel, weir.SaveGatePositionResults, pump.SavePumpStateResults) = (false, false, false);
        Save(node, weir, pump);

        // Saving with a flag off drops that series again.
        Assert.Equal(new ScalarTimeSeries[] { null, null, null }, new[] { node.LevelTimeSeries, weir.GatePositionTimeSeries, pump.PumpStateTimeSeries });
        // The DsFlow flag stays on, so its series is kept.
        Assert.NotNull(weir.DsFlowTimeSeries);

        var rule = new WeirRule { Link = weir };
        store.Save(rule);
        model.ModelVersion = "old";
        store.Save(model);

        // Saving a rule on the weir gives the rule the weir's model as its parent.
        Assert.Same(model, rule.Parent);
        // Saving the model replaces whatever version it held.
        Assert.NotEqual("old", model.ModelVersion);
    }

    [Fact]
    public void ConvertToSewerItems_GivesConduitsAndGatesAlongTheChain()
    {
        var chain = SewerChain();
        // All samples sit before the asked time; C2 gets an upstream depth only, so its downstream
        // end has none.
        Get<ICMLink>("C1").UsDepthTimeSeries.SetValue(Time.AddMinutes(-10), 0.5);
        Get<ICMLink>("C1").DsDepthTimeSeries.SetValue(Time.AddMinutes(-5), 0.25);
        Get<ICMLink>("C2").UsDepthTimeSeries.SetValue(Time.AddMinutes(-5), 0.25);
        Get<Weir>("W1").GatePositionTimeSeries.SetValue(Time.AddMinutes(-5), 1.25);

        // For C1, the upstream level is 0.5 + invert 10.5 = 11 and the downstream level is 0.25 +
        // 10.25 = 10.5, each at its sample's own time.
        var items = model.ConvertToSewerItems(chain, Time, new FormattedDataSampleConverter());

        // Items keep the chain's order. The weir, the sluice and the orifice each give one gate,
        // placed at the conduit length run so far: 100 after C1, and 150 after C1 and C2.
        Assert.Equal(new[] { "C1", "W1", "C2", "S1", "O1" }, items.Select(i => i.Name));
        var (c1, c2) = ((SewerConduit)items[0], (SewerConduit)items[2]);
        // Ground levels are the end nodes' flood levels, 12.5 and 12. Roofs are the inverts plus
        // the 1250 height read as 1.25: 10.5 + 1.25 = 11.75 and 10.25 + 1.25 = 11.5.
        Assert.Equal((100d, 12.5, 12d, 10.5, 10.25, 11.75, 11.5), (c1.Length, c1.UpstreamGround, c1.DownstreamGround, c1.UpstreamInvert, c1.DownstreamInvert, c1.UpstreamRoof, c1.DownstreamRoof));

        // Levels are depth plus invert, formatted; a missing sample at one end leaves both empty, at the sample's time or else the asked time.
        Assert.Equal(("11", "2024-01-01T11:50:00", "10.5"), (c1.UpstreamLevel.FormattedValue, c1.UpstreamLevel.FormattedTime, c1.DownstreamLevel.FormattedValue));
        // C2 has an upstream depth but no downstream one, so both levels are empty: the upstream
        // one at its sample's time five minutes before, the downstream one at the asked time.
        Assert.Equal((true, Time.AddMinutes(-5), true, Time), (c2.UpstreamLevel.IsEmpty, c2.UpstreamLevel.Time, c2.DownstreamLevel.IsEmpty, c2.DownstreamLevel.Time));

        // Gates sit at the running conduit length: the weir (inverted, with its position), the sluice and the orifice.
        Assert.Equal(new (double, double, double, bool, double?)[] { (100, 1.5, 8.5, true, 1.25), (150, 1.5, 9, false, null), (150, 0.5, 8.75, false, null) },
            items.OfType<SewerGate>().Select(g => (g.Length, g.Height, g.Invert, g.InvertedInvert, g.Position)));
    }

    [Fact]
    public void SewerProfile_RefusesABrokenChainAndLinksWithoutSavedResults()
    {
        var chain = SewerChain();
        var converter = new FormattedDataSampleConverter();

        // C2 followed by C1 does not connect, since C2 ends at N4 and C1 starts at N1; the message
        // names C1.
        var broken = Assert.Throws<NotSupportedException>(() => model.ConvertToSewerItems(new[] { chain[2], chain[0] }, Time, converter));
        // P1 never had its upstream depth results turned on.
        var unsaved = Assert.Throws<NotSupportedException>(() => model.ConvertToSewerItems(new NetworkLink[] { Get<Pump>("P1") }, Time, converter));
        // The saved chain passes without throwing.
        model.ValidateSewerConfiguration(chain, new List<ObjectValidationError>());
        Get<Weir>("W1").SaveGatePositionResults = false;
        // With W1's gate positions off, the error names W1, even though P1 at the end also lacks
        // saved depths.
        var invalid = Assert.Throws<NotSupportedException>(() => model.ValidateSewerConfiguration(chain.Append(Get<Pump>("P1")).ToArray(), new List<ObjectValidationError>()));

        Assert.Equal(ICMResources.InvalidSewerConfiguration.FormatInvariantCulture("C1"), broken.Message);
        Assert.Equal(ICMResources.UsDepthResultsNotSaved.FormatInvariantCulture("P1"), unsaved.Message);
        Assert.Equal(ICMResources.GatePositionResultsNotSaved.FormatInvariantCulture("W1"), invalid.Message);
    }

    [Fact]
    public void LinkEndNodes_AreFoundByTheLinksIdentifier()
    {
        // W1 runs from N2 to N3; the lookup goes by the link's identifier over all store entities.
        Assert.Equal(("N2", "N3"), (model.GetLinkUpstreamNodeId("W1", store.All), model.GetLinkDownstreamNodeId("W1", store.All)));
        // An unknown identifier throws InvalidOperationException, and a blank one throws
        // ArgumentException.
        Assert.Throws<InvalidOperationException>(() => model.GetLinkUpstreamNodeId("X1", store.All));
        Assert.Throws<ArgumentException>(() => model.GetLinkDownstreamNodeId(" ", store.All));
    }

    /// <summary>
    /// Throws if the name is missing or the entity is not a T.
    /// </summary>
    private T Get<T>(string name) where T : InfluxEntity => (T)entities[name];

    private void Save(params InfluxEntity[] saved)
    {
        foreach (var entity in saved)
        {
            store.Save(entity);
        }
    }

    /// <summary>C1, W1, C2, S1 and O1 with their depths (and gate positions) saved.</summary>
    private NetworkLink[] SewerChain()
    {
        // ToArray gives an ICMLink array, which is returned as NetworkLink[] and passed to Save
        // through array covariance.
        var chain = new[] { "C1", "W1", "C2", "S1", "O1" }.Select(Get<ICMLink>).ToArray();
        foreach (var link in chain)
        {
            (link.SaveUsDepthResults, link.SaveDsDepthResults) = (true, true);
        }

        (Get<Weir>("W1").SaveGatePositionResults, Get<Sluice>("S1").SaveGatePositionResults) = (true, true);
        // Saving applies the flags and attaches the depth and gate-position series that the tests
        // write samples into.
        Save(chain);
        return chain;
    }
}
