// Stand-in for the ICM simulation web service: a plain in-memory engine behind the routes that the
// module's web client calls. A run ends about a second after it starts; its results are, per result
// step, the latest input value sent for the object at or before that time (else 0).
using System.Collections.Concurrent;
using System.Globalization;
using System.IO.Compression;
using System.Text;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Results;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace ICMService;

public static class SimulationService
{
    public static readonly TimeSpan RunDuration = TimeSpan.FromSeconds(1);

    public static void Main(string[] args)
    {
        Create(args, false).Run();
    }

    /// <summary>
    /// Builds the service bound to url, for a caller that starts and stops it (StartAsync, StopAsync).
    /// With port 0 the system picks a free port; app.Urls gives the bound address once started.
    /// </summary>
    public static WebApplication Build(string url)
    {
        return Create(new[] { "--urls", url }, true);
    }

    private static WebApplication Create(string[] args, bool quiet)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(SimulationService).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        if (quiet)
        {
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
        }

        var app = builder.Build();
        var engine = new Engine();
        var api = app.MapGroup("/api/Execution");

        api.MapGet("/Prepare/{runName}/{start}/{end}/{step}/{inputStep}", (string runName, string start, string end, string step, string inputStep) =>
            Results.Text(engine.Prepare(runName, ParseTime(start), ParseTime(end), TimeSpan.Parse(step, CultureInfo.InvariantCulture), TimeSpan.Parse(inputStep, CultureInfo.InvariantCulture))));
        api.MapPost("/Save/{id}", async (string id, HttpRequest request) =>
        {
            var inputs = Read<ObjectSample[]>(await Body(request));
            return engine.With(id, s => s.Save(inputs));
        });
        api.MapPost("/SaveRTC/{id}", async (string id, HttpRequest request) =>
        {
            var regulators = Read<RTCRegulator[]>(await Body(request));
            return engine.With(id, s => s.SaveRTC(regulators));
        });
        api.MapPost("/Run/{id}", async (string id, HttpRequest request) =>
        {
            var parameters = Read<RunParameters>(await Body(request));
            return engine.With(id, s => engine.Run(s, parameters));
        });
        api.MapGet("/Status/{id}", (string id) =>
            engine.With(id, s => Results.Text(JsonConvert.SerializeObject(s.Status, new StringEnumConverter()), "application/json")));
        api.MapPost("/Results/{id}", async (string id, HttpRequest request) =>
        {
            var selection = Read<ResultSelection>(await Body(request));
            return engine.With(id, s => s.Read(selection));
        });
        api.MapGet("/log/{id}", (string id) => engine.With(id, s => Results.Text(s.Log())));
        api.MapGet("/Cancel/{id}", (string id) => engine.With(id, s => s.Cancel()));
        api.MapPost("/DeleteRun/{modelGroup}", async (string modelGroup, HttpRequest request) =>
        {
            var runNames = Read<List<string>>(await Body(request));
            return Results.Text(engine.DeleteRuns(modelGroup, runNames).ToString(CultureInfo.InvariantCulture));
        });
        api.MapPost("/DeleteTemporyFiles/{time}", (string time) =>
            Results.Text(engine.DeleteOlderThan(ParseTime(time)).ToString(CultureInfo.InvariantCulture)));
        api.MapGet("/Download/{runName}", (string runName) => engine.Download(runName));
        return app;
    }

    private static T Read<T>(string body)
    {
        return JsonConvert.DeserializeObject<T>(body);
    }

    private static async Task<string> Body(HttpRequest request)
    {
        using var reader = new StreamReader(request.Body, Encoding.UTF8);
        return await reader.ReadToEndAsync();
    }

    /// <summary>
    /// Times in the path are UTC, written yyyyMMdd'T'HHmmss'Z' by the module's web client.
    /// </summary>
    internal static DateTime ParseTime(string text)
    {
        return DateTime.ParseExact(text, "yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);
    }

    internal static DateTime Utc(DateTime time)
    {
        return time.Kind switch
        {
            DateTimeKind.Local => time.ToUniversalTime(),
            DateTimeKind.Unspecified => DateTime.SpecifyKind(time, DateTimeKind.Utc),
            _ => time,
        };
    }
}

