/*
 * Validates an ICM model and its dynamic control rules against a small network synchronized into a
 * new store. xUnit builds a new instance for each test, so the constructor's store, model and
 * links are fresh every time. Errors reduces store.Validate to message texts, and Rule gives a
 * rule its parent and both inputs so that only the condition under test can make it fail.
 */
using FendaVia.Em2s;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.Model.Hydraulic;
using FendaVia.Influx.Spatial;
using Xunit;

namespace FendaVia.Influx.ICM.Tests;

/// <summary>Validation: the platform validates an entity with its hooks and its properties' attributes.</summary>
public class ValidationTests
{
    /// <summary>
    /// Two manholes and five links, all from N1 to N2, one for each link type the rule tests need:
    /// W1 and W2 weirs, S1 and S2 gates, P1 a pump.
    /// </summary>
    private static readonly string[] Network =
    {
        "Type,NameId,CoordinateX,CoordinateY,UpStreamNodeName,DownStreamNodeName",
        "Manhole,N1,700000,6600000", "Manhole,N2,700100,6600000",
        "Weir,W1,,,N1,N2", "VcWeir,W2,,,N1,N2", "Sluice,S1,,,N1,N2", "VsGate,S2,,,N1,N2", "FixPmp,P1,,,N1,N2",
    };

    /// <summary>
    /// Field initializers run before the constructor, so the store exists when the model is added
    /// to it.
    /// </summary>
    private readonly EntityStore store = TestHost.Start().Store;
    private readonly ICMModel model;
    private readonly Dictionary<string, ICMLink> links;

    public ValidationTests()
    {
        model = store.Add(new ICMModel { Name = "Model", Projection = store.Add(new ProjectionSystem(TestHost.Lambert93)) });
        // Waited on synchronously because a constructor cannot await.
        model.SynchronizeAsync(new AssetConnectorContext(TestHost.Zip(("network.csv", Network)))).GetAwaiter().GetResult();
        (model.ModelGroup, model.ModelNetwork, model.MaxLimitResult) = ("Group", "Network", 1000);
        // The casts in the tests expect Weir and VcWeir rows to become Weir entities, Sluice and
        // VsGate rows to become Sluice entities, and FixPmp to become a Pump.
        links = store.GetChildren<ICMLink>(model).ToDictionary(l => l.Name);
    }

    [Fact]
    public void Model_ReportsItsSettingsConstraintsFilterInjectionsAndAttributes()
    {
        Assert.Empty(Errors(model));

        (model.RunHistoryToKeep, model.InputTimeStep, model.MaxLimitResult, model.Projection) = (TimeSpan.FromHours(1), TimeSpan.Zero, 0, null);
        model.ForecastFilter.Inputs.AddRange(new ForecastFilterInput[] { new() { Period = TimeSpan.FromHours(2), Frequency = 3 }, new() { Period = TimeSpan.FromHours(1), Frequency = 4 } });
        model.InjectionNodesFlows.Add(new ICMInjectionNode());
        var constraints = store.Add(new EquipmentConstraints { ModelId = model.Id });
        // The first mapping names N1 as model entity, giving an invalid identifier message; the
        // second lacks a mnemonic, giving the omitted identifier or mnemonic message.
        constraints.EquipmentConstraintHydraulicSingleElementRulesMapping.AddRange(new EquipmentConstraintHydraulicSingleElementMapping[]
        {
            new() { PlantEntityMnemonic = "G-1", ModelEntityIdentifier = "N1" }, new() { ModelEntityIdentifier = "W1" },
        });

        var errors = Errors(model);

        // The hooks' messages (the filter's 2 h input takes fewer values a mean than the 1 h one), the attributes (zero input
        // step and result limit, no projection) and the injection without node.
        Assert.All(new[]
        {
            ICMResources.InvalidFrequency.FormatCurrentCulture(TimeSpan.FromHours(2), 4), ICMResources.RunHistoryLesserThanInitialization,
            ICMResources.TimeStepForInputNotValide, ICMResources.IdentifierOrMnemonicOmitted, string.Format(ICMResources.InvalidModelIdentifier, "N1"),
        }, message => Assert.Contains(message, errors));
        // Each label's message must appear exactly once and begin with the label followed by a
        // space.
        Assert.All(new[] { ICMResources.InputTimeStep, ICMResources.ResultLimitNumber, ICMResources.Projection }, label => Assert.Single(errors, e => e.StartsWith(label + " ")));
        Assert.Single(errors, e => e.Contains(nameof(ICMNode)));
        // Five listed messages, three attribute messages and one injection message make 9, so no
        // other error may appear.
        Assert.Equal(9, errors.Count);
    }

    [Fact]
    public void Rule_WithoutInputsParentOrLink_IsRefused()
    {
        // Assert.Equal compares the lists in order, so the two empty-input messages must come
        // before the missing-parent one.
        Assert.Equal(new[] { ICMResources.EmptyHindcast, ICMResources.EmptyForecast, ICMResources.ParentIsNull }, Errors(new WeirRule { Link = (Weir)links["W2"] }));

        // With inputs and parent supplied but no link, the one remaining error names ICMLink.
        var unlinked = Errors(Rule(new PumpRule()));

        Assert.Contains(ICMResources.ICMLink, Assert.Single(unlinked));
    }

    [Fact]
    public void Rule_OnTheWrongKindOfLinkOrInput_IsRefused()
    {
        var pidInputs = Rule(new PumpRule { Link = (Pump)links["P1"] });
        // Swapping the hindcast input for a flow input is refused, and the message names the
        // time-series input the pump rule accepts.
        pidInputs.HindcastInput = new DynamicRuleInputFlow();

        Assert.Empty(Errors(Rule(new GateRule { Link = (Sluice)links["S2"] })));
        Assert.Empty(Errors(Rule(new WeirRule { Link = (Weir)links["W2"] })));
        // S1 and W1 are refused with messages listing the accepted type codes, while S2 and W2
        // pass.
        Assert.Equal(new[] { ICMResources.RegulatorNotValide.FormatInvariantCulture("VSGATE") }, Errors(Rule(new GateRule { Link = (Sluice)links["S1"] })));
        Assert.Equal(new[] { ICMResources.RegulatorNotValide.FormatInvariantCulture("VCWEIR,VWWEIR") }, Errors(Rule(new WeirRule { Link = (Weir)links["W1"] })));
        Assert.Equal(new[] { string.Format(ICMResources.InvalidPumpRuleInput, ICMResources.DynamicInputTimeSeries) }, Errors(pidInputs));
    }

    private List<string> Errors(EntityBase entity) => store.Validate(entity).Select(e => e.Message).ToList();

    /// <summary>
    /// Both inputs are separate new time series, so neither empty-input message can appear.
    /// </summary>
    private T Rule<T>(T rule) where T : DynamicControlRule
    {
        (rule.Parent, rule.HindcastInput, rule.ForecastInput) = (model, new DynamicInputTimeSeries(), new DynamicInputTimeSeries());
        return rule;
    }
}
