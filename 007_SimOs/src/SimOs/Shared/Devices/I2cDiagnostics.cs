namespace SimOs.Shared.Devices;

/// <summary>Compact I2C health counters exposed by the device firmware.</summary>
public sealed record I2cDiagnostics
{
    public I2cDiagnostics(uint transactions, uint errors, uint recoveries, byte lastStatus)
    {
        Transactions = transactions;
        Errors = errors;
        Recoveries = recoveries;
        LastStatus = lastStatus;
    }

    /// <summary>Total I2C transactions attempted since the last recovery baseline.</summary>
    public uint Transactions { get; }

    /// <summary>Total transactions that reported an error.</summary>
    public uint Errors { get; }

    /// <summary>Completed bus recoveries.</summary>
    public uint Recoveries { get; }

    /// <summary>Most recent doctor-facing I2C status code.</summary>
    public byte LastStatus { get; }
}
