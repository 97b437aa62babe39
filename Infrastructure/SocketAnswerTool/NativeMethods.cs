/*
 * Binds the native headset library. Its control calls open sockets, send PCM and start or stop
 * recording and quiz rounds. Its Set calls hand the library managed callbacks for connects, key
 * presses, audio, status, battery and log lines. Device-list calls take an id array, its count and
 * a selected flag; the tests show the flag choosing between the listed ids and every headset
 * except them.
 */
using System.Runtime.InteropServices;

namespace Headphone.Infrastructure.SocketAnswerTool;

// 耳返 SDK 回调函数
public delegate void OnKeypadConnectCallBack2(uint ip, ushort ushDeviceId, bool bConnect, IntPtr strWifiVersion, IntPtr strMcuVersion);
/// <summary>
/// In the tests a press becomes a KeyEventInfo whose Key is (int)enKeyValue and whose QId is the
/// question number of the round open at the time.
/// </summary>
public delegate void OnKeyEventCallBack(ushort ushDeviceId, EnumKeyValue enKeyValue, ushort ushKeyNum, ushort ushEchoNum);
public delegate void OnKeypadAIRequestCallBack(ushort ushDeviceID);
public delegate void OnKeypadAudioEventCallBack(ushort ushDeviceID, IntPtr pAudioBuffer, int nSize, bool bInterrupt, ushort ushQueNo, byte cEndFlag, ushort ushValue);
public delegate void OnRealTimeKeypadAudioEventCallBack(ushort ushDeviceID, uint nSamplingRate, ushort nSamplingDigit, ushort nChannelNum, IntPtr pAudioBuffer, int nLen, ushort ushQueNo);
public delegate void OnKeypadAudioStartCallBack(ushort ushDeviceID, uint nSamplingRate, ushort nSamplingDigit, ushort nChannelNum, ushort ushQueNo);
public delegate void OnKeypadAudioContentCallBack(ushort ushDeviceID, IntPtr pAudioBuffer, int nLen);
public delegate void OnKeypadAudioEndCallBack(ushort ushDeviceID, byte cEndFlag, ushort ushValue);
public delegate void OnKeypadUdpAudioEventCallBack(ushort ushDeviceID, IntPtr pAudioBuffer, int nLen);
public delegate void OnEndOfSendAudioEventCallBack();
public delegate void OnKeypadMicrophoneRequestCallBack(ushort ushDeviceID);
/// <summary>
/// After unDate the four values fill a Device in order: 60, 90, 5, 120 give wifi_strength 60,
/// battery_level 90, volume 5 and online_time 120. device_sn is the unDate digits followed by the
/// id.
/// </summary>
public delegate void OnKeypadInfoEventCallBack(ushort ushDeviceId, uint unDate, ushort ushWiff, ushort ushBattery, ushort ushVolume, ushort ushOnlineTime);
public delegate void OnKeypadLowBatteryEventCallBack(ushort ushDeviceId, ushort ushBattery);
public delegate void OnLogEventCallBack(IntPtr pLog);

/// <summary>
/// P/Invoke declarations of the headset SDK (SocketAnswerTool.dll on Windows, libSocketAnswerTool.so
/// elsewhere). A C# bool crosses as the native 4-byte BOOL; each call returns 0 on success.
/// </summary>
internal static class NativeMethods
{
    /// <summary>
    /// The tests' StandIn imports this same library name, so its calls and these reach one loaded
    /// library and share its callbacks.
    /// </summary>
    const string Dll = "SocketAnswerTool";

    [DllImport(Dll)] public static extern int CreateAnswerToolObj();
    [DllImport(Dll)] public static extern int DestroyAnswerToolObj();
    [DllImport(Dll)] public static extern int HaveUsbHost();
    [DllImport(Dll)] public static extern int SetHostType(bool bHost);
    [DllImport(Dll)] public static extern int StartSession();
    [DllImport(Dll)] public static extern int InitSocket(uint nHostIP, ushort tUDPPort, ushort tBroadcastPort);
    [DllImport(Dll)] public static extern int CloseSocket();
    [DllImport(Dll)] public static extern int SetEndAudioDelayLoop(int nLoop);

