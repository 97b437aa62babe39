using System.ComponentModel.DataAnnotations;

namespace Headphone.Domain.SocketAnswerTool;

/// <summary>
/// 耳返设备, a row of the SQLite table Devices. The IP and firmware versions come from the connect
/// callback, so a status packet from a headset that never connected stores them empty.
/// </summary>
public class Device
{
    [Key]
    public int id { get; set; }
    public string device_id { get; set; } = string.Empty;
    public string? ip_address { get; set; }
    public bool connected { get; set; }
    public string? wifi_version { get; set; }
    public string? mcu_version { get; set; }
    public string? production_date { get; set; }
    public string? device_sn { get; set; }
    public int wifi_strength { get; set; }
    public int battery_level { get; set; }
    public int volume { get; set; }
    public int online_time { get; set; }
    public DateTime updated_at { get; set; }
}
