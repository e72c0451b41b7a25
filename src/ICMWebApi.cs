/*
 * Drives simulation runs on a remote web service, one blocking HTTP request per call.
 * PrepareSession returns an identifier string, and the other session methods put it in their URLs
 * to upload inputs and regulator data, start and poll a run, and read results or the log. Each
 * public method rebuilds its URL from ICMEnvironment.Url. GET calls go through QueryApiGet or
 * QueryApiGetStatus, and calls with a JSON body go through QueryApiPost.
 */
using System.Text;
using System.Diagnostics;

using Newtonsoft.Json;

using FendaVia.ICM;
using FendaVia.ICM.Execution;
using FendaVia.ICM.Results;
using FendaVia.Em2s;

using System.Net;
using System.IO;

namespace FendaVia.Influx.ICM;

internal class ICMWebApi: IICMWebApi
{
	#region Fields
	/// <summary>
	/// Static, so every instance writes to one source.
	/// </summary>
	private static readonly TraceSource TraceSource = Consts.CreateTraceSource();
	#endregion

	#region Public methods

	public string PrepareSession(string runName, DateTime start, DateTime end, TimeSpan step, TimeSpan inputTimeStep)
	{
		string url = ICMEnvironment.Url;
		// TimeSpan values are interpolated with their default format, so a step of five minutes
		// appears in the path as 00:05:00.
		var request = $"{url}/api/Execution/Prepare/{runName}/{JsonHelper.ToJsonTime(start)}/{JsonHelper.ToJsonTime(end)}/{step}/{inputTimeStep}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		// The raw response body is returned unparsed as the session identifier.
		return QueryApiGet<string>(request);
	}

	public bool BuildInputs(string sessionIdentifier, ObjectSample[] inputs)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/Save/{sessionIdentifier}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		// Success requires the body to equal exactly "true"; "True" or a quoted "\"true\"" gives
		// false.
		return QueryApiPost<string>(request, inputs) == "true";
	}

	public bool BuildRTCInputs(string sessionIdentifier, RTCRegulator[] inputs)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/SaveRTC/{sessionIdentifier}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		return QueryApiPost<string>(request, inputs) == "true";
	}

	public ICMSimStatus ExecuteRun(string sessionIdentifier, RunParameters parameters, CancellationToken token)
	{
		// Stays notRunned and is returned without any polling when the service does not answer
		// "true" to the start request.
		var status = ICMSimStatus.notRunned;
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/Run/{sessionIdentifier}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		var isOk = QueryApiPost<string>(request, parameters) == "true";
		if (isOk)
		{
			status = ICMSimStatus.inProgress;
			var requestStatus= $"{url}/api/Execution/Status/{sessionIdentifier}";
			// Keeps polling until the service reports a status other than inProgress, which is the
			// only way the loop ends, even after cancellation.
			while (status == ICMSimStatus.inProgress)
			{
				if (token.IsCancellationRequested)
				{
					// While the token is set, a cancel request is sent before every status poll,
					// not just once.
					this.Cancel(sessionIdentifier);
				}
				TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(requestStatus));
				status = QueryApiGetStatus(requestStatus);
				
				// Waits half a second between polls, so a run lasting ten seconds costs about
				// twenty status requests.
				System.Threading.Thread.Sleep(500);
			}
		}
		TraceSource.TraceInformation(ICMResources.SimulationStatus.FormatInvariantCulture(status.ToString()));

		return status;
	}

	public ObjectResult[] ReadResult(string sessionIdentifier, ResultSelection selection)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/Results/{sessionIdentifier}";

		// The body is deserialized from JSON into the result array.
		return QueryApiPost<ObjectResult[]>(request, selection);
	}

	public string DeleteRun(string modelGroup, List<string> runNames)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/DeleteRun/{modelGroup}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		return QueryApiPost<string>(request, runNames);
	}

	public string CleanHistory(DateTime history)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/DeleteTemporyFiles/{JsonHelper.ToJsonTime(history)}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		// The same date is sent both in the path and, serialized, as the request body.
		return QueryApiPost<string>(request, history);
	}

	public byte[] GetRunDirectoryFile(string runName)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/Download/{runName}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		// Not the string case, so the JSON body is deserialized; Json.NET reads a byte[] from a
		// base64 JSON string.
		return QueryApiGet<byte[]>(request);
	}

	public string ReadLog(string sessionIdentifier)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/log/{sessionIdentifier}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		return QueryApiGet<string>(request);
	}

	public void Cancel(string sessionIdentifier)
	{
		string url = ICMEnvironment.Url;
		var request = $"{url}/api/Execution/Cancel/{sessionIdentifier}";

		TraceSource.TraceInformation(ICMResources.CallWebApi.FormatInvariantCulture(request));
		// The response body is read and discarded.
		_ = QueryApiGet<string>(request);
	}

	#endregion

	#region Internal methods

	/// <summary>
	/// Sends a GET and reads the whole response; an HTTP error status makes GetResponse throw a
	/// WebException, which is not caught here.
	/// </summary>
	private static TData QueryApiGet<TData>(string url) where TData: class
	{
        HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
        httpRequest.ContentType = "application/json; charset=utf-8";
        httpRequest.Method = "GET";

		using (WebResponse response = httpRequest.GetResponse())
		using (Stream stream = response.GetResponseStream())
		using (StreamReader reader = new(stream))
		{
			string result = reader.ReadToEnd();
			// Strings bypass JSON parsing, so a quoted JSON string would keep its quotes.
			if (typeof(TData) == typeof(string))
				return result as TData;
			return JsonConvert.DeserializeObject<TData>(result);
		}
	}

	private static ICMSimStatus QueryApiGetStatus(string url)
	{
		HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
		httpRequest.ContentType = "application/json; charset=utf-8";
		httpRequest.Method = "GET";

		using (WebResponse response = httpRequest.GetResponse())
		using (Stream stream = response.GetResponseStream())
		using (StreamReader reader = new(stream))
		{
			string result = reader.ReadToEnd();
			// Json.NET accepts either the enum member name or its numeric value here.
			return JsonConvert.DeserializeObject<ICMSimStatus>(result);
		}
	}

	/// <summary>
	/// Serializes parameter as the JSON body, then reads the reply the same way QueryApiGet does.
	/// </summary>
	private static TData QueryApiPost<TData>(string url, object parameter) where TData : class
	{
		HttpWebRequest httpRequest = (HttpWebRequest)WebRequest.Create(url);
		httpRequest.ContentType = "application/json; charset=utf-8";
		httpRequest.Method = "POST";

		// The request stream is closed before GetResponse, so the body is complete when the
		// request is sent.
		using (Stream requestStream = httpRequest.GetRequestStream())
		{
			// TypeNameHandling.All adds "$type" properties naming the .NET type of each object.
			JsonSerializerSettings settings = new()
			{
				TypeNameHandling = TypeNameHandling.All
			};
			string jsonString = JsonConvert.SerializeObject(parameter, Newtonsoft.Json.Formatting.None, settings);
			byte[] postBytes = Encoding.UTF8.GetBytes(jsonString);
			requestStream.Write(postBytes, 0, postBytes.Length);
		}

		using (WebResponse response = httpRequest.GetResponse())
		using (Stream stream = response.GetResponseStream())
		using (StreamReader reader = new(stream))
		{
			string result = reader.ReadToEnd();
			if (typeof(TData) == typeof(string))
				return result as TData;
			return JsonConvert.DeserializeObject<TData>(result);
		}
	}
	#endregion
}
