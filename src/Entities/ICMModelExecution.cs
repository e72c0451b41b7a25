/*
 * Model execution whose run files live on a remote service rather than in file storage. Each run
 * is named from its Id, and GetRemoteDirectoryContent fetches that run's directory as bytes from
 * the service.
 */
using Newtonsoft.Json;
using FendaVia.Em2s;
using FendaVia.Em2s.Configuration;
using FendaVia.Em2s.TimeSeries;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using FendaVia.Influx.Entities;
using FendaVia.Influx.Execution;
using FendaVia.Influx.Runtime.Client;

namespace FendaVia.Influx.ICM.Entities
{
	public class ICMModelExecution : ModelExecution, IRemoteModelExecution
	{
		public ICMModelExecution()
		{
		}

		public override bool UseFileStorage
		{
			get
			{
				return false;
			}
		}

		/// <summary>
		/// The Id is zero-padded to eight digits, so Id 42 gives "00000042".
		/// </summary>
		public string RunName { get { return (string.Format(global::System.Globalization.CultureInfo.CurrentCulture, "{0:00000000}", this.Id)); } }
		public string PreviousRunName { get; set; }

		public byte[] GetRemoteDirectoryContent()
		{
			// A new client is created on each call, and the run is identified only by RunName.
			IICMWebApi client = new ICMWebApi();
			return client.GetRunDirectoryFile(RunName);
		}
	}
}
