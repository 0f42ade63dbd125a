using System.Text.Json;
using System.Text.Json.Serialization;

namespace SimOs.Core.WheelCheck;

/// <summary>
/// Saves each finished check as one indented JSON file in the user's wheel-check folder, named by
/// its start time and run id so records never overwrite each other.
/// </summary>
public sealed class WheelCheckRecordWriter : IWheelCheckRecordWriter
{
	private static readonly JsonSerializerOptions Options = new()
	{
		WriteIndented = true,
		PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
		Converters = { new JsonStringEnumConverter() },
	};

	public WheelCheckRecordWriter()
		: this(Path.Combine(UserDocuments.Folder, "IXTADOR simOS", "Wheel Checks"))
	{
	}

	internal WheelCheckRecordWriter(string folder) => Folder = folder;

	public string Folder { get; }

	public async Task<string> SaveAsync(WheelCheckRecord record, CancellationToken cancellationToken = default)
	{
		ArgumentNullException.ThrowIfNull(record);
		Directory.CreateDirectory(Folder);
		var path = Path.Combine(Folder, $"{record.StartedUtc.UtcDateTime:yyyyMMdd-HHmmss}-{record.RunId:N}.json");
		await using (var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
		{
			await JsonSerializer.SerializeAsync(stream, record, Options, cancellationToken).ConfigureAwait(false);
		}

		return path;
	}
}
