/*
 * Declares the headset API an application uses. It covers the service lifecycle and the connected
 * headsets with their status events. It also covers PCM playback to headsets, host sound
 * endpoints, choice and true-or-false rounds with their key presses, and per-business recordings.
 */
namespace Headphone.Domain.SocketAnswerTool.Abstract;

/// <summary>
/// 耳返领域服务: the headsets, quiz rounds, host sound and recordings behind the SDK.
/// </summary>
public interface IHeadphoneDomainService
{
    void Start();
    void Stop();
    bool IsRunning { get; }
    /// <summary>
    /// True while a PCM send awaits its end, a quiz round is open or a recording runs, as the tests
    /// check each case.
    /// </summary>
    bool IsWorking();
    IEnumerable<Device> ConnectedDevices { get; }

    event EventHandler<string> OnLogEvent;
    event EventHandler<Device> OnKeypadConnectEvent;
    event EventHandler<Device> OnKeypadInfoEvent;
    event EventHandler OnEndOfSendAudioEvent;

    bool GetKeypadInfo(int deviceId);
    SetKeypadVolumeResult SetKeypadVolume(string deviceId, int value);
    /// <summary>
    /// A call made while an earlier send has not ended is ignored until StopPcmDataToDevices is
    /// called.
    /// </summary>
    void SendPcmDataToDevices(byte[] pcmData, int len, int[] deviceIds, bool selected = true, bool aiResponse = false);
    void StopPcmDataToDevices(int[] deviceIds, bool selected = true, bool aiResponse = false);

    string[] GetAudioEndPoints();
    string GetDefaultAudioEndPoint();
    bool IsStreamAudio { get; }
    Task<bool> OpenHostAudio();
    Task<bool> CloseHostAudio();

    Task<IEnumerable<KeyEventInfo>> GetKeyEventInfoByQId(ushort qid);
    bool StartChoice(ushort[] lsDeviceId, ushort ushQueNo);
    bool StopChoice(ushort[] lsDeviceId);
    bool StartTrueOrFalse(ushort[] lsDeviceId, ushort ushQueNo);
    bool StopTrueOrFalse(ushort[] lsDeviceId);

    bool IsRecording { get; }
    void StartAllDevicesRecording(string businessId, string[] devices);
    void StopAllDevicesRecording(string[] devices);
    IEnumerable<SaveRecordDataJob> GetRecordJobs(string businessId);
}
