/*
 * Models the JSON shape of the Steam Web API's published-file details reply, which
 * UpdateLocalCache reads and then caches as a list sorted by title; property names match the JSON
 * keys exactly.
 */
using System.Text.Json.Serialization;

namespace Arma3MacWorkshopManager;

internal class FileDetailsResponse
{
	public ResponseContainer response { get; set; } = new();
}

internal class ResponseContainer
{
	public List<PublishedFileDetails> publishedfiledetails { get; set; } = new();
}

internal class PublishedFileDetails
{
	public ulong result { get; set; }
	public string publishedfileid { get; set; } = string.Empty;
	public string preview_url { get; set; } = string.Empty;
	public string title { get; set; } = string.Empty;
	public string description { get; set; } = string.Empty;
}
