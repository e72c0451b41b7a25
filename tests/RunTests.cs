/*
 * Runs the imported model through Execute and ExecuteOffline with a RecordingApi registered as the
 * IICMWebApi. It then checks two records: the ICMModelExecution entries in the execution
 * repository, and the runs, inputs, result reads, logs and cancellations that the RecordingApi
 * logged. The constructor sets a one-minute step, a 60-minute initialization and forecast, and a
 * 15-minute hindcast offset. A scheduled run at a slot therefore makes a hindcast ending 15
 * minutes before the slot and a forecast at the slot that continues from it. Seed stores a
 * finished hindcast in the repository without the service ever running it.
 */
using System.IO.Compression;
using System.Net;
using FendaVia.Em2s;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.TimeSeries;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Results;
using FendaVia.Influx.Configuration;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.ICM.Entities;
using FendaVia.Influx.ICM.Execution;
using FendaVia.Influx.OfflineSimulation;
using FendaVia.Influx.Spatial;
using Xunit;

namespace FendaVia.Influx.ICM.Tests;

/// <summary>
/// Simulation runs of an imported model against the service stand-in: scheduled, manual and offline runs, run
/// download and the error paths. The module's web client is wrapped to record what the runs send and read.
/// </summary>
public class RunTests
{
    /// <summary>
    /// A geographic WKT definition in degrees, matching the node coordinates near 2.3 and 48.8.
    /// </summary>
    private const string Wgs84 = "GEOGCS[\"WGS 84\",DATUM[\"WGS_1984\",SPHEROID[\"WGS 84\",6378137,298.257223563]],"
        + "PRIMEM[\"Greenwich\",0],UNIT[\"degree\",0.0174532925199433]]";

    /// <summary>
    /// Only C1 carries a length; the weir row names just its ends.
    /// </summary>
    private static readonly string[] Network =
    {
        "Type,NameId,CoordinateX,CoordinateY,UpStreamNodeName,DownStreamNodeName,Length",
        "Manhole,N1,2.30,48.80", "Manhole,N2,2.31,48.80", "Storage,N3,2.32,48.80", "Outfall,N4,2.33,48.80",
        "Conduit,C1,,,N1,N2,100", "Conduit,C2,,,N2,N3,100", "Weir,W1,,,N3,N4",
    };

    private static readonly TimeSpan Minute = TimeSpan.FromMinutes(1);

    private readonly EntityStore store = TestHost.Start().Store;
    /// <summary>
    /// One recorder per test instance, registered at the end of the constructor.
    /// </summary>
    private readonly RecordingApi api = new();
    private readonly ICMModel model;
    private readonly Dictionary<string, ICMNode> nodes;

    // The scheduler's latest 5-minute slot: run times must not be after now.
    private readonly DateTime slot = DateTime.UtcNow.RoundDate(TimeSpan.FromMinutes(5));

    public RunTests()
    {
        model = store.Add(new ICMModel { Name = "Model", Projection = store.Add(new ProjectionSystem(Wgs84)) });
        // Waits on the import synchronously, because a constructor cannot await.
        model.SynchronizeAsync(new AssetConnectorContext(TestHost.Zip(("network.csv", Network)))).GetAwaiter().GetResult();
        (model.ModelGroup, model.ModelNetwork, model.MaxLimitResult) = ("Group", "Network", 24);
        (model.TimeStep, model.ResultTimeStepMultiplier, model.InputTimeStep) = (Minute, 5, 5 * Minute);
        (model.Initialization, model.HindCastOffset, model.Forecast) = (60 * Minute, 15 * Minute, 60 * Minute);
        // Saving here stores the run settings before the result flags are set.
        store.Save(model);

        // Results asked for: inflow of N1, N3 and N4, level of N2, downstream flow of C1.
        nodes = store.GetChildren<ICMNode>(model).ToDictionary(n => n.Name);
        // A chained assignment that sets all four flags to true.
        nodes["N1"].SaveInflow = nodes["N3"].SaveInflow = nodes["N4"].SaveInflow = nodes["N2"].SaveLevel = true;
        Conduit("C1").SaveDsFlowResults = true;
        // Each child is saved so that the store attaches the result series the flags ask for.
        foreach (var entity in store.GetChildren<InfluxEntity>(model))
        {
            store.Save(entity);
        }

        // The factory returns this one instance, so every run in a test records into the same api.
        store.Services.Register(typeof(IICMWebApi), _ => api);
    }

