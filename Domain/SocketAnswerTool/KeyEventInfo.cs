namespace Headphone.Domain.SocketAnswerTool;

/// <summary>
/// 按键答题记录: one key press, tagged with the question id and type of the round open at the time.
/// </summary>
public class KeyEventInfo
{
    public ushort DeviceId { get; set; }
    public int Key { get; set; }
    public DateTime TriggerTime { get; set; }
    public ushort QId { get; set; }
    public string Type { get; set; } = string.Empty;
}
