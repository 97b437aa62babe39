namespace Headphone.Application.SocketAnswerTool;

/// <summary>
/// 音频资源: the source uri and its 16 kHz 16-bit mono PCM once loaded (see AudioMetaEx).
/// </summary>
public class AudioMeta
{
    public string uri { get; set; } = string.Empty;
    public byte[] data { get; set; } = [];
    public string? cache_file { get; set; }
    public bool load_completed { get; set; }
}
