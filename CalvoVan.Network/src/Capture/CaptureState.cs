namespace CalvoVan.Network.Capture;

/// <summary>Where a <see cref="CaptureSession"/> stands.</summary>
public enum CaptureState
{
    /// <summary>The file is open; no packet is taken yet.</summary>
    Starting,

    /// <summary>Packets are written as they arrive.</summary>
    Recording,

    /// <summary>Stopped by command, duration or size; ready to finalize.</summary>
    Completed,

    /// <summary>The feed failed; the file is closed as it stands.</summary>
    Failed,
}
