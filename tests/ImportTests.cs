/*
 * Drives the ICM import service's Update on CSV network files that TestHost.Zip packs into an
 * archive. It then reads the result back from the entity store and from the ImportContext's lists
 * of added, updated and deleted entities. Each test instance starts its own runtime and adds a
 * model with a Lambert-93 projection, so the store holds only that model and its projection at the
 * start. The Update helper makes a new ImportContext per call, so those lists describe only that
 * call. Repeated calls against the same model update what an earlier call added.
 */
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.ICM.Configuration;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.Spatial;
using Xunit;

namespace FendaVia.Influx.ICM.Tests;

/// <summary>Network import: ICMImportService.Update over the platform's import context and store.</summary>
public class ImportTests
{
    /// <summary>
    /// Rows fill only their leading columns, so trailing cells are absent rather than empty. Link
    /// rows leave the coordinate and flood-level cells empty and name their end nodes. Each of the
    /// four nodes and six links has a distinct type.
    /// </summary>
    private static readonly string[] Network =
    {
        "Type,NameId,CoordinateX,CoordinateY,FloodLevel,UpStreamNodeName,DownStreamNodeName,Length,Height,UpStreamInvertLevel,DsStreamInvertLevel,Crest,MinHeight,MaxHeight,MaxOpening,InitialValue",
        "Manhole,N1,700000,6600000,12.5",
        "Outfall,N2,652469,6861681,10",
        "Storage,N3,700100,6600100,11",
        "Pond,N4,700200,6600200,9",
        "Conduit,C1,,,,N1,N2,120,900,10.5,10.2",
        "Weir,W1,,,,N2,N3,,,,,8.5,0.5,2,,0.7", // a weir has no InitialValue: the cell is skipped
        "Sluice,S1,,,,N3,N4,,,,,,,,1.5",
        "FixPmp,P1,,,,N4,N1",
        "Orific,O1,,,,N1,N3",
        "Flap,F1,,,,N3,N1",
    };

    private readonly PlatformRuntime runtime = TestHost.Start();
    private readonly EntityStore store;
    private readonly ICMModel model;

    public ImportTests()
    {
        store = runtime.Store;
        // The projection is added to the store before it is set on the model; with no projection
        // the import throws, as Update_WithoutProjection_Throws shows.
        model = store.Add(new ICMModel { Name = "Model", Projection = store.Add(new ProjectionSystem(TestHost.Lambert93)) });
    }

