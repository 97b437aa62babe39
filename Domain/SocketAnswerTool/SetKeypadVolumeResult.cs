namespace Headphone.Domain.SocketAnswerTool;

/// <summary>
/// The SDK's return code of SetKeypadVolume.
/// </summary>
public enum SetKeypadVolumeResult
{
    Success = 0,
}
