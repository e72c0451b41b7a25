/*
 * Network node for the model. It holds coordinates, levels and five optional result series: flood
 * depth, flood volume, inflow, level and volume. Each series is stored through a serialized
 * reference and reached by a public wrapper property. A matching Save flag controls each series,
 * and on save OnSaveInfluxEntity passes every flag to its reference. RequireResult is true when
 * any of the flags is set.
 */
using Newtonsoft.Json.Linq;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using FendaVia.Em2s.Runtime;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Runtime.Client;
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.Diagnostics;
using System.Runtime.Serialization;

namespace FendaVia.Influx.ICM.Entities
{
	[DataContract(Namespace = "http://schemas.fendavia.example/influx/icm/1.0.0")]
	[LocalizableDisplayName(typeof(ICMResources), "ICMNode")]
	public class ICMNode : NetworkNode, IICMEntity
	{
		private static readonly TraceSource TraceSource = Consts.CreateTraceSource();
		public ICMNode()
		{
			// All five references exist from construction, so the wrappers can use Instance
			// without null checks. The meaning of the true argument is defined by
			// ScalarTimeSeriesReference.
			FloodVolumeTimeSeriesReference = new ScalarTimeSeriesReference(true);
			FloodDepthTimeSeriesReference = new ScalarTimeSeriesReference(true);
			InflowTimeSeriesReference = new ScalarTimeSeriesReference(true);
			LevelTimeSeriesReference = new ScalarTimeSeriesReference(true);
			VolumeTimeSeriesReference = new ScalarTimeSeriesReference(true);
		}

		/// <summary>
		/// UniqueIdentifier and Type are persisted with the configuration but are not data members
		/// of the contract.
		/// </summary>
		[ConfigurationPersistable]
		public String UniqueIdentifier { get; set; }
		[ConfigurationPersistable]
		public TypeNode Type { get; set; }

		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "X")]
		public double CoordinateX { get; set; }
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "Y")]
		public double CoordinateY { get; set; }
		/// <summary>
		/// GroundLevel, ChamberRoof and ChamberFloor can be set only by this class or subclasses.
		/// FloodLevel can be set only within the assembly.
		/// </summary>
		[ConfigurationPersistable]
		public double GroundLevel { get; protected set; }
		[ConfigurationPersistable]
		public double FloodLevel { get; internal set; }
		[ConfigurationPersistable]
		public double ChamberRoof { get; protected set; }
		[ConfigurationPersistable]
		public double ChamberFloor { get; protected set; }

		[DataMember(Name = "FloodDepthTimeSeries")]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "FloodDepthTimeSeries")]
		[StandardInfluxQuantity(StandardQuantities.GW_FLOW1D_NODE_DEPTH)]
		private ScalarTimeSeriesReference FloodDepthTimeSeriesReference { get; set; }

		public ScalarTimeSeries FloodDepthTimeSeries
		{ get { return FloodDepthTimeSeriesReference.Instance; } set { FloodDepthTimeSeriesReference.Instance = value; } }

		[DataMember(Name = "FloodVolumeTimeSeries")]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "FloodVolumeTimeSeries")]
		[StandardInfluxQuantity(StandardQuantities.GW_FLOW1D_NODE_VOLUME)]
		private ScalarTimeSeriesReference FloodVolumeTimeSeriesReference { get; set; }

		public ScalarTimeSeries FloodVolumeTimeSeries
		{ get { return FloodVolumeTimeSeriesReference.Instance; } set { FloodVolumeTimeSeriesReference.Instance = value; } }

		/// <summary>
		/// Tagged with the same standard volume quantity as the flood volume series, so the two
		/// differ only by name.
		/// </summary>
		[DataMember(Name = "VolumeTimeSeries")]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "VolumeTimeSeries")]
		[StandardInfluxQuantity(StandardQuantities.GW_FLOW1D_NODE_VOLUME)]
		private ScalarTimeSeriesReference VolumeTimeSeriesReference { get; set; }

		public ScalarTimeSeries VolumeTimeSeries
		{ get { return VolumeTimeSeriesReference.Instance; } set { VolumeTimeSeriesReference.Instance = value; } }

		[DataMember(Name = "LevelTimeSeries")]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "LevelTimeSeries")]
		[StandardInfluxQuantity(StandardQuantities.GW_FLOW1D_NODE_ELEVATION)]
		private ScalarTimeSeriesReference LevelTimeSeriesReference { get; set; }

		public ScalarTimeSeries LevelTimeSeries
		{ get { return LevelTimeSeriesReference.Instance; } set { LevelTimeSeriesReference.Instance = value; } }

		[DataMember(Name = "InflowTimeSeries")]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "InflowTimeSeries")]
		[StandardInfluxQuantity(StandardQuantities.GW_FLOW1D_NODE_INFLOW)]
		private ScalarTimeSeriesReference InflowTimeSeriesReference { get; set; }

		/// <summary>
		/// SaveFloodDepthResults, SaveFloodVolumeResults, SaveInflow, SaveLevel and SaveVolume each
		/// pair with one result series and are applied to it in OnSaveInfluxEntity.
		/// </summary>
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "SaveFloodDepthResults")]
		public bool SaveFloodDepthResults { get; set; }
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "SaveFloodVolumeResults")]
		public bool SaveFloodVolumeResults { get; set; }
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "SaveInflowResults")]
		public bool SaveInflow { get; set; }
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "SaveLevel")]
		public bool SaveLevel { get; set; }
		[DataMember]
		[ConfigurationPersistable]
		[LocalizableDisplayName(typeof(ICMResources), "SaveVolume")]
		public bool SaveVolume { get; set; }

		public bool RequireResult
		{
			get
			{
				// True when at least one Save flag is set. With all five flags false, the node
				// needs no results.
				return SaveFloodVolumeResults || SaveFloodDepthResults || SaveInflow || SaveLevel || SaveVolume;
			}
		}

		public ScalarTimeSeries InflowTimeSeries
		{ get { return InflowTimeSeriesReference.Instance; } set { InflowTimeSeriesReference.Instance = value; } }

		/// <summary>
		/// Adds no checks beyond the base validation.
		/// </summary>
		protected override void OnValidate(ICollection<ObjectValidationError> errors)
		{
			base.OnValidate(errors);
		}

		protected override void OnSaveInfluxEntity(IInfluxEntitySaveChangesContext context)
		{
			// The base save runs first, and then each series reference gets its localized display
			// name and its own Save flag.
			base.OnSaveInfluxEntity(context);

			FloodDepthTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.FloodDepthTimeSeries, this.SaveFloodDepthResults);
			FloodVolumeTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.FloodVolumeTimeSeries, this.SaveFloodVolumeResults);
			InflowTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.InflowTimeSeries, this.SaveInflow);
			VolumeTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.VolumeTimeSeries, this.SaveVolume);
			LevelTimeSeriesReference.CreateOrDeleteEmbeddedTimeSeries(ICMResources.LevelTimeSeries, this.SaveLevel);
		}
	}
}