    [Fact]
    public void Update_AddsNodesAndLinksUnderTheModel()
    {
        var context = Update(("network.csv", Network));

        // ToDictionary throws on a repeated name, so these lines also check that names are unique
        // among the model's children.
        var nodes = store.GetChildren<ICMNode>(model).ToDictionary(n => n.Name);
        var links = store.GetChildren<ICMLink>(model).ToDictionary(l => l.Name);
        Assert.Equal(new[] { "N1", "N2", "N3", "N4" }, nodes.Keys.Order());
        Assert.Equal(new[] { "C1", "F1", "O1", "P1", "S1", "W1" }, links.Keys.Order());
        // Every imported node and link takes its NameId cell as both Name and UniqueIdentifier.
        Assert.All(nodes.Values.Cast<IICMEntity>().Concat(links.Values), e => Assert.Equal(e.Name, e.UniqueIdentifier));
        // The ten added entities are the four nodes plus the six links; the model itself appears
        // only as updated.
        Assert.Equal(10, context.GetAddedEntities().Count());
        Assert.Contains(model, context.GetUpdatedEntities());

        Assert.Equal(new[] { TypeNode.MANHOLE, TypeNode.OUTFALL, TypeNode.STORAGE, TypeNode.POND }, new[] { "N1", "N2", "N3", "N4" }.Select(n => nodes[n].Type));
        Assert.IsType<Manhole>(nodes["N1"]);
        Assert.IsType<Pond>(nodes["N4"]);
        Assert.Equal(12.5, nodes["N1"].FloodLevel);
        Assert.Equal(700000, nodes["N1"].CoordinateX);

        // The Lambert-93 origin is 46.5 N 3 E; the second point lies in Paris.
        Assert.Equal(46.5, nodes["N1"].Location.Latitude, 6);
        Assert.Equal(3.0, nodes["N1"].Location.Longitude, 6);
        Assert.Equal(48.853, nodes["N2"].Location.Latitude, 2);
        Assert.Equal(2.35, nodes["N2"].Location.Longitude, 2);

        var conduit = Assert.IsType<Conduit>(links["C1"]);
        Assert.Equal(TypeLink.COND, conduit.Type);
        // The header's DsStreamInvertLevel cell lands in DownStreamInvertLevel, and Height keeps
        // the raw 900.
        Assert.Equal((120d, 900d, 10.5, 10.2), (conduit.Length, conduit.Height, conduit.UpStreamInvertLevel, conduit.DownStreamInvertLevel));
        Assert.Same(nodes["N1"], conduit.UpstreamNode);
        Assert.Same(nodes["N2"], conduit.DownstreamNode);

        var weir = Assert.IsType<Weir>(links["W1"]);
        // The weir row's MinHeight and MaxHeight cells, 0.5 and 2, become MinPosition and
        // MaxPosition.
        Assert.Equal((TypeLink.WEIR, 8.5, 0.5, 2d), (weir.Type, weir.Crest, weir.MinPosition, weir.MaxPosition));
        Assert.Same(nodes["N3"], weir.DownstreamNode);
        // The sluice's 1.5 is its fifteenth cell, under MaxOpening.
        Assert.Equal((TypeLink.SLUICE, 1.5), (Assert.IsType<Sluice>(links["S1"]).Type, ((Sluice)links["S1"]).MaxOpening));
        // Rows with only a type, a name and end nodes still import; the type cells FixPmp, Orific
        // and Flap give Pump, Orifice and FlapValve.
        Assert.Equal(TypeLink.FIXPMP, Assert.IsType<Pump>(links["P1"]).Type);
        Assert.Equal(TypeLink.ORIFIC, Assert.IsType<Orifice>(links["O1"]).Type);
        Assert.Equal(TypeLink.FLAP, Assert.IsType<FlapValve>(links["F1"]).Type);
    }

    [Fact]
    public void Update_AgainWithChangedNetwork_UpdatesChangedAndDeletesRemoved()
    {
        Update(("network.csv", Network));
        var conduit = store.GetChildren<Conduit>(model).Single();
        var flap = store.GetChildren<FlapValve>(model).Single();

        // Dropping the Flap row removes F1, and the Replace touches only C1's row, the one
        // containing that text, so its length goes from 120 to 150.
        var changed = Network.Where(l => !l.StartsWith("Flap")).Select(l => l.Replace("N1,N2,120", "N1,N2,150")).ToArray();
        var context = Update(("network.csv", changed));

        // Same instance: an existing link is updated in place, not replaced.
        Assert.Same(conduit, store.GetChildren<Conduit>(model).Single());
        Assert.Equal(150, conduit.Length);
        Assert.Contains(conduit, context.GetUpdatedEntities());
        // Only F1, whose row is gone, is deleted; the nodes at its ends stay because their rows
        // remain.
        Assert.Equal(new EntityBase[] { flap }, context.GetDeletedEntities());
        // Every remaining row matches an entity from the first import, so nothing is added.
        Assert.Empty(context.GetAddedEntities());
        Assert.DoesNotContain(flap, store.All);
    }

    [Fact]
    public void Update_WithNodeAndLinkFiles_ImportsOnlyTheListedElementsAndTheLinksEnds()
    {
        // node.csv and link.csv hold bare names with no header, listing only N1 and C1.
        Update(("network.csv", Network), ("node.csv", new[] { "N1" }), ("link.csv", new[] { "C1" }));

        // N2 is not listed but comes in as C1's downstream end.
        Assert.Equal(new[] { "N1", "N2" }, store.GetChildren<ICMNode>(model).Select(n => n.Name).Order());
        Assert.Equal("C1", store.GetChildren<ICMLink>(model).Single().Name);
        // The flag stays on the model, so a later Update without these filter files throws, as
        // Update_OfFilteredModelWithoutFilterFiles_Throws shows.
        Assert.True(model.FilterApplied);
    }

