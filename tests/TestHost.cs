/*
 * Shared test helpers: starting the platform runtime with the ICM module pointed at one in-process
 * simulation service, packing CSV lines into an in-memory zip archive, and a web client that
 * records calls before forwarding them. The service starts on the first read of ServiceUrl and is
 * then reused by every runtime created during the run.
 */
using System.IO.Compression;
using System.Text;
using FendaVia.Em2s;
using FendaVia.Em2s.Runtime;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Results;
using ICMService;
using Microsoft.Extensions.Configuration;
using Xunit;

// The module keeps the service URL in a static: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FendaVia.Influx.ICM.Tests;

/// <summary>
/// Starts ICMModule through the platform runtime, as the example does, with ICM:Url pointing at one simulation service
/// stand-in started in-process on 127.0.0.1 for the whole test run.
/// </summary>
internal static class TestHost
{
    /// <summary>
    /// The Lazy builds and starts the service once; binding to port 0 leaves the port choice to the
    /// system, and the first URL the started app reports becomes ServiceUrl. StartAsync is waited
    /// on synchronously because a Lazy factory cannot await.
    /// </summary>
    private static readonly Lazy<string> Service = new(() =>
    {
        var app = SimulationService.Build("http://127.0.0.1:0");
        app.StartAsync().GetAwaiter().GetResult();
        return app.Urls.First();
    });

    /// <summary>
    /// Well-known-text projection passed to ProjectionSystem by the tests that place CSV
    /// coordinates.
    /// </summary>
    public const string Lambert93 = "PROJCS[\"RGF93 / Lambert-93\",GEOGCS[\"RGF93\",DATUM[\"Reseau_Geodesique_Francais_1993\","
        + "SPHEROID[\"GRS 1980\",6378137,298.257222101],TOWGS84[0,0,0,0,0,0,0]],PRIMEM[\"Greenwich\",0],"
        + "UNIT[\"degree\",0.0174532925199433]],PROJECTION[\"Lambert_Conformal_Conic_2SP\"],PARAMETER[\"standard_parallel_1\",49],"
        + "PARAMETER[\"standard_parallel_2\",44],PARAMETER[\"latitude_of_origin\",46.5],PARAMETER[\"central_meridian\",3],"
        + "PARAMETER[\"false_easting\",700000],PARAMETER[\"false_northing\",6600000],UNIT[\"metre\",1],AXIS[\"X\",EAST],AXIS[\"Y\",NORTH]]";

    public static string ServiceUrl => Service.Value;

    public static PlatformRuntime Start()
    {
        // Reading ServiceUrl here is what starts the shared service on the first call.
        var configuration = new ConfigurationBuilder()
            .AddInMemoryCollection(new Dictionary<string, string> { ["ICM:Url"] = ServiceUrl })
            .Build();
        // Every call gets a new EntityStore, so tests share the service but not their entities.
        var runtime = new PlatformRuntime(configuration, new EntityStore());
        runtime.Start(new ICMModule());
        return runtime;
    }

    /// <summary>
    /// Each tuple becomes one archive entry whose content is its lines joined by "\n", with no
    /// trailing newline, written as UTF-8.
    /// </summary>
    public static byte[] Zip(params (string Name, string[] Lines)[] files)
    {
        using var stream = new MemoryStream();
        // The archive must be disposed before ToArray, because disposing it writes the archive's
        // directory into the stream. Each entry's writer is also disposed within its own
        // iteration, since an archive in Create mode allows one open entry at a time.
        using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var (name, lines) in files)
            {
                using var writer = new StreamWriter(archive.CreateEntry(name).Open(), Encoding.UTF8);
                writer.Write(string.Join("\n", lines));
            }
        }

        return stream.ToArray();
    }
}

/// <summary>The module's web client, recording the inputs and regulators sent, the runs started, the results read, the logs read and the sessions cancelled.</summary>
internal sealed class RecordingApi : IICMWebApi
{
    /// <summary>
    /// Every recording method adds to its list first and then forwards to this inner client, so a
    /// call is recorded even if the forwarded call throws.
    /// </summary>
    private readonly ICMWebApi api = new();

    public List<ObjectSample> Inputs { get; } = new();

    public List<RTCRegulator[]> Regulators { get; } = new();

    public List<RunParameters> Runs { get; } = new();

    public List<ResultSelection> Reads { get; } = new();

    public List<string> Logs { get; } = new();

    public List<string> Cancelled { get; } = new();

    public void Clear()
    {
        Inputs.Clear();
        Runs.Clear();
        Reads.Clear();
        Logs.Clear();
    }

    public string PrepareSession(string runName, DateTime start, DateTime end, TimeSpan step, TimeSpan inputTimeStep) => api.PrepareSession(runName, start, end, step, inputTimeStep);

    public bool BuildInputs(string sessionIdentifier, ObjectSample[] inputs)
    {
        // Inputs collects the samples of every call into one list, whereas Regulators keeps one
        // array per call.
        Inputs.AddRange(inputs);
        return api.BuildInputs(sessionIdentifier, inputs);
    }

    public bool BuildRTCInputs(string sessionIdentifier, RTCRegulator[] inputs)
    {
        Regulators.Add(inputs);
        return api.BuildRTCInputs(sessionIdentifier, inputs);
    }

    public ICMSimStatus ExecuteRun(string sessionIdentifier, RunParameters parameters, CancellationToken token)
    {
        Runs.Add(parameters);
        return api.ExecuteRun(sessionIdentifier, parameters, token);
    }

    public ObjectResult[] ReadResult(string sessionIdentifier, ResultSelection selection)
    {
        Reads.Add(selection);
        return api.ReadResult(sessionIdentifier, selection);
    }

    public string DeleteRun(string modelGroup, List<string> runNames) => api.DeleteRun(modelGroup, runNames);

    public string CleanHistory(DateTime history) => api.CleanHistory(history);

    public byte[] GetRunDirectoryFile(string runName) => api.GetRunDirectoryFile(runName);

    public string ReadLog(string sessionIdentifier)
    {
        // The log text is recorded first, and the same entry is then returned to the caller.
        Logs.Add(api.ReadLog(sessionIdentifier));
        return Logs[^1];
    }

    public void Cancel(string sessionIdentifier)
    {
        Cancelled.Add(sessionIdentifier);
        api.Cancel(sessionIdentifier);
    }
}