/// <summary>
/// The sessions and the runs kept (by model group and run name) for later runs and downloads.
/// </summary>
internal sealed class Engine
{
    private readonly ConcurrentDictionary<string, Session> sessions = new ConcurrentDictionary<string, Session>();
    private readonly List<KeptRun> kept = new List<KeptRun>();

    public string Prepare(string runName, DateTime start, DateTime end, TimeSpan step, TimeSpan inputStep)
    {
        var session = new Session(Guid.NewGuid().ToString("N"), runName, start, end, step, inputStep);
        sessions[session.Id] = session;
        return session.Id;
    }

    public IResult With(string id, Func<Session, IResult> action)
    {
        var session = sessions[id];
        lock (session)
        {
            return action(session);
        }
    }

    /// <summary>
    /// Starts the run; it ends RunDuration later unless cancelled first. A previous run that is not
    /// kept ends the run with errors at once.
    /// </summary>
    public IResult Run(Session session, RunParameters parameters)
    {
        session.Parameters = parameters;
        session.Write($"Run {parameters.RunName} of model group {parameters.ModelGroup}, network {parameters.ModelNetwork}, started.");
        if (!string.IsNullOrEmpty(parameters.PreviousRunName))
        {
            if (Find(parameters.ModelGroup, parameters.PreviousRunName) == null)
            {
                session.Write($"Error: the previous run {parameters.PreviousRunName} is not kept in model group {parameters.ModelGroup}.");
                session.Status = ICMSimStatus.ICMSimEndedSimulationWithErrors;
                return Results.Text("true");
            }

            session.Write($"Starting from the state of run {parameters.PreviousRunName}.");
        }

        session.Status = ICMSimStatus.inProgress;
        _ = Task.Delay(SimulationService.RunDuration).ContinueWith(_ => End(session));
        return Results.Text("true");
    }

    public int DeleteRuns(string modelGroup, List<string> runNames)
    {
        lock (kept)
        {
            return kept.RemoveAll(r => r.ModelGroup == modelGroup && runNames.Contains(r.RunName));
        }
    }

    /// <summary>
    /// Drops the kept runs whose simulation ended before the time.
    /// </summary>
    public int DeleteOlderThan(DateTime time)
    {
        lock (kept)
        {
            return kept.RemoveAll(r => r.End < time);
        }
    }

    public IResult Download(string runName)
    {
        KeptRun run;
        lock (kept)
        {
            run = kept.LastOrDefault(r => r.RunName == runName);
        }

        if (run == null)
        {
            return Results.NotFound($"No run {runName} is kept.");
        }

        using var stream = new MemoryStream();
        using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
        {
            foreach (var file in run.Files)
            {
                using var writer = new StreamWriter(zip.CreateEntry(file.Key).Open());
                writer.Write(file.Value);
            }
        }

        return Results.Text(JsonConvert.SerializeObject(stream.ToArray()), "application/json");
    }

    private void End(Session session)
    {
        lock (session)
        {
            if (session.Status != ICMSimStatus.inProgress)
            {
                return;
            }

            session.Status = ICMSimStatus.ICMSimEndedSimulationNoErrors;
            session.Write("Simulation ended without errors.");
            var parameters = session.Parameters;
            if (parameters.SaveResultAtEnd)
            {
                lock (kept)
                {
                    kept.RemoveAll(r => r.ModelGroup == parameters.ModelGroup && r.RunName == parameters.RunName);
                    kept.Add(new KeptRun(parameters.ModelGroup, parameters.RunName, session.End, session.Files()));
                }

                session.Write($"Run {parameters.RunName} kept.");
            }
        }
    }

    private KeptRun Find(string modelGroup, string runName)
    {
        lock (kept)
        {
            return kept.FirstOrDefault(r => r.ModelGroup == modelGroup && r.RunName == runName);
        }
    }

    private sealed record KeptRun(string ModelGroup, string RunName, DateTime End, Dictionary<string, string> Files);
}

/// <summary>
/// One prepared simulation: its window, the input samples sent per object id, its status and log.
/// </summary>
internal sealed class Session
{
    private readonly Dictionary<string, List<Sample>> inputs = new Dictionary<string, List<Sample>>();
    private readonly List<RTCRegulator> regulators = new List<RTCRegulator>();
    private readonly StringBuilder log = new StringBuilder();

