namespace Headphone.Application.SocketAnswerTool;

/// <summary>
/// The recording jobs kept in the memory cache under "audio_recording_job".
/// </summary>
public class AudioRecordingJobMeta<T>
{
    public List<T> jobs { get; set; } = [];
}