    /// <summary>
    /// Built anew on each read, in repository order, so indexes follow creation and a run's
    /// hindcast comes before its forecast.
    /// </summary>
    private List<ICMModelExecution> Executions => ((ModelExecutionRepository)store.Services.GetService(typeof(IModelExecutionRepository)))
        .Executions.OfType<ICMModelExecution>().ToList();

    [Fact]
    public void ScheduledRun_CleansHistory_RunsHindcastThenForecastWithInputs_SavesFilteredResults()
    {
        // Flow into N1 worth the minutes from the slot, sent times the ratio 1.5; a level on N2; net rain on BV1 only.
        var flow = new ScalarTimeSeries();
        // Flow samples every 5 minutes from two hours before to two hours after the slot, each
        // worth its offset in minutes, so slot - 75 holds -75.
        for (var t = slot.AddHours(-2); t <= slot.AddHours(2); t += 5 * Minute)
        {
            flow.SetValue(t, (t - slot).TotalMinutes);
        }

        var level = new ScalarTimeSeries();
        // A single level four days back; the sent hindcast still carries 13 samples with a maximum
        // of 4.
        level.SetValue(slot.AddDays(-4), 4);
        // The ratio 1.5 scales the sent flow, so -75 becomes -112.5.
        model.InjectionNodesFlows.Add(new ICMInjectionNode { Node = nodes["N1"], SourceTimeSeries = flow, Ratio = 1.5 });
        model.InjectionNodesLevels.Add(new ICMInjectionNode { Node = nodes["N2"], SourceTimeSeries = level });
        // Net rain is selected: BV2, which only has raw rain, sends nothing, and BV1 sends 0.5,
        // not its raw 9.
        model.UseNetRain = true;
        model.Catchment = store.Add(new CatchmentCollection());
        var bv1 = store.Add(new Catchment { Name = "BV1", Parent = model.Catchment });
        bv1.AttachScalarTimeSeries("Raw Rain").SetValue(slot.AddMinutes(-30), 9);
        bv1.AttachScalarTimeSeries("NetRain").SetValue(slot.AddMinutes(-30), 0.5);
        store.Add(new Catchment { Name = "BV2", Parent = model.Catchment }).AttachScalarTimeSeries("Raw Rain").SetValue(slot.AddMinutes(-30), 9);
        // Two bands: means of 2 from 30 minutes after the forecast time, and means of 3 from 60
        // minutes.
        model.ForecastFilter = new ForecastFilter { Enable = true, Inputs = { new() { Period = 60 * Minute, Frequency = 3 }, new() { Period = 30 * Minute, Frequency = 2 } } };

        // A run older than RunHistoryToKeep (2 days) is deleted, here and on the service, by the next run.
        model.Execute(new TaskExecutionContext(store) { CurrentTime = slot.AddDays(-3) });
        // The first execution of the old run is its hindcast, and its files are still there before
        // the next run.
        var old = Executions[0];
        Assert.NotEmpty(old.GetRemoteDirectoryContent());
        // Cleared so that the recorded runs, inputs and reads below come from the next run only.
        api.Clear();

        // Two minutes past the slot, the run still uses the slot: the forecast time below is the
        // slot itself.
        model.Execute(new TaskExecutionContext(store) { CurrentTime = slot.AddMinutes(2) });

        Assert.Throws<WebException>(() => old.GetRemoteDirectoryContent());
        var (hindcast, forecast) = (Executions[0], Executions[1]);
        // Both executions of the old run were also removed from the repository.
        Assert.Equal(2, Executions.Count);
        // The hindcast is a cold start: 60 minutes up to slot - 15, with no forecast part and no
        // previous run.
        Assert.Equal((slot.AddMinutes(-15), 60 * Minute, TimeSpan.Zero, null, true), (hindcast.ForecastTime, hindcast.Hindcast, hindcast.Forecast, hindcast.PreviousRunId, hindcast.Success));
        // The forecast continues from that hindcast over the last 15 minutes before running 60
        // minutes ahead.
        Assert.Equal((slot, 15 * Minute, 60 * Minute, hindcast.Id, true), (forecast.ForecastTime, forecast.Hindcast, forecast.Forecast, forecast.PreviousRunId, forecast.Success));
        // Only the hindcast asks for its results to be saved at the end; the forecast names it as
        // its previous run.
        Assert.Equal(new[] { (hindcast.RunName, null, true), (forecast.RunName, hindcast.RunName, false) }, api.Runs.Select(r => (r.RunName, r.PreviousRunName, r.SaveResultAtEnd)));

        // Hindcast inputs (13 steps of 5 minutes from slot - 75 min): flow times the ratio, level, BV1's net rain only.
        var sent = api.Inputs.Take(3).ToDictionary(i => i.Id);
        Assert.Equal(new[] { "BV1", "N1", "N2" }, sent.Keys.Order());
        Assert.Equal(InputType.IwQTM, sent["N1"].CodeIW);
        // Thirteen samples from -75 to -15 minutes at 5-minute steps, each times 1.5: from -112.5
        // up to -22.5.
        Assert.Equal(Enumerable.Range(0, 13).Select(i => (-75 + 5 * i) * 1.5), sent["N1"].Samples.Select(s => s.Value));
        Assert.Equal((InputType.IwZTM, 13, 4d), (sent["N2"].CodeIW, sent["N2"].Samples.Length, sent["N2"].Samples.Max(s => s.Value)));
        // A single sample: BV1's net rain of 0.5 at slot - 30.
        Assert.Equal((InputType.IwGlobQTM, 0.5), (sent["BV1"].CodeIW, sent["BV1"].Samples.Single().Value));

        // Results are read for ceil(24 / results per id) = 2 ids a request, in the hindcast and in the forecast.
        Assert.Equal(new[] { 2, 1, 2, 1 }, api.Reads.Where(r => r.ResultType == ICMResultType.NodeInflow).Select(r => r.Selection.Count));

        // Saved: N1's inflow is its flow times 1.5, raw until 30 minutes after the forecast time, then means of 2, then of 3.
        var inflow = nodes["N1"].InflowTimeSeries;
        // The first saved inflow sample is at the hindcast start: -75 × 1.5 = -112.5.
        Assert.Equal((slot.AddMinutes(-75), -112.5), (inflow.GetDataSample(slot.AddMinutes(-75)).Time, inflow.GetDataSample(slot.AddMinutes(-75)).Value));
        // At +25 the raw 37.5 is kept. From +30 pairs are averaged: (30 + 35) / 2 × 1.5 = 48.75,
        // then 63.75 and 78.75. +60 starts the band of 3 but is the last sample, so it gives 60 ×
        // 1.5 = 90.
        Assert.Equal(new[] { (25d, 37.5), (30d, 48.75), (40d, 63.75), (50d, 78.75), (60d, 90d) },
            inflow.Samples.Where(s => s.Time >= slot.AddMinutes(25)).Select(s => ((s.Time - slot).TotalMinutes, s.Value)));
        // N2's level comes back as the held 4.
        Assert.Equal(4, nodes["N2"].LevelTimeSeries.GetDataSample(slot).Value);
        // N2 asked for its level only, so it has no inflow series.
        Assert.Null(nodes["N2"].InflowTimeSeries);
        Assert.All(Conduit("C1").DsFlowTimeSeries.Samples, s => Assert.Equal(0, s.Value));
        // A 0 is written at each successful run time, slot - 15 and slot; the filter leaves out
        // the old run's samples.
        Assert.Equal(new[] { (slot.AddMinutes(-15), 0d), (slot, 0d) }, model.FaultTimeSeries.Samples.Where(s => s.Time > slot.AddDays(-1)).Select(s => (s.Time, s.Value)));
    }

