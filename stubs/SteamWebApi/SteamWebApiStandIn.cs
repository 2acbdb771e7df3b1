// Stand-in for the Steam Web API: answers POST /ISteamRemoteStorage/GetPublishedFileDetails/v1/ on 127.0.0.1 from the workshop items its caller gives it.
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Web;

namespace SteamWebApi;

public record WorkshopFile(string Id, string Title, string Description = "", string PreviewUrl = "");

public class SteamWebApiStandIn : IDisposable
{
	public const string DetailsPath = "/ISteamRemoteStorage/GetPublishedFileDetails/v1/";

	readonly HttpListener _listener = new();
	readonly Dictionary<string, WorkshopFile> _files;

	public SteamWebApiStandIn(IEnumerable<WorkshopFile> files)
	{
		_files = files.ToDictionary(x => x.Id);

		var freePort = new TcpListener(IPAddress.Loopback, 0);
		freePort.Start();
		Address = $"http://127.0.0.1:{((IPEndPoint)freePort.LocalEndpoint).Port}/";
		freePort.Stop();

		_listener.Prefixes.Add(Address);
		_listener.Start();
		_ = Task.Run(Serve);
	}

	public string Address { get; }

	async Task Serve()
	{
		while (_listener.IsListening)
		{
			HttpListenerContext context;
			try
			{
				context = await _listener.GetContextAsync();
			}
			catch (Exception) when (!_listener.IsListening)
			{
				return;
			}

			using var response = context.Response;
			if (context.Request.HttpMethod != "POST" || context.Request.Url?.AbsolutePath != DetailsPath)
			{
				response.StatusCode = 404;
				continue;
			}

			using var body = new StreamReader(context.Request.InputStream);
			var details = Answer(HttpUtility.ParseQueryString(await body.ReadToEndAsync()));
			if (details is null)
			{
				response.StatusCode = 400;
				continue;
			}

			response.ContentType = "application/json";
			await JsonSerializer.SerializeAsync(response.OutputStream, new { response = new { publishedfiledetails = details } });
		}
	}

	/// <summary>
	/// The details in request order, or null for a form whose itemcount is missing, zero or not the number of ids sent.
	/// </summary>
	List<Dictionary<string, object>>? Answer(System.Collections.Specialized.NameValueCollection form)
	{
		int idCount = form.AllKeys.Count(x => x?.StartsWith("publishedfileids[") == true);
		if (!int.TryParse(form["itemcount"], out int itemCount) || itemCount == 0 || itemCount != idCount)
			return null;

		var details = new List<Dictionary<string, object>>();
		for (int i = 0; i < itemCount; i++)
		{
			string? id = form[$"publishedfileids[{i}]"];
			if (id is null)
				return null;

			// A known id gets only result, publishedfileid, title, description and preview_url
			// here, while Steam's own reply for a found file also carries fields such as creator,
			// file_size and time_updated.
			details.Add(_files.TryGetValue(id, out var file)
				? new() { ["result"] = 1, ["publishedfileid"] = id, ["title"] = file.Title, ["description"] = file.Description, ["preview_url"] = file.PreviewUrl }
				: new() { ["result"] = 9, ["publishedfileid"] = id });
		}
		return details;
	}

	public void Dispose()
	{
		_listener.Close();
	}
}
