using System.ComponentModel.DataAnnotations;

namespace Headphone.Domain.SocketAnswerTool;

/// <summary>
/// 音频缓存记录, stored through AudioCacheRepository.
/// </summary>
public class AudioCache
{
    [Key]
    public int id { get; set; }
}