    [Fact]
    public void SecondScheduledRun_ContinuesFromTheStoredHindcast()
    {
        // Two scheduled runs, five minutes apart.
        model.Execute(new TaskExecutionContext(store) { CurrentTime = slot.AddMinutes(-5) });
        model.Execute(new TaskExecutionContext(store) { CurrentTime = slot });

        var (first, second) = (Executions[0], Executions[2]);
        // The second run's hindcast continues from the first run's hindcast and covers only the
        // 5-minute gap.
        Assert.Equal((first.Id, 5 * Minute, true), (second.PreviousRunId, second.Hindcast, second.Success));
        // api.Runs[2] is the second run's hindcast, sent with the first hindcast's name.
        Assert.Equal(first.RunName, api.Runs[2].PreviousRunName);
        Assert.True(Executions[3].Success);
    }

    [Fact]
    public void StartupRun_WithHindcastStoredAtTheCurrentTime_DoesNothing()
    {
        // A finished hindcast stored at the startup run's current time.
        Seed(slot.AddMinutes(-15));

        model.Execute(new TaskExecutionContext(store) { CurrentTime = slot.AddMinutes(-15), IsStartupTask = true });

        // Only the seeded execution exists, and nothing reached the service.
        Assert.Single(Executions);
        Assert.Empty(api.Runs);
    }

