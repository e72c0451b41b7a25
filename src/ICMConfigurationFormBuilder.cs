/*
 * Registers form metadata for the ICM entity types through one Configure call on an
 * IFormMetadataService. Each registration starts with ForType<T>(AllFieldsBehavior.Omit) and then
 * names properties with Show, sometimes inside a BeginGroup/EndGroup pair labelled by an
 * ICMResources entry. The registrations share no state, and none reads another's result. A
 * property that is not named in a chain gets no Show call here, so a new entity property must be
 * added to its type's chain to be configured by this builder.
 */
using FendaVia.Influx.ICM.Entities;
using System.Diagnostics.CodeAnalysis;
using Lordetro.Em2s.Configuration.Services;
using FendaVia.Em2s;

namespace FendaVia.Influx.ICM
{
	/// <summary>
	/// The attribute keeps this class out of code coverage reports, since it only declares
	/// metadata.
	/// </summary>
	[ExcludeFromCodeCoverage]
	public class ICMConfigurationFormBuilder : IFormMetadataBuilder
	{
		/// <summary>
		/// Implements IFormMetadataBuilder by making one ForType call per entity type, fourteen in
		/// all, each with its own fluent chain.
		/// </summary>
		public void Configure(IFormMetadataService metadataService)
		{
			// Checks the argument before the first ForType call, since every registration below
			// goes through metadataService.
			ValidationHelper.IsNotNull(metadataService);

			// The injection node gets three ungrouped Show entries and no group.
			metadataService.ForType<ICMInjectionNode>(AllFieldsBehavior.Omit)
				.Show(e => e.Ratio)
				.Show(e => e.RemoveConstantValue)
				.Show(e => e.UseDiscreteMode);

			// The model's properties fall into three groups, GlobalSettings, Inputs and
			// ICMSetting, and every Show call sits inside one of them.
			metadataService.ForType<ICMModel>(AllFieldsBehavior.Omit)
				.BeginGroup(ICMResources.GlobalSettings)
					.Show(e => e.Initialization)
					.Show(e => e.HindCastOffset)
					.Show(e => e.ForecastFilter)
					.Show(e => e.Forecast)
					.Show(e => e.InfluxScheduler)
					.Show(e => e.RunHistoryToKeep)
				.EndGroup()
				// Add inputs properties
				.BeginGroup(ICMResources.Inputs)
					.Show(e => e.Projection)
					.Show(e => e.Catchment)
					.Show(e => e.InputTimeStep)
					.Show(e => e.UseNetRain)
					.Show(e => e.ModelGroup)
					.Show(e => e.ModelNetwork)
					.Show(e => e.InjectionNodesFlows)
					.Show(e => e.InjectionNodesLevels)
					.Show(e => e.WasteWater)
				.EndGroup()
				.BeginGroup(ICMResources.ICMSetting)
					.Show(e => e.ResultTimeStepMultiplier)
					.Show(e => e.TimeStep)
					.Show(e => e.Timeout)
					.Show(e => e.MaxLimitResult)
				.EndGroup();

			// Nodes pair each Save flag with a matching time series, in the same order in the
			// ResultsSetting and TimeSeries groups.
			metadataService.ForType<ICMNode>(AllFieldsBehavior.Omit)
				.BeginGroup(ICMResources.ResultsSetting)
					.Show(e => e.SaveFloodDepthResults)
					.Show(e => e.SaveFloodVolumeResults)
					.Show(e => e.SaveInflow)
					.Show(e => e.SaveVolume)
					.Show(e => e.SaveLevel)
				.EndGroup()
				.BeginGroup(ICMResources.TimeSeries)
					.Show(e => e.FloodDepthTimeSeries)
					.Show(e => e.FloodVolumeTimeSeries)
					.Show(e => e.InflowTimeSeries)
					.Show(e => e.VolumeTimeSeries)
					.Show(e => e.LevelTimeSeries)
				.EndGroup();

			// UpstreamNode and DownstreamNode come before the first BeginGroup, so they belong to
			// no group; the eight Save flags and eight time series follow in matching order.
			metadataService.ForType<ICMLink>(AllFieldsBehavior.Omit)
				.Show(e => e.UpstreamNode)
				.Show(e => e.DownstreamNode)
				.BeginGroup(ICMResources.ResultsSetting)
					.Show(e => e.SaveDsDepthResults)
					.Show(e => e.SaveUsDepthResults)
					.Show(e => e.SaveDsFlowResults)
					.Show(e => e.SaveUsFlowResults)
					.Show(e => e.SaveDsVelocityResults)
					.Show(e => e.SaveUsVelocityResults)
					.Show(e => e.SaveSurchargeState)
					.Show(e => e.SaveVolumeResults)
				.EndGroup()
				.BeginGroup(ICMResources.TimeSeries)
					.Show(e => e.DsDepthTimeSeries)
					.Show(e => e.UsDepthTimeSeries)
					.Show(e => e.DsFlowTimeSeries)
					.Show(e => e.UsFlowTimeSeries)
					.Show(e => e.DsVelocityTimeSeries)
					.Show(e => e.UsVelocityTimeSeries)
					.Show(e => e.SurchargeStateTimeSeries)
					.Show(e => e.VolumeTimeSeries)
				.EndGroup();

			// Weir repeats the ICMLink result flags and time series, adds its gate position
			// entries, and opens with a GlobalSettings group for its position limits and crest.
			metadataService.ForType<Weir>(AllFieldsBehavior.Omit)
				.BeginGroup(ICMResources.GlobalSettings)
					.Show(e => e.MinPosition)
					.Show(e => e.MaxPosition)
					.Show(e => e.Crest)
				.EndGroup()
				.BeginGroup(ICMResources.ResultsSetting)
					.Show(e => e.SaveDsDepthResults)
					.Show(e => e.SaveUsDepthResults)
					.Show(e => e.SaveDsFlowResults)
					.Show(e => e.SaveUsFlowResults)
					.Show(e => e.SaveDsVelocityResults)
					.Show(e => e.SaveUsVelocityResults)
					.Show(e => e.SaveSurchargeState)
					.Show(e => e.SaveVolumeResults)
					.Show(e => e.SaveGatePositionResults)
					.Show(e => e.GatePositionTimeSeries)
				.EndGroup()
				.BeginGroup(ICMResources.TimeSeries)
					.Show(e => e.DsDepthTimeSeries)
					.Show(e => e.UsDepthTimeSeries)
					.Show(e => e.DsFlowTimeSeries)
					.Show(e => e.UsFlowTimeSeries)
					.Show(e => e.DsVelocityTimeSeries)
					.Show(e => e.UsVelocityTimeSeries)
					.Show(e => e.SurchargeStateTimeSeries)
					.Show(e => e.VolumeTimeSeries)
					.Show(e => e.GatePositionTimeSeries)
				.EndGroup();

			// Sluice has the same result and time series groups as Weir, with opening limits and
			// invert level in GlobalSettings.
			metadataService.ForType<Sluice>(AllFieldsBehavior.Omit)
				.BeginGroup(ICMResources.GlobalSettings)
					.Show(e => e.MinOpening)
					.Show(e => e.MaxOpening)
					.Show(e => e.InvertLevel)
				.EndGroup()
				.BeginGroup(ICMResources.ResultsSetting)
					.Show(e => e.SaveDsDepthResults)
					.Show(e => e.SaveUsDepthResults)
					.Show(e => e.SaveDsFlowResults)
					.Show(e => e.SaveUsFlowResults)
					.Show(e => e.SaveDsVelocityResults)
					.Show(e => e.SaveUsVelocityResults)
					.Show(e => e.SaveSurchargeState)
					.Show(e => e.SaveVolumeResults)
					.Show(e => e.SaveGatePositionResults)
				.EndGroup()
				.BeginGroup(ICMResources.TimeSeries)
					.Show(e => e.DsDepthTimeSeries)
					.Show(e => e.UsDepthTimeSeries)
					.Show(e => e.DsFlowTimeSeries)
					.Show(e => e.UsFlowTimeSeries)
					.Show(e => e.DsVelocityTimeSeries)
					.Show(e => e.UsVelocityTimeSeries)
					.Show(e => e.SurchargeStateTimeSeries)
					.Show(e => e.VolumeTimeSeries)
					.Show(e => e.GatePositionTimeSeries)
				.EndGroup();

			// Orifice has no GlobalSettings group, and its chain opens TimeSeries before
			// ResultsSetting, the reverse of the ICMLink chain.
			metadataService.ForType<Orifice>(AllFieldsBehavior.Omit)
				// Results
				.BeginGroup(ICMResources.TimeSeries)
					.Show(e => e.DsDepthTimeSeries)
					.Show(e => e.UsDepthTimeSeries)
					.Show(e => e.DsFlowTimeSeries)
					.Show(e => e.UsFlowTimeSeries)
					.Show(e => e.DsVelocityTimeSeries)
					.Show(e => e.UsVelocityTimeSeries)
					.Show(e => e.SurchargeStateTimeSeries)
					.Show(e => e.VolumeTimeSeries)
				.EndGroup()
				.BeginGroup(ICMResources.ResultsSetting)
					.Show(e => e.SaveDsDepthResults)
					.Show(e => e.SaveUsDepthResults)
					.Show(e => e.SaveDsFlowResults)
					.Show(e => e.SaveUsFlowResults)
					.Show(e => e.SaveDsVelocityResults)
					.Show(e => e.SaveUsVelocityResults)
					.Show(e => e.SaveSurchargeState)
					.Show(e => e.SaveVolumeResults)
				.EndGroup();

			// The four control values share a single Parameters group.
			metadataService.ForType<ICMControlableLink>(AllFieldsBehavior.Omit)
				.BeginGroup(ICMResources.Parameters)
					.Show(e => e.InitialValue)
					.Show(e => e.ThresholdValue)
					.Show(e => e.RatesChangePositive)
					.Show(e => e.RatesChangeNegative)
				.EndGroup();

			// The regulation target node, the PID reference and the flow and height bounds share a
			// single RegulationParameters group.
			metadataService.ForType<ICMDynamicControlableLink>(AllFieldsBehavior.Omit)
				.BeginGroup(ICMResources.RegulationParameters)
					.Show(e => e.RegulationNodeId)
					.Show(e => e.PID)
					.Show(e => e.MinFlow)
					.Show(e => e.MaxFlow)
					.Show(e => e.MinHeight)
					.Show(e => e.MaxHeight)
				.EndGroup();

			// A rule has two groups: Condition, with the series and value it tests, and Forcing,
			// with its hindcast and forecast inputs.
			metadataService.ForType<DynamicControlRule>(AllFieldsBehavior.Omit)
				.BeginGroup(ICMResources.Condition)
					.Show(e => e.ConditionTimeSeries)
					.Show(e => e.ConditionValue)
				.EndGroup()
				.BeginGroup(ICMResources.Forcing)
					.Show(e => e.HindcastInput)
					.Show(e => e.ForecastInput)
				.EndGroup();

			// The depth input names a node and a PID, with no group.
			metadataService.ForType<DynamicRuleInputDepth>(AllFieldsBehavior.Omit)
				.Show(e => e.Node)
				.Show(e => e.PID);

			// The flow input names a link in place of a node and otherwise matches the depth
			// input.
			metadataService.ForType<DynamicRuleInputFlow>(AllFieldsBehavior.Omit)
				.Show(e => e.Link)
				.Show(e => e.PID);

			// Scalar inputs expose only their aggregation period.
			metadataService.ForType<ICMScalarInput>(AllFieldsBehavior.Omit)
				.Show(e => e.AggregationPeriod);

			// The PID registration lists the measurement interval and filter coefficient, then the
			// proportional, integral and differential terms.
			metadataService.ForType<ICMPID>(AllFieldsBehavior.Omit)
				.Show(e => e.MeasurementInterval)
				.Show(e => e.FilterCoefficient)
				.Show(e => e.Proportional)
				.Show(e => e.Integral)
				.Show(e => e.Differential);

			// The forecast filter shows its Enable switch next to its Inputs collection, whose
			// item type ForecastFilterInput is registered next.
			metadataService.ForType<ForecastFilter>(AllFieldsBehavior.Omit)
				.Show(e => e.Enable)
				.Show(e => e.Inputs);

			// Each filter input shows a Period and a Frequency.
			metadataService.ForType<ForecastFilterInput>(AllFieldsBehavior.Omit)
				.Show(e => e.Period)
				.Show(e => e.Frequency);
		}
	}
}
