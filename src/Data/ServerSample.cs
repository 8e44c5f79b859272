namespace Marquee.Server.Data;

/// <summary>One <c>ServerSample</c> table row.</summary>
public sealed class ServerSample
{
    /// <summary>Epoch seconds / 60 — one row per minute.</summary>
    public int Bucket { get; set; }
    public DateTime AtUtc { get; set; }

    public double CpuPercent { get; set; }

    /// <summary>Used / total, 0–100.</summary>
    public double RamPercent { get; set; }
    public double ProcessRamMb { get; set; }

    /// <summary>Null when the GPU can't be read — the UI shows "—", not 0.</summary>
    public double? GpuPercent { get; set; }

    /// <summary>Hardware video encoder busy, 0–100, or null when it can't be read. Kept separate from
    /// <see cref="GpuPercent"/>, since the encoder can be busy while the 3D/compute engine is idle.</summary>
    public double? EncoderPercent { get; set; }
    public double NetOutMbps { get; set; }
    public double NetInMbps { get; set; }

    /// <summary>Portion of <see cref="NetOutMbps"/> that goes to actual viewers.</summary>
    public double StreamMbps { get; set; }

    /// <summary>Distinct active viewers.</summary>
    public double Viewers { get; set; }

    /// <summary>
    /// Stored as a double like Viewers, so it can hold a fractional value.
    /// </summary>
    public double Transcodes { get; set; }
}