    [Fact]
    public void ManualRun_FromDefaultOptions_ColdStartThenMinutesSinceLastForecast()
    {
        var cold = Assert.IsType<ICMRunUserParameters>(model.GetUserRunDefaultOptions());
        // With no run yet, the defaults ask for a cold start with 60 minutes of hindcast, of
        // minimal hindcast and of forecast.
        Assert.Equal((true, 60, 60, 60), (cold.ColdStart, cold.HindcastMinutes, cold.MinimalHindcastMinutes, cold.ForecastMinutes));
        cold.TimeOfForecast = cold.TimeOfForecast.AddMinutes(-10);
        model.Execute(new TaskExecutionContext(store) { Parameters = cold });
        var (coldHindcast, coldForecast) = (Executions[0], Executions[1]);
        // The cold hindcast ends 15 minutes before the chosen forecast time and has no previous
        // run.
        Assert.Equal((cold.TimeOfForecast.AddMinutes(-15), 60 * Minute, null), (coldHindcast.ForecastTime, coldHindcast.Hindcast, coldHindcast.PreviousRunId));

        var options = Assert.IsType<ICMRunUserParameters>(model.GetUserRunDefaultOptions());
        // The minutes between the new default forecast time and the cold forecast's time.
        var minutes = (int)(options.TimeOfForecast - coldForecast.ForecastTime).TotalMinutes;
        // After a run, the defaults turn to a warm start covering just that gap.
        Assert.Equal((false, minutes, minutes), (options.ColdStart, options.HindcastMinutes, options.MinimalHindcastMinutes));
        options.ForecastMinutes = 30;
        model.Execute(new TaskExecutionContext(store) { Parameters = options });

        var (hindcast, forecast) = (Executions[2], Executions[3]);
        // The warm hindcast continues from the cold hindcast, not from the cold forecast, over the
        // gap.
        Assert.Equal((coldHindcast.Id, minutes * Minute, true), (hindcast.PreviousRunId, hindcast.Hindcast, hindcast.Success));
        Assert.Equal((options.TimeOfForecast, 30 * Minute, true), (forecast.ForecastTime, forecast.Forecast, forecast.Success));
        // api.Runs[2] is the warm hindcast.
        Assert.Equal(coldHindcast.RunName, api.Runs[2].PreviousRunName);
    }

