/*
 * Runs an ICM model as a task: each time step runs a hindcast and then, if it succeeds and the
 * task is not cancelled, a forecast that starts from that hindcast. Execute and ExecuteOffline
 * hand the work to TaskExecutionHelper, and the online path first purges old runs from both the
 * ICM side and the execution repository. ExecuteTimeStep works out the time window from the
 * scheduler period, HindCastOffset and Initialization, or from user parameters. It then looks for
 * an earlier hindcast record (Forecast <= zero, same ModelVersion) to start from. Each run creates
 * an ICMModelExecution and saves its results, and a finally block records the outcome and fault
 * time series even when the run throws.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Core.Common;
using FendaVia.Em2s.Runtime.Abstractions;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Execution.TasksManagement;
using FendaVia.Influx.ICM.Entities;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Results;
using FendaVia.Influx.OfflineSimulation;

namespace FendaVia.Influx.ICM.Execution
{
	public class ICMTask
	{
		private static readonly System.Diagnostics.TraceSource TraceSource = Consts.CreateTraceSource();
		private readonly ICMModel     model;
		/// <summary>
		/// Used only by CleanICMHistory to delete runs and history on the ICM side.
		/// </summary>
		private readonly IICMWebApi   icmApi = new ICMWebApi();
		public ICMTask(ICMModel model)
		{
			this.model = model;
		}

		public void Execute(IInfluxTaskExecutionContext context)
		{

			// The lambda ignores its argument c and calls ExecuteTask with the captured context.
			TaskExecutionHelper.ExecuteModelAndSaveExecutionAndFaultTimeSeries(this.model, context, c => ExecuteTask(context));

		}

		public void ExecuteOffline(IOfflineSimulationExecutionContext context)
		{
			TaskExecutionHelper.ExecuteModelAndSaveExecutionAndFaultTimeSeries(this.model, context, c => ExecuteOfflineTask(context));
		}


		public void ExecuteTask(IInfluxTaskExecutionContext context)
		{
			context.CancellationToken.ThrowIfCancellationRequested();

			// Example: CurrentTime 12:00 on one day with RunHistoryToKeep of 2 days gives a cutoff
			// of 12:00 two days earlier.
			var cleanDate = context.CurrentTime.Add(-this.model.RunHistoryToKeep);
			TraceSource.TraceInformation(ICMResources.CleanHistoryRun.FormatInvariantCulture(cleanDate));
			// CleanICMHistory reads run names from the repository, so it must run before
			// DeleteHistory removes those records, or the ICM runs could no longer be found.
			CleanICMHistory(context, cleanDate);
			context.ModelExecutionRepository.DeleteHistory<ICMModelExecution>(cleanDate, this.model);

			// On startup, if a hindcast record (Forecast <= zero) already exists at exactly
			// CurrentTime, this step is skipped.
			if (context.IsStartupTask)
			{
				var modelHistory = context.ModelExecutionRepository.GetModelExecution<ICMModelExecution>(new ModelExecutionCriteria(this.model, context.CurrentTime, context.CurrentTime, true));
				if (modelHistory.Where(m => m.Forecast <= TimeSpan.Zero).Count() > 0)
				{
					//Nothing to do
					return;
				}
			}

			ExecuteTimeStep(context);
		}

		public void ExecuteOfflineTask(IOfflineSimulationExecutionContext context)
		{
			// In single-step mode, a hindcast from InitializationStartTime to StartTime runs only
			// on startup; later steps reuse the hindcast recorded at StartTime, and the forecast
			// covers StartTime to EndTime.
			if (context.SingleStepMode)
			{
				TaskProgress hindcastTask = context.Progress.CreateSubTask(ICMResources.HindcastRun, 3.0);
				TaskProgress forecastTask = context.Progress.CreateSubTask(ICMResources.ForecastRun, 7.0);
				IEnumerable<IICMEntity> modelEntities = context.EntityStore.GetChildren<IICMEntity>(model);
				// Result types with no selected entities are dropped, so only types with at least
				// one entity are passed on to the runs.
				var resultsToSelect = CreateResultSelectionList(modelEntities).Where(m => m.Selection.Count > 0).ToArray();
				ICMModelExecution previousRun = null;
				if (context.IsStartupTask)
				{
					previousRun = RunHindcast(context, hindcastTask, context.InitializationStartTime, context.StartTime, context.StartTime, resultsToSelect);
				}
				else
				{
					previousRun = FindPreviousRun(context.StartTime, context);
				}

				// RunHindcast throws on failure, so the null check mainly covers FindPreviousRun
				// finding no record at StartTime.
				if (previousRun != null && previousRun.Success)
				{
					if (context.CancellationToken.IsCancellationRequested == false)
					{
						RunForecast(context, forecastTask, context.StartTime, context.EndTime, context.EndTime, resultsToSelect, previousRun);
					}
				}
			}
			else
			{
				ExecuteTimeStep(context);
			}
		}

		internal void ExecuteTimeStep(IInfluxTaskExecutionContext context)
		{
			// The hindcast and forecast sub-tasks are created with weights 3.0 and 7.0.
			TaskProgress hindcastTask = context.Progress.CreateSubTask(ICMResources.HindcastRun, 3.0);
			TaskProgress forecastTask = context.Progress.CreateSubTask(ICMResources.ForecastRun, 7.0);
			IEnumerable<IICMEntity> modelEntities = context.EntityStore.GetChildren<IICMEntity>(model);
			var resultsToSelect = CreateResultSelectionList(modelEntities).Where(m => m.Selection.Count > 0).ToArray();

			// Example: forecastTime 10:00 and HindCastOffset 30 min give hindcastTime 9:30. With
			// Initialization 6 h, the hindcast window is 3:30 to 9:30.
			var forecastTime = context.CurrentTime.RoundDate(model.InfluxScheduler.Period.TimeSpan);
			var hindcastTime = forecastTime.Add(-model.HindCastOffset);
			DateTime startTime = hindcastTime.Add(-model.Initialization);
			DateTime endTime = hindcastTime;
			TimeSpan forecast = model.Forecast;

			ICMModelExecution previousRun = null;
			if (context.Parameters is ICMRunUserParameters userParameters)
			{
				// User parameters replace the scheduled window. The time is converted to UTC, and
				// HindcastMinutes takes the place of Initialization, so 120 minutes with
				// hindcastTime 9:30 gives a start of 7:30.
				forecastTime = userParameters.TimeOfForecast;
				forecastTime = forecastTime.ToUniversalTime();
				hindcastTime = forecastTime.Add(-model.HindCastOffset);
				startTime = hindcastTime.AddMinutes(-(userParameters.HindcastMinutes));
				endTime = hindcastTime;
				forecast = TimeSpan.FromMinutes(userParameters.ForecastMinutes);

				// A cold start leaves previousRun null, so the hindcast covers the whole window
				// and has no previous run to start from.
				if (userParameters.ColdStart == false)
				{
					previousRun = FindPreviousRun(startTime, context);
				}
			}
			else
			{
				// The search ends one second before hindcastTime, so a record at exactly
				// hindcastTime is excluded. The last record by Id wins.
				ModelExecutionCriteria modelExecutionCriteria = new ModelExecutionCriteria(this.model, startTime, hindcastTime.AddSeconds(-1), true);
				previousRun = context.ModelExecutionRepository.GetModelExecution<ICMModelExecution>(modelExecutionCriteria)
						   .Where(m => m.Forecast <= TimeSpan.Zero && m.ModelVersion == this.model.ModelVersion)
						   .OrderBy(m => m.Id)
			            .LastOrDefault();
			}

			if(previousRun != null)
			{
				// A previous run shortens the hindcast: a record at 9:15 makes the window 9:15 to
				// 9:30.
				startTime = previousRun.ForecastTime;
			}

			var hindcastRun = RunHindcast(context, hindcastTask, startTime, hindcastTime, endTime, resultsToSelect, previousRun);
			if (hindcastRun.Success)
			{
				if (context.CancellationToken.IsCancellationRequested == false)
				{
					// Forecast window: it starts at the hindcast end (9:30), hindcastTime is moved
					// back up to the forecast time (10:00), and a forecast of 2 h ends it at
					// 12:00.
					startTime = endTime;
					hindcastTime = hindcastTime.Add(model.HindCastOffset);
					endTime = hindcastTime.Add(forecast);
					RunForecast(context, forecastTask, startTime, hindcastTime, endTime, resultsToSelect, hindcastRun);
				}
			}
		}

		/// <summary>
		/// previousRun must not be null; its Id and RunName are read directly. The Hindcast and
		/// Forecast spans are stored from the three times passed in.
		/// </summary>
		internal void RunForecast(IInfluxTaskExecutionContext context, TaskProgress task, DateTime startTime, DateTime forecastTime, DateTime endTime, ResultSelection[] selection, ICMModelExecution previousRun)
		{
			forecastTime.IsLowerThanCurrentUtcTime();

			ICMModelExecution execution = context.ModelExecutionRepository.CreateNewModelExecution<ICMModelExecution>(model, ICMResources.Forecast, forecastTime);
			execution.Hindcast = forecastTime - startTime;
			execution.Forecast = endTime - forecastTime;
			execution.PreviousRunId = previousRun.Id;

			var parameters = GetRunDefaultParameters(selection, context.EntityStore);
			parameters.RunName = execution.RunName;
			parameters.PreviousRunName = previousRun.RunName;
			// Only hindcasts set SaveResultAtEnd to true, and hindcasts are the runs whose names
			// later go out as PreviousRunName.
			parameters.SaveResultAtEnd = false;

			bool success = false;

			try
			{
				context.CancellationToken.ThrowIfCancellationRequested();

				TraceSource.TraceInformation(ICMResources.ICMForecastStart.FormatInvariantCulture(model.Name, previousRun.ForecastTime));
				// Unlike the hindcast run, the forecast ICMRun is also given forecastTime.
				ICMRun run = new ICMRun(model, startTime, endTime, forecastTime);
				ObjectResult[] objectResults = run.Execute(context, task, execution.RunName, parameters, selection);
	
				//We do not save ObjectResults in the owner, because they will be useless for the next execution
				ICMRunReader.SaveResults(context, model, objectResults, forecastTime);
				success = true;
			}
			catch (Exception ex)
			{
				// The error is kept on the execution record and then rethrown. The finally block
				// still saves the record as failed.
				execution.Errors = ex.ToString();
				TraceSource.TraceError(ex.ToString());
				throw;
			}
			finally
			{
				// The finally block closes progress, marks the execution's result, writes a fault
				// point at forecastTime when the run failed, and saves the record, on both success
				// and failure.
				task.ReportEnd();
				execution.ExecutionEnd(success);
				model.SaveModelFaultTimeSeries(forecastTime, !success, context.ComputeDispatcherFactory);
				context.ModelExecutionRepository.Save(execution);

			}
		}

		/// <summary>
		/// previousRun only decides whether to look for a run to start from. The run actually used
		/// is looked up again at startTime, so it must also match the current ModelVersion.
		/// </summary>
		internal ICMModelExecution RunHindcast(IInfluxTaskExecutionContext context, TaskProgress hindcastTask, DateTime startTime, DateTime forecastTime, DateTime endTime, ResultSelection[] selection, ICMModelExecution previousRun = null)
		{
			// The execution is created before anything can throw, so the finally block always has
			// a record to save.
			ICMModelExecution execution = context.ModelExecutionRepository.CreateNewModelExecution<ICMModelExecution>(model, ICMResources.Hindcast, forecastTime);
			forecastTime.IsLowerThanCurrentUtcTime();

			var parameters = GetRunDefaultParameters(selection, context.EntityStore);
			parameters.RunName = execution.RunName;
			parameters.SaveResultAtEnd = true;
			
			if (previousRun != null)
			{
				ICMModelExecution prevRun = FindPreviousRun(startTime, context);
				if(prevRun != null)
				{
					TraceSource.TraceInformation(ICMResources.ICMTaskUsingPreviousHindcast.FormatInvariantCulture(model.Name, prevRun.RunName));
					parameters.PreviousRunName = prevRun.RunName;
					execution.PreviousRunId = prevRun.Id;
				}
			}
			// Forecast of zero marks this record as a hindcast, which is what FindPreviousRun and
			// the scheduled search filter on. A 9:15 to 9:30 window stores 15 min.
			execution.Hindcast = endTime - startTime;
			execution.Forecast = TimeSpan.Zero;

			bool success = false;

			try
			{
				ICMRun run = new ICMRun(model, startTime, endTime);
				ObjectResult[]  objectResults = run.Execute(context, hindcastTask, execution.RunName, parameters, selection);

				//We do not save ObjectResults in the system, because they will be useless for the next execution
				ICMRunReader.SaveResults(context, model, objectResults, forecastTime);
				success = true;

			}
			catch (Exception ex)
			{
				execution.Errors = ex.ToString();
				TraceSource.TraceError(ex.ToString());
				throw;
			}
			finally
			{
				hindcastTask.ReportEnd();
				execution.ExecutionEnd(success);
				model.SaveModelFaultTimeSeries(forecastTime, !success, context.ComputeDispatcherFactory);
				context.ModelExecutionRepository.Save(execution);
			}

			return execution;
		}


		/// <summary>
		/// The one-second window before time in effect matches records at time itself. When there
		/// are several, the highest Id is returned.
		/// </summary>
		internal ICMModelExecution FindPreviousRun(DateTime time, IInfluxTaskExecutionContext context)
		{
			ModelExecutionCriteria modelExecutionCriteria = new ModelExecutionCriteria(this.model, time.AddSeconds(-1), time, true);

			return context.ModelExecutionRepository.GetModelExecution<ICMModelExecution>(modelExecutionCriteria)
						   .Where(m => m.Forecast <= TimeSpan.Zero && m.ModelVersion == this.model.ModelVersion)
						   .OrderBy(m => m.Id)
			            .LastOrDefault();
		}

		static ResultSelection ConvertToSelection(ICMResultType resultType, IEnumerable<IICMEntity> entities)
		{
			var resultSelection = new ResultSelection() { ResultType = resultType };
			// Entities are identified to the run by UniqueIdentifier.
			resultSelection.Selection.AddRange(entities.Select(e => e.UniqueIdentifier));
			return resultSelection;
		}

		/// <summary>
		/// Builds one selection per result type and flag, 16 in all. Nodes and links must also have
		/// RequireResult set, but pumps, weirs and sluices are filtered only by their own flag.
		/// Weirs and sluices give two separate weirGate selections.
		/// </summary>
		List<ResultSelection> CreateResultSelectionList(IEnumerable<IICMEntity> modelEntities)
		{
			var selection = new List<ResultSelection>();

			var nodes = modelEntities.OfType<ICMNode>().Where(e => e.RequireResult).ToList();
			var links = modelEntities.OfType<ICMLink>().Where(e => e.RequireResult).ToList();

			selection.Add(ConvertToSelection(ICMResultType.NodeDepth,       nodes.Where(e => e.SaveFloodDepthResults)));
			selection.Add(ConvertToSelection(ICMResultType.NodeFloodVolume, nodes.Where(e => e.SaveFloodVolumeResults)));
			selection.Add(ConvertToSelection(ICMResultType.NodeInflow,      nodes.Where(e => e.SaveInflow)));
			selection.Add(ConvertToSelection(ICMResultType.NodeLevel,       nodes.Where(e => e.SaveLevel)));
			selection.Add(ConvertToSelection(ICMResultType.NodeVolume,      nodes.Where(e => e.SaveVolume)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkDsDepth,    links.Where(e => e.SaveDsDepthResults)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkDsFlow,     links.Where(e => e.SaveDsFlowResults)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkDv,         links.Where(e => e.SaveDsVelocityResults)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkState,      links.Where(e => e.SaveSurchargeState)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkUsDepth,    links.Where(e => e.SaveUsDepthResults)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkUsFlow,     links.Where(e => e.SaveUsFlowResults)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkUv,         links.Where(e => e.SaveUsVelocityResults)));
			selection.Add(ConvertToSelection(ICMResultType.pLinkVolume,     links.Where(e => e.SaveVolumeResults)));
			selection.Add(ConvertToSelection(ICMResultType.pumpState,       modelEntities.OfType<Pump>().Where(e => e.SavePumpStateResults)));
			selection.Add(ConvertToSelection(ICMResultType.weirGate,        modelEntities.OfType<Weir>().Where(e => e.SaveGatePositionResults)));
			selection.Add(ConvertToSelection(ICMResultType.weirGate,        modelEntities.OfType<Sluice>().Where(e => e.SaveGatePositionResults)));

			return selection;
		}

		RunParameters GetRunDefaultParameters(ResultSelection[] selections, IExecutionEntityStore entityStore)
		{
			var parameters = new RunParameters()
			{
				ModelGroup = model.ModelGroup,
				ModelNetwork = model.ModelNetwork,
				WasteWater = model.WasteWater,
				ResultsMultiplier = model.ResultTimeStepMultiplier,
				Timeout = model.Timeout
			};

			// Node and link IDs come from every entity whose parent is this model, filtered only
			// by RequireResult, not by the per-type flags in the selections.
			var allNodesLinks = entityStore.Entities.Where(e => e.Parent != null).Where(e => e.Parent.Id == model.Id);
			var nodeIds = allNodesLinks.OfType<ICMNode>().Where(node => node.RequireResult).Select(node => node.UniqueIdentifier).ToList();
			var linkIds = allNodesLinks.OfType<ICMLink>().Where(link => link.RequireResult).Select(link => link.UniqueIdentifier).ToList();

			parameters.SelectedNodeIDs = nodeIds;
			parameters.SelectedLinkIDs = linkIds;
			// If both weirGate selections are non-empty, weirGate appears twice in this list.
			parameters.ResultTypesToExport = selections.Select(s => s.ResultType).ToList();

			return parameters;
		}


		/// <summary>
		/// Collects run names from both criteria variants, from the minimum UTC time up to history.
		/// It deletes them in the model group only when there are any, then always calls
		/// CleanHistory with the same cutoff.
		/// </summary>
		void CleanICMHistory(IInfluxTaskExecutionContext context, DateTime history)
		{
			var runNames = new List<string>();
			var executionsToClean = context.ModelExecutionRepository.GetModelExecution<ICMModelExecution>(new ModelExecutionCriteria(this.model, DateTimeHelper.UtcMinValueInSeconds, history, true)).Select(e => e.RunName).ToList();
			var failedExecutions = context.ModelExecutionRepository.GetModelExecution<ICMModelExecution>(new ModelExecutionCriteria(this.model, DateTimeHelper.UtcMinValueInSeconds, history, false)).Select(e => e.RunName).ToList();
			runNames.AddRange(executionsToClean);
			runNames.AddRange(failedExecutions);
			if(runNames != null && runNames.Count > 0)
			{
				icmApi.DeleteRun(model.ModelGroup, runNames);
			}

			icmApi.CleanHistory(history);
		}


	}
}