    [DllImport(Dll)] public static extern int GetKeypadInfo(ushort ushDeviceId);
    /// <summary>
    /// Takes the id as uint, unlike the ushort lists elsewhere; a service call with "7" logs id=7.
    /// </summary>
    [DllImport(Dll)] public static extern int SetKeypadVolume(uint ushDeviceId, int nValue);
    /// <summary>
    /// In the tests, an id list equal to every connected headset goes out as [0] with selected
    /// true, and a request for most headsets goes out as the list of the others with selected
    /// false.
    /// </summary>
    [DllImport(Dll)] public static extern int SendPcmDataToDevice(byte[] pcmData, int nLen, ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice, bool bAIResponse);
    [DllImport(Dll)] public static extern int StopPcmDataToDevice(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice, bool bAIResponse);
    [DllImport(Dll)] public static extern int StartRecording(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice, ushort ushQueNo);
    [DllImport(Dll)] public static extern int StopRecording(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice);
    [DllImport(Dll)] public static extern int StartAudioContent(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice);
    [DllImport(Dll)] public static extern int SendPcmData(byte[] pcmData, int nLen);
    [DllImport(Dll)] public static extern int StopAudioContent(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice);
    /// <summary>
    /// ushQueNo is the question id that presses during the round are filed under, which
    /// GetKeyEventInfoByQId later looks up.
    /// </summary>
    [DllImport(Dll)] public static extern int StartChoice(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice, ushort ushQueNo);
    [DllImport(Dll)] public static extern int StopChoice(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice);
    [DllImport(Dll)] public static extern int StartTrueOrFalse(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice, ushort ushQueNo);
    [DllImport(Dll)] public static extern int StopTrueOrFalse(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice);

    /// <summary>
    /// The native side holds only a function pointer, so every delegate passed to these Set calls
    /// must stay referenced from managed code while the library may call it, or the garbage
    /// collector can free it.
    /// </summary>
    [DllImport(Dll)] public static extern void SetKeypadConnectCallBack2(OnKeypadConnectCallBack2 callBack);
    [DllImport(Dll)] public static extern void SetKeyEventCallBack(OnKeyEventCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadAIRequesCallBack(OnKeypadAIRequestCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadAudioEventCallBack(OnKeypadAudioEventCallBack callBack);
    [DllImport(Dll)] public static extern void SetRealTimeKeypadAudioEventCallBack(OnRealTimeKeypadAudioEventCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadAudioStartEventCallBack(OnKeypadAudioStartCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadAudioContentEventCallBack(OnKeypadAudioContentCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadAudioEndEventCallBack(OnKeypadAudioEndCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadUdpAudioEventCallBack(OnKeypadUdpAudioEventCallBack callBack);
    /// <summary>
    /// Signals that a PCM send has finished; in the tests each finished send raises
    /// OnEndOfSendAudioEvent once and clears the busy state.
    /// </summary>
    [DllImport(Dll)] public static extern void SetEndOfSendAudioEventCallBack(OnEndOfSendAudioEventCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadMicrophoneRequestCallBack(OnKeypadMicrophoneRequestCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadInfoEventCallBack(OnKeypadInfoEventCallBack callBack);
    [DllImport(Dll)] public static extern void SetKeypadLowBatteryEventCallBack(OnKeypadLowBatteryEventCallBack callBack);
    /// <summary>
    /// In the tests, lines such as GetKeypadInfo(id=111) reach the service's OnLogEvent
    /// subscribers, one line per call.
    /// </summary>
    [DllImport(Dll)] public static extern void SetLogEventCallBack(OnLogEventCallBack callBack);
}