    public Session(string id, string runName, DateTime start, DateTime end, TimeSpan step, TimeSpan inputStep)
    {
        Id = id;
        Start = start;
        End = end;
        Step = step;
        Write($"Session {id} prepared for run {runName} from {start:o} to {end:o}, time step {step}, input time step {inputStep}.");
    }

    public string Id { get; }
    public DateTime Start { get; }
    public DateTime End { get; }
    public TimeSpan Step { get; }
    public ICMSimStatus Status { get; set; } = ICMSimStatus.notRunned;
    public RunParameters Parameters { get; set; }

    public void Write(string line)
    {
        log.AppendLine(FormattableString.Invariant($"{DateTime.UtcNow:o} {line}"));
    }

    public string Log()
    {
        return log.ToString();
    }

    public IResult Save(ObjectSample[] samples)
    {
        foreach (var sample in samples)
        {
            Add(sample.Id, sample.Samples);
        }

        Write($"Inputs saved for {samples.Length} objects.");
        return Results.Text("true");
    }

    public IResult SaveRTC(RTCRegulator[] saved)
    {
        foreach (var regulator in saved)
        {
            regulators.Add(regulator);
            Add(regulator.Id, regulator.Inputs.SelectMany(i => i.Samples));
        }

        Write($"Regulators saved for {saved.Length} links.");
        return Results.Text("true");
    }

    public IResult Read(ResultSelection selection)
    {
        var results = selection.Selection.Select(id => new ObjectResult
        {
            Id = id,
            ResultType = selection.ResultType,
            Samples = Lines(id).Select(l => new ResultLine { DateTime = l.Time, Value = l.Value }).ToList(),
        }).ToArray();
        return Results.Text(JsonConvert.SerializeObject(results), "application/json");
    }

    /// <summary>
    /// Ends the session; a run still going ends cancelled.
    /// </summary>
    public IResult Cancel()
    {
        if (Status == ICMSimStatus.inProgress)
        {
            Status = ICMSimStatus.ICMSimCanceled;
            Write("Simulation cancelled.");
        }

        return Results.Text("true");
    }

    /// <summary>
    /// The files of a kept run: its parameters, its inputs, its log and its results for the
    /// selected nodes and links.
    /// </summary>
    public Dictionary<string, string> Files()
    {
        var ids = Parameters.SelectedNodeIDs.Concat(Parameters.SelectedLinkIDs);
        return new Dictionary<string, string>
        {
            ["parameters.json"] = JsonConvert.SerializeObject(Parameters, Formatting.Indented),
            ["inputs.csv"] = Csv(inputs.SelectMany(i => i.Value.Select(s => (i.Key, s.Time, s.Value)))),
            ["regulators.json"] = JsonConvert.SerializeObject(regulators, Formatting.Indented),
            ["results.csv"] = Csv(ids.SelectMany(id => Lines(id).Select(l => (id, l.Time, l.Value)))),
            ["log.txt"] = Log(),
        };
    }

    private void Add(string id, IEnumerable<Sample> samples)
    {
        if (!inputs.TryGetValue(id, out var list))
        {
            inputs[id] = list = new List<Sample>();
        }

        list.AddRange(samples.Select(s => new Sample { Time = SimulationService.Utc(s.Time), Value = s.Value }));
    }

    /// <summary>
    /// One line per result step (time step times the results multiplier) from start to end: the
    /// latest input value of the id at or before the line's time (the later sent on a tie), else 0.
    /// </summary>
    private IEnumerable<(DateTime Time, double Value)> Lines(string id)
    {
        var step = Step * Parameters.ResultsMultiplier;
        inputs.TryGetValue(id, out var samples);
        for (var time = Start; time <= End; time += step)
        {
            Sample latest = null;
            foreach (var sample in samples ?? Enumerable.Empty<Sample>())
            {
                if (sample.Time <= time && (latest == null || sample.Time >= latest.Time))
                {
                    latest = sample;
                }
            }

            yield return (time, latest?.Value ?? 0);
        }
    }

    private static string Csv(IEnumerable<(string Id, DateTime Time, double Value)> lines)
    {
        var text = new StringBuilder("id,time,value\n");
        foreach (var line in lines)
        {
            text.Append(FormattableString.Invariant($"{line.Id},{line.Time:o},{line.Value}\n"));
        }

        return text.ToString();
    }
}