    [Fact]
    public void OfflineRun_SingleStepOnStartup_NotOnStartup_AndOutsideSingleStepMode()
    {
        // An hour before the slot, which keeps every offline time before now.
        var start = slot.AddMinutes(-60);
        model.ExecuteOffline(new OfflineSimulationExecutionContext(store)
        {
            SingleStepMode = true, IsStartupTask = true, InitializationStartTime = start.AddHours(-2), StartTime = start, EndTime = start.AddMinutes(10),
        });
        var (hindcast, forecast) = (Executions[0], Executions[1]);
        // On startup, the hindcast ends at StartTime and covers the two hours from
        // InitializationStartTime, with no forecast part.
        Assert.Equal((start, 120 * Minute, TimeSpan.Zero, true), (hindcast.ForecastTime, hindcast.Hindcast, hindcast.Forecast, hindcast.Success));
        // The forecast sits at EndTime and continues from that hindcast over the 10 minutes
        // between them.
        Assert.Equal((start.AddMinutes(10), 10 * Minute, hindcast.Id, true), (forecast.ForecastTime, forecast.Hindcast, forecast.PreviousRunId, forecast.Success));

        // Not on startup: only a forecast, continuing from the hindcast stored at the start.
        model.ExecuteOffline(new OfflineSimulationExecutionContext(store) { SingleStepMode = true, StartTime = start, EndTime = start.AddMinutes(20) });
        // Not on startup, only one execution is added, hindcasting the 20 minutes from the stored
        // hindcast to EndTime.
        Assert.Equal((3, hindcast.Id, 20 * Minute), (Executions.Count, Executions[2].PreviousRunId, Executions[2].Hindcast));
        Assert.Equal(hindcast.RunName, api.Runs[2].PreviousRunName);

        // Outside single-step mode: a scheduled run at the context's current time.
        model.ExecuteOffline(new OfflineSimulationExecutionContext(store) { CurrentTime = slot.AddDays(-1) });
        // Without single-step mode it acts as a scheduled run: a hindcast 15 minutes before
        // CurrentTime, then a forecast at it.
        Assert.Equal(new[] { slot.AddDays(-1).AddMinutes(-15), slot.AddDays(-1) }, Executions.Skip(3).Select(e => e.ForecastTime));
    }

    [Fact]
    public void RunDownload_GivesTheKeptRunsFilesAsZip()
    {
        model.InjectionNodesFlows.Add(new ICMInjectionNode { Node = nodes["N1"], SourceTimeSeries = new ScalarTimeSeries() });
        // A single sample a day back, whose value 7 appears in results.csv at the hindcast's time.
        model.InjectionNodesFlows[0].SourceTimeSeries.SetValue(slot.AddDays(-1), 7);
        // Executions[0] below is this run's hindcast, the execution the service keeps.
        model.Execute(new TaskExecutionContext(store) { CurrentTime = slot });

        using var zip = new ZipArchive(new MemoryStream(Executions[0].GetRemoteDirectoryContent()));
        // The archive holds exactly these five entries.
        Assert.Equal(new[] { "inputs.csv", "log.txt", "parameters.json", "regulators.json", "results.csv" }, zip.Entries.Select(e => e.Name).Order());
        Assert.Contains($"\"RunName\": \"{Executions[0].RunName}\"", Read(zip, "parameters.json"));
        // The time is written in round-trip format.
        Assert.Contains(FormattableString.Invariant($"N1,{slot.AddMinutes(-15):o},7"), Read(zip, "results.csv"));

        // A forecast is not kept.
        Assert.Throws<WebException>(() => Executions[1].GetRemoteDirectoryContent());
    }