    [Fact]
    public void Update_NodeWithoutCoordinates_IsAddedWithoutThem()
    {
        Update(("network.csv", new[] { Network[0], "Manhole,N5,,,12" }));

        var node = store.GetChildren<ICMNode>(model).Single();
        // Empty coordinate cells read as 0, while the flood level 12 is still taken.
        Assert.Equal(("N5", 0d, 0d, 12d), (node.Name, node.CoordinateX, node.CoordinateY, node.FloodLevel));
    }

    [Fact]
    public void Update_OfTwoModelsAtOnce_ImportsEachItsOwnNetwork()
    {
        // A second runtime with its own store, so the two imports write to separate stores and
        // models.
        var other = TestHost.Start();
        var otherModel = other.Store.Add(new ICMModel { Name = "Other", Projection = other.Store.Add(new ProjectionSystem(TestHost.Lambert93)) });
        // Replacing N1 with M1 renames the node and every link end that referred to it: C1, P1, O1
        // and F1.
        var otherNetwork = Network.Select(l => l.Replace("N1", "M1")).ToArray();

        // Twenty rounds give the two imports repeated chances to overlap; after the first round
        // each call updates the network already imported.
        for (var i = 0; i < 20; i++)
        {
            // Parallel.Invoke returns only when both actions end and rethrows any failure in an
            // AggregateException, which fails the test.
            Parallel.Invoke(
                () => Update(("network.csv", Network)),
                () => Assert.IsType<ICMImportService>(other.GetImportService("ICM")).Update(new ImportContext(other.Store), otherModel.Id, TestHost.Zip(("network.csv", otherNetwork))));
        }

        Assert.Contains(store.GetChildren<ICMNode>(model), n => n.Name == "N1");
        Assert.Contains(other.Store.GetChildren<ICMNode>(otherModel), n => n.Name == "M1");
        // No name from the first network reached the second model.
        Assert.DoesNotContain(other.Store.GetChildren<ICMNode>(otherModel), n => n.Name == "N1");
    }

    [Fact]
    public void ConduitThroughItsDataContract_KeepsHeightAndInvertLevels()
    {
        Update(("network.csv", Network));

        // A round trip through Newtonsoft.Json, so the checked properties must be written and read
        // back by the serializer.
        var json = Newtonsoft.Json.JsonConvert.SerializeObject(store.GetChildren<Conduit>(model).Single());
        var conduit = Newtonsoft.Json.JsonConvert.DeserializeObject<Conduit>(json);

        Assert.Equal((900d, 10.5, 10.2), (conduit.Height, conduit.UpStreamInvertLevel, conduit.DownStreamInvertLevel));
    }

    [Fact]
    public void Update_WithoutProjection_Throws()
    {
        model.Projection = null;

        var error = Assert.Throws<NotSupportedException>(() => Update(("network.csv", Network)));

        // The message wraps the reason in the NoUpdated text, and the assertion below checks that
        // no node was added.
        Assert.Equal(ICMResources.NoUpdated.FormatInvariantCulture(ICMResources.ProjectionRequired), error.Message);
        Assert.Empty(store.GetChildren<ICMNode>(model));
    }

    [Fact]
    public void Update_OfFilteredModelWithoutFilterFiles_Throws()
    {
        model.FilterApplied = true;

        var error = Assert.Throws<NotSupportedException>(() => Update(("network.csv", Network)));

        Assert.Equal(ICMResources.NoUpdated.FormatInvariantCulture(ICMResources.FiltersNotFound), error.Message);
    }

    [Fact]
    public void Import_Throws()
    {
        Assert.Throws<NotSupportedException>(() => Service.Import(new ImportContext(store), TestHost.Zip(("network.csv", Network))));
    }

    /// <summary>
    /// Resolved from the runtime on each use; IsType fails the test if the ICM key gives any other
    /// service.
    /// </summary>
    private ICMImportService Service => Assert.IsType<ICMImportService>(runtime.GetImportService("ICM"));

    /// <summary>
    /// Zips the named files, runs Update for this test's model and returns the new context, whose
    /// lists cover only this call.
    /// </summary>
    private ImportContext Update(params (string Name, string[] Lines)[] files)
    {
        var context = new ImportContext(store);
        Service.Update(context, model.Id, TestHost.Zip(files));
        return context;
    }
}
