using System.Text.Json.Serialization;
using System.Text.Json;

namespace AiCode.Core;

public class LatestInfo
{
	/// <summary>
	/// Код версии: сервер отдаёт либо число (5), либо строку ("5") — для обратной совместимости с server.js, который иначе ломал десериализацию.
	/// </summary>
	[JsonPropertyName("code")]
	public JsonElement Code { get; set; }

	/// <summary>
	/// Parses either JSON form of the code; a non-numeric string, null or a missing property gives
	/// 0, so 0 means "unknown".
	/// </summary>
	public int CodeInt => Code.ValueKind switch
	{
		JsonValueKind.String => int.TryParse(Code.GetString(), out var n) ? n : 0,
		JsonValueKind.Number => Code.GetInt32(),
		_ => 0
	};

	[JsonPropertyName("version")]
	public string Version { get; set; } = "";

	[JsonPropertyName("url")]
	public string Url { get; set; } = "";
}
