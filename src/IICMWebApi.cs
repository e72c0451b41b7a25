/*
 * A session-based run service. PrepareSession returns an identifier, which the input, run, result,
 * log and cancel members then take. Deleting runs, cleaning history and fetching a run directory
 * file are keyed by run name or date instead. BuildInputs and BuildRTCInputs report success as a
 * bool.
 */
namespace FendaVia.Influx.ICM
{
    using System;
    using System.Collections.Generic;
    using System.Threading;
    using FendaVia.ICM;
    using FendaVia.ICM.Execution;
    using FendaVia.ICM.Results;

    public interface IICMWebApi
    {
        /// <summary>
        /// Prepares the session.
        /// </summary>
        /// <param name="runName">Name of the run.</param>
        /// <param name="start">The start.</param>
        /// <param name="end">The end.</param>
        /// <param name="step">The step.</param>
        /// <returns>The session identifier.</returns>
        string PrepareSession(string runName, DateTime start, DateTime end, TimeSpan step, TimeSpan inputTimeStep);

        bool BuildInputs(string sessionIdentifier, ObjectSample[] inputs);

        bool BuildRTCInputs(string sessionIdentifier, RTCRegulator[] inputs);

        /// <summary>
        /// Takes a CancellationToken in addition to the separate Cancel member, which addresses a
        /// session by its identifier.
        /// </summary>
        ICMSimStatus ExecuteRun(string sessionIdentifier, RunParameters parameters, CancellationToken token);

        ObjectResult[] ReadResult(string sessionIdentifier, ResultSelection selection);

        string DeleteRun(string modelGroup, List<string> runNames);

        string CleanHistory(DateTime history);

        byte[] GetRunDirectoryFile(string runName);

        string ReadLog(string sessionIdentifier);

        void Cancel(string sessionIdentifier);
    }
}