    [Fact]
    public void Run_EndedWithErrorsByTheService_ThrowsAfterReadingTheLog_RecordsErrorAndFault()
    {
        var stored = Seed(slot.AddMinutes(-20)); // a hindcast that the service does not keep

        // The run at the slot continues from the seeded hindcast, and the service ends it with
        // errors.
        var error = Assert.Throws<NotSupportedException>(() => model.Execute(new TaskExecutionContext(store) { CurrentTime = slot }));

        // The message carries the name of the status the service ended with.
        Assert.Equal(ICMResources.ICMRunFailed.FormatInvariantCulture(nameof(ICMSimStatus.ICMSimEndedSimulationWithErrors)), error.Message);
        // The log, read before the throw, quotes the previous run name that could not be
        // continued.
        Assert.Contains($"previous run {stored.RunName} is not kept", api.Logs.Single());
        var failed = Executions[1];
        // The failed hindcast still records the seeded run as its previous run.
        Assert.Equal((stored.Id, false), (failed.PreviousRunId, failed.Success));
        Assert.Contains(error.Message, failed.Errors);
        // A failed run writes 1 at slot - 15 and at slot, where a successful run writes 0.
        Assert.Equal(new[] { (slot.AddMinutes(-15), 1d), (slot, 1d) }, model.FaultTimeSeries.Samples.Select(s => (s.Time, s.Value)));
    }

    [Fact]
    public void Run_WithNoCatchmentHavingTheSelectedRainSeries_Stops()
    {
        model.Catchment = store.Add(new CatchmentCollection());
        store.Add(new Catchment { Name = "BV1", Parent = model.Catchment }).AttachScalarTimeSeries("NetRain"); // raw rain is selected

        // With no catchment carrying raw rain, the run stops before anything is sent.
        var error = Assert.Throws<InvalidOperationException>(() => model.Execute(new TaskExecutionContext(store) { CurrentTime = slot }));

        Assert.Equal(ICMResources.RainfallModelMustHaveConfiguredOutputs, error.Message);
        // The error is also stored on the single execution created.
        Assert.Contains(error.Message, Executions.Single().Errors);
        Assert.Empty(api.Runs);
        Assert.Single(api.Cancelled); // the session prepared for the run is closed
    }

    [Fact]
    public void FilterResult_KeepsRawValuesBeforeTheFirstPeriodThenAveragesEachBandByItsStartingFrequency()
    {
        var time = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        ResultLine[] Lines() => Enumerable.Range(-1, 9).Select(i => new ResultLine { DateTime = time.AddMinutes(10 * i).ToLocalTime(), Value = i }).ToArray();
        // Bands from 10 minutes (means of 2) and from 40 minutes (means of 3), listed out of
        // order.
        model.ForecastFilter.Inputs.AddRange(new ForecastFilterInput[] { new() { Period = 40 * Minute, Frequency = 3 }, new() { Period = 10 * Minute, Frequency = 2 } });

        // With the filter disabled, every line is returned.
        Assert.Equal(9, ICMRunReader.FilterResult(Lines(), time, model).Length); // not enabled

        model.ForecastFilter.Enable = true;
        var filtered = ICMRunReader.FilterResult(Lines(), time, model);
        // -10 and 0 come before the first band and stay raw. 10 and 20 average to 1.5. 30 stands
        // alone because 40 starts the next band. 40, 50 and 60 average to 5, and 70 stands alone
        // as 7.
        Assert.Equal(new[] { (-10d, -1d), (0, 0), (10, 1.5), (30, 3), (40, 5), (70, 7) }, filtered.Select(l => ((l.DateTime - time).TotalMinutes, l.Value)));
        // Local input times come back as UTC.
        Assert.All(filtered, l => Assert.Equal(DateTimeKind.Utc, l.DateTime.Kind));
    }

    private Conduit Conduit(string name) => store.GetChildren<Conduit>(model).Single(c => c.Name == name);

    /// <summary>A successful hindcast recorded in the execution repository only.</summary>
    private ICMModelExecution Seed(DateTime time)
    {
        var repository = store.Services.GetService<IModelExecutionRepository>();
        // Creates the execution under the hindcast name at the given time.
        var execution = repository.CreateNewModelExecution<ICMModelExecution>(model, ICMResources.Hindcast, time);
        // Marks it as ended successfully; no run is sent to the service.
        execution.ExecutionEnd(true);
        repository.Save(execution);
        return execution;
    }

    private static string Read(ZipArchive zip, string name)
    {
        // Reads a whole zip entry as text.
        using var reader = new StreamReader(zip.GetEntry(name).Open());
        return reader.ReadToEnd();
    }
}
