namespace SimOs.Core.WheelCheck;

/// <summary>Persists finished check records.</summary>
public interface IWheelCheckRecordWriter
{
    /// <summary>The folder records are written into.</summary>
    string Folder { get; }
    /// <summary>Writes <paramref name="record"/>, returning its path.</summary>
    Task<string> SaveAsync(WheelCheckRecord record, CancellationToken cancellationToken = default);
}
