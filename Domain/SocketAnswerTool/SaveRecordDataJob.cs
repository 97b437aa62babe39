using System.Collections.Concurrent;

namespace Headphone.Domain.SocketAnswerTool;

/// <summary>
/// 录音写入任务: the chunks of one headset's take, written by the recorder thread to
/// Recordings/&lt;BusinessId&gt;/&lt;DeviceId&gt;.wav.
/// </summary>
public class SaveRecordDataJob
{
    public string BusinessId { get; set; } = string.Empty;
    public string DeviceId { get; set; } = string.Empty;
    public uint SamplingRate { get; set; }
    public ushort SamplingDigit { get; set; }
    public ushort ChannelNum { get; set; }
    public ConcurrentQueue<RecordDataChunk> Queue { get; } = new ConcurrentQueue<RecordDataChunk>();
    /// <summary>
    /// Bytes of audio received so far.
    /// </summary>
    public int Length { get; set; }
    public bool IsDone { get; set; }
}

/// <summary>
/// A start marker, an end marker, or Length bytes of audio in Data, an array rented from the shared
/// pool.
/// </summary>
public class RecordDataChunk
{
    public bool IsStart { get; set; }
    public bool IsEnd { get; set; }
    public byte[] Data { get; set; } = [];
    public int Length { get; set; }
}
