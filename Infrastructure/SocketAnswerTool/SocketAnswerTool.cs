/*
 * Wraps a native answer-tool library as a static facade for keypad devices. Create builds the
 * native object, registers one private handler per native callback, starts a session and opens the
 * UDP and broadcast socket, and Destroy closes the socket and destroys the object. Native
 * callbacks land in the private handlers, which forward their arguments unchanged to the matching
 * public static events, so subscribers receive raw ids and pointers. The command wrappers pass
 * device-id arrays to the native side and mostly turn its int status into a bool, with 0 meaning
 * success. The enums and struct after the class describe key, colour, test and network-card
 * values.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;

namespace Headphone.Infrastructure.SocketAnswerTool;

public static class SocketAnswerTool
{

    /// <summary>
    /// These events are raised only by the private handlers in the region below, one event per
    /// native callback; a callback with no subscriber is dropped.
    /// </summary>
    public static event OnKeypadConnectCallBack2? OnKeypadConnectEvent;
    public static event OnKeyEventCallBack? OnKeyEvent;
    public static event OnKeypadAIRequestCallBack? OnKeypadAIRequestEvent;
    public static event OnKeypadAudioEventCallBack? OnKeypadAudioEvent;
    public static event OnRealTimeKeypadAudioEventCallBack? OnRealTimeKeypadAudioEvent;
    public static event OnKeypadAudioStartCallBack? OnKeypadAudioStartEvent;
    public static event OnKeypadAudioContentCallBack? OnKeypadAudioContentEvent;
    public static event OnKeypadAudioEndCallBack? OnKeypadAudioEndEvent;
    public static event OnKeypadUdpAudioEventCallBack? OnKeypadUdpAudioEvent;
    public static event OnEndOfSendAudioEventCallBack? OnEndOfSendAudioEvent;
    public static event OnKeypadMicrophoneRequestCallBack? OnKeypadMicrophoneRequestEvent;
    public static event OnKeypadInfoEventCallBack? OnKeypadInfoEvent;
    public static event OnKeypadLowBatteryEventCallBack? OnKeypadLowBatteryEvent;
    public static event OnLogEventCallBack? OnLogEvent;

    /// <summary>
    /// Registers the code pages beyond the few built into .NET, so Encoding.GetEncoding("GBK") in
    /// GBKMemoryStringToDefaultString resolves; that helper depends on this class having been
    /// initialised first.
    /// </summary>
    static SocketAnswerTool()
    {
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
    }

    /// <summary>
    /// Each handler is kept in a static readonly delegate, so the instance handed to native code
    /// stays referenced for the life of the process; passing a method group directly would create a
    /// temporary delegate that the garbage collector could reclaim while native code still calls
    /// it.
    /// </summary>
    private static readonly OnKeypadConnectCallBack2 r_keypadConnectEventHandler = OnKeypadConnectEventHandler;
    private static readonly OnKeyEventCallBack r_keyEventHandler = OnKeyEventHandler;
    private static readonly OnKeypadAIRequestCallBack r_keypadAIRequestEventHandler = OnKeypadAIRequestEventHandler;
    private static readonly OnKeypadAudioEventCallBack r_keypadAudioEventHandler = OnKeypadAudioEventHandler;
    private static readonly OnRealTimeKeypadAudioEventCallBack r_realTimeKeypadAudioEventHandler = OnRealTimeKeypadAudioEventHandler;
    private static readonly OnKeypadAudioStartCallBack r_keypadAudioStartEventHandler = OnKeypadAudioStartEventHandler;
    private static readonly OnKeypadAudioContentCallBack r_keypadAudioContentEventHandler = OnKeypadAudioContentEventHandler;
    private static readonly OnKeypadAudioEndCallBack r_keypadAudioEndEventHandler = OnKeypadAudioEndEventHandler;
    private static readonly OnKeypadUdpAudioEventCallBack r_keypadUdpAudioEventHandler = OnKeypadUdpAudioEventHandler;
    private static readonly OnEndOfSendAudioEventCallBack r_endOfSendAudioEventHandler = OnEndOfSendAudioEventHandler;
    private static readonly OnKeypadMicrophoneRequestCallBack r_keypadMicrophoneRequestEventHandler = OnKeypadMicrophoneRequestEventHandler;
    private static readonly OnKeypadInfoEventCallBack r_keypadInfoEventHandler = OnKeypadInfoEventHandler;
    private static readonly OnKeypadLowBatteryEventCallBack r_keypadLowBatteryEventHandler = OnKeypadLowBatteryEventHandler;
    private static readonly OnLogEventCallBack r_logEventHandler = OnLogEventHandler;

    /// <summary>
    /// Collects the IPv4 unicast addresses of every interface except loopback, whatever its
    /// operational status, and packs each one big-endian into a uint.
    /// </summary>
    private static uint[] GetHostIpv4Addresses()
    {
        var ipAddresses = new List<uint>();

        // 使用 .NET 的标准方法
        foreach (NetworkInterface n in NetworkInterface.GetAllNetworkInterfaces())
        {
            if (n.NetworkInterfaceType == NetworkInterfaceType.Loopback)
                continue;

            foreach (UnicastIPAddressInformation addr in n.GetIPProperties().UnicastAddresses)
            {
                if (addr.Address.AddressFamily != AddressFamily.InterNetwork)
                    continue;

                // 将4字节地址转换为uint
                byte[] addressBytes = addr.Address.GetAddressBytes();
                uint ipUInt = ((uint)addressBytes[0] << 24) |
                             ((uint)addressBytes[1] << 16) |
                             ((uint)addressBytes[2] << 8) |
                             addressBytes[3];

                ipAddresses.Add(ipUInt);
            }
        }

        return ipAddresses.ToArray();
    }

    /// <summary>
    /// Sets up the native side in a fixed order: object creation, host settings, callback
    /// registration, session start, socket init, then the end-audio delay. Callbacks are registered
    /// before StartSession, so the handlers are in place once the session runs.
    /// </summary>
    public static void Create()
    {
        // Packed big-endian IPv4 value, the same form that GetHostIpv4Addresses produces. The
        // environment variable HEADPHONE_HOST_IP (dotted) overrides the fixed address; unset, the
        // fixed address is taken only where it is this machine's, else its first IPv4 address.
        var hostIp = Environment.GetEnvironmentVariable("HEADPHONE_HOST_IP");
        var hostIps = GetHostIpv4Addresses();
        // A malformed HEADPHONE_HOST_IP throws from ParseIpUnsignedInt here, before any native
        // object exists, so nothing needs tearing down; when no IPv4 address is found at all, the
        // fixed value is used.
        uint nHostIP = !string.IsNullOrEmpty(hostIp) ? ParseIpUnsignedInt(hostIp)
            : hostIps.Length == 0 || hostIps.Contains(3232295434u) ? 3232295434 : hostIps[0];
        // Both ports are fixed and, unlike the host address, have no environment override.
        ushort tUDPPort = 4567;
        ushort tBroadcastPort = 10000;
        NativeMethods.CreateAnswerToolObj();
        // The result of HaveUsbHost is discarded, so it has no effect on whether Create succeeds.
        NativeMethods.HaveUsbHost();
        NativeMethods.SetHostType(true);
        RegisterNativeEvents();
        // Any non-zero return is a failure and throws, after the object created above is destroyed.
        int nReturn = NativeMethods.StartSession();
        if (nReturn != 0)
        {
            // Only the object is destroyed here, since InitSocket has not yet run to open a
            // socket.
            NativeMethods.DestroyAnswerToolObj();
            throw new Exception($"Failed to start session. Error code: {nReturn}");
        }
        nReturn = NativeMethods.InitSocket(nHostIP, tUDPPort, tBroadcastPort);
        if (nReturn != 0)
        {
            // Here the full Destroy runs, closing the socket and destroying the object, before the
            // error code is thrown.
            Destroy();
            throw new Exception($"Failed to initialize socket. Error code: {nReturn}");
        }
        // 设置结束音频延迟循环
        NativeMethods.SetEndAudioDelayLoop(25);
    }

    /// <summary>
    /// Tears down in the reverse of Create's order: socket first, then the native object. Static
    /// event subscriptions are not cleared, so a later Create keeps delivering to the same
    /// subscribers.
    /// </summary>
    public static void Destroy()
    {
        NativeMethods.CloseSocket(); // 关闭socket
        // 销毁对象
        NativeMethods.DestroyAnswerToolObj();
    }

    private static uint ParseIpUnsignedInt(string ip)
    {
        var parts = ip.Split('.');
        if (parts.Length != 4)
        {
            throw new ArgumentException("Invalid IP address format.");
        }
        return (uint)(
            (int.Parse(parts[0]) << 24) |
            (int.Parse(parts[1]) << 16) |
            (int.Parse(parts[2]) << 8) |
            int.Parse(parts[3])
        );
    }

    /// <summary>
    /// Yields only whether the native call returned 0; no keypad data comes back from this call.
    /// </summary>
    public static bool GetKeypadInfo(ushort deviceId)
    {
        return NativeMethods.GetKeypadInfo(deviceId) == 0;
    }

    /// <summary>
    /// Unlike the other wrappers, this returns the native status code unchanged rather than a bool,
    /// and it takes the device id as uint.
    /// </summary>
    public static int SetKeypadVolume(uint ushDeviceId, int nValue)
    {
        return NativeMethods.SetKeypadVolume(ushDeviceId, nValue);
    }

    /// <summary>
    /// Sends len bytes of PCM to the listed devices, passing len as given without checking it
    /// against pcmData.Length. Every exception is caught and reported as false, while the other
    /// wrappers let exceptions reach the caller.
    /// </summary>
    public static bool SendPcmDataToDevice(byte[] pcmData, int len, ushort[] lsDeviceId, bool bSelectedDevice = true, bool bAIResponse = false)
    {
        try
        {
            // 关键：将变量声明为显式的 int/ushort 类型，再传参
            // A null array throws here before the null check below, and that exception is caught
            // and turned into false.
            ushort ushCount = (ushort)lsDeviceId.Length;

            // The length comparison refuses arrays longer than 65535: 70000 ids cast to a ushort
            // count of 4464, which differs from the length, so false is returned.
            if (lsDeviceId == null || ushCount != lsDeviceId.Length)
            {
                return false;
            }
            // 参数校验：确保设备数量与数组长度匹配

            int result = NativeMethods.SendPcmDataToDevice(
                pcmData,    // 第 1 个参数：PCM 数据
                len,    // 第 2 个参数：数据长度
                lsDeviceId, // 第 3 个参数：设备 ID 数组
                ushCount,   // 第 4 个参数：设备数量
                bSelectedDevice, // 第 5 个参数：选中状态
                bAIResponse      // 第 6 个参数：AI 回应
            );

            return result == 0;
        }
        catch (IOException)
        {
            // 处理 IO 相关异常
            return false;
        }
        catch (Exception)
        {
            // 处理发送音频数据到设备过程中出现的异常
            return false;
        }
    }

    /// <summary>
    /// The count is the array length cast to ushort; a null array throws NullReferenceException to
    /// the caller.
    /// </summary>
    public static bool StopPcmDataToDevices(ushort[] lsDeviceId, bool bSelectedDevice = true, bool bAIResponse = false)
    {
        return NativeMethods.StopPcmDataToDevice(lsDeviceId, (ushort)lsDeviceId.Length, bSelectedDevice, bAIResponse) == 0;
    }

    /// <summary>
    /// Here the caller supplies the device count separately, and it is passed through without being
    /// compared with the array length.
    /// </summary>
    public static bool StartRecoding(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice, ushort ushQueNo)
    {
        return NativeMethods.StartRecording(lsDeviceId, ushDeviceCount, bSelectedDevice, ushQueNo) == 0;
    }

    public static bool StopRecording(ushort[] lsDeviceId, ushort ushDeviceCount, bool bSelectedDevice)
    {
        return NativeMethods.StopRecording(lsDeviceId, ushDeviceCount, bSelectedDevice) == 0;
    }

    /// <summary>
    /// Passes a one-element array holding id 0, a count of 1 and the selected flag true; the method
    /// takes no device list of its own.
    /// </summary>
    public static bool StartAllDevicesAudioContent()
    {
        return NativeMethods.StartAudioContent(new ushort[1], 1, true) == 0;
    }

    /// <summary>
    /// Sends raw PCM with no device list; nLen is passed as given and not checked against
    /// pcmData.Length.
    /// </summary>
    public static bool SendPcmData(byte[] pcmData, int nLen)
    {
        return NativeMethods.SendPcmData(pcmData, nLen) == 0;
    }

    /// <summary>
    /// Uses the same fixed arguments as StartAllDevicesAudioContent: one id of 0, a count of 1 and
    /// the selected flag true.
    /// </summary>
    public static bool StopAllDevicesAudioContent()
    {
        return NativeMethods.StopAudioContent(new ushort[1], 1, true) == 0;
    }

    /// <summary>
    /// Derives the count from the array length, as StopPcmDataToDevices does, and also passes the
    /// question number.
    /// </summary>
    public static bool StartChoice(ushort[] lsDeviceId, bool bSelectedDevice, ushort ushQueNo)
    {
        return NativeMethods.StartChoice(lsDeviceId, (ushort)lsDeviceId.Length, bSelectedDevice, ushQueNo) == 0;
    }

    public static bool StopChoice(ushort[] lsDeviceId, bool bSelectedDevice)
    {
        return NativeMethods.StopChoice(lsDeviceId, (ushort)lsDeviceId.Length, bSelectedDevice) == 0;
    }

    /// <summary>
    /// Follows the same pattern as StartChoice: the count comes from the array length and the
    /// question number is passed through.
    /// </summary>
    public static bool StartTrueOrFalse(ushort[] lsDeviceId, bool bSelectedDevice, ushort ushQueNo)
    {
        return NativeMethods.StartTrueOrFalse(lsDeviceId, (ushort)lsDeviceId.Length, bSelectedDevice, ushQueNo) == 0;
    }

    public static bool StopTrueOrFalse(ushort[] lsDeviceId, bool bSelectedDevice)
    {
        return NativeMethods.StopTrueOrFalse(lsDeviceId, (ushort)lsDeviceId.Length, bSelectedDevice) == 0;
    }

    #region 事件处理函数

    /// <summary>
    /// Hands each cached delegate to the native library; every call to Create runs this again and
    /// re-registers the same delegate instances.
    /// </summary>
    private static void RegisterNativeEvents()
    {
        NativeMethods.SetKeypadConnectCallBack2(r_keypadConnectEventHandler);
        NativeMethods.SetKeyEventCallBack(r_keyEventHandler);
        NativeMethods.SetKeypadAIRequesCallBack(r_keypadAIRequestEventHandler);
        NativeMethods.SetKeypadAudioEventCallBack(r_keypadAudioEventHandler);
        NativeMethods.SetRealTimeKeypadAudioEventCallBack(r_realTimeKeypadAudioEventHandler);
        NativeMethods.SetKeypadAudioStartEventCallBack(r_keypadAudioStartEventHandler);
        NativeMethods.SetKeypadAudioContentEventCallBack(r_keypadAudioContentEventHandler);
        NativeMethods.SetKeypadAudioEndEventCallBack(r_keypadAudioEndEventHandler);
        NativeMethods.SetKeypadUdpAudioEventCallBack(r_keypadUdpAudioEventHandler);
        NativeMethods.SetEndOfSendAudioEventCallBack(r_endOfSendAudioEventHandler);
        NativeMethods.SetKeypadMicrophoneRequestCallBack(r_keypadMicrophoneRequestEventHandler);
        NativeMethods.SetKeypadInfoEventCallBack(r_keypadInfoEventHandler);
        NativeMethods.SetKeypadLowBatteryEventCallBack(r_keypadLowBatteryEventHandler);
        NativeMethods.SetLogEventCallBack(r_logEventHandler);
    }

    /// <summary>
    /// Forwards every argument unchanged, including the two version-string pointers, which are not
    /// decoded here.
    /// </summary>
    private static void OnKeypadConnectEventHandler(uint ip, ushort ushDeviceId, bool bConnect, IntPtr strWifiVersion, IntPtr strMcuVersion)
    {
        OnKeypadConnectEvent?.Invoke(ip, ushDeviceId, bConnect, strWifiVersion, strMcuVersion);
    }

    private static void OnKeyEventHandler(ushort ushDeviceId, EnumKeyValue enKeyValue, ushort ushKeyNum, ushort ushEchoNum)
    {
        OnKeyEvent?.Invoke(ushDeviceId, enKeyValue, ushKeyNum, ushEchoNum);
    }

    private static void OnKeypadAIRequestEventHandler(ushort ushDeviceID)
    {
        OnKeypadAIRequestEvent?.Invoke(ushDeviceID);
    }

    /// <summary>
    /// The audio buffer is forwarded as a pointer plus a size, and no copy is made here, so
    /// subscribers receive the native pointer itself.
    /// </summary>
    private static void OnKeypadAudioEventHandler(ushort ushDeviceID, IntPtr pAudioBuffer, int nSize, bool bInterrupt, ushort ushQueNo, byte cEndFlag, ushort ushValue)
    {
        OnKeypadAudioEvent?.Invoke(ushDeviceID, pAudioBuffer, nSize, bInterrupt, ushQueNo, cEndFlag, ushValue);
    }

    private static void OnRealTimeKeypadAudioEventHandler(ushort ushDeviceID, uint nSamplingRate, ushort nSamplingDigit, ushort nChannelNum, IntPtr pAudioBuffer, int nLen, ushort ushQueNo)
    {
        OnRealTimeKeypadAudioEvent?.Invoke(ushDeviceID, nSamplingRate, nSamplingDigit, nChannelNum, pAudioBuffer, nLen, ushQueNo);
    }

    private static void OnKeypadAudioStartEventHandler(ushort ushDeviceID, uint nSamplingRate, ushort nSamplingDigit, ushort nChannelNum, ushort ushQueNo)
    {
        OnKeypadAudioStartEvent?.Invoke(ushDeviceID, nSamplingRate, nSamplingDigit, nChannelNum, ushQueNo);
    }

    private static void OnKeypadAudioContentEventHandler(ushort ushDeviceID, IntPtr pAudioBuffer, int nLen)
    {
        OnKeypadAudioContentEvent?.Invoke(ushDeviceID, pAudioBuffer, nLen);
    }

    private static void OnKeypadAudioEndEventHandler(ushort ushDeviceID, byte cEndFlag, ushort ushValue)
    {
        OnKeypadAudioEndEvent?.Invoke(ushDeviceID, cEndFlag, ushValue);
    }

    private static void OnKeypadUdpAudioEventHandler(ushort ushDeviceID, IntPtr pAudioBuffer, int nLen)
    {
        OnKeypadUdpAudioEvent?.Invoke(ushDeviceID, pAudioBuffer, nLen);
    }

    private static void OnEndOfSendAudioEventHandler()
    {
        OnEndOfSendAudioEvent?.Invoke();
    }

    private static void OnKeypadMicrophoneRequestEventHandler(ushort ushDeviceID)
    {
        OnKeypadMicrophoneRequestEvent?.Invoke(ushDeviceID);
    }

    private static void OnKeypadInfoEventHandler(ushort ushDeviceId, uint unDate, ushort ushWiff, ushort ushBattery, ushort ushVolume, ushort ushOnlineTime)
    {
        OnKeypadInfoEvent?.Invoke(ushDeviceId, unDate, ushWiff, ushBattery, ushVolume, ushOnlineTime);
    }

    private static void OnKeypadLowBatteryEventHandler(ushort ushDeviceId, ushort ushBattery)
    {
        OnKeypadLowBatteryEvent?.Invoke(ushDeviceId, ushBattery);
    }

    /// <summary>
    /// The log text arrives as a pointer and is forwarded without being decoded.
    /// </summary>
    private static void OnLogEventHandler(IntPtr pLog)
    {
        OnLogEvent?.Invoke(pLog);
    }
    #endregion
}

// 枚举类型定义
public enum EnumKeyValue
{
    /// <summary>
    /// Values arrive through OnKeyEventHandler. 5 and 6 are not named, and a C# enum still holds
    /// any number the native side sends.
    /// </summary>
    A = 0x01,
    B = 0x02,
    C = 0x03,
    D = 0x04,
    True = 0x07,
    False = 0x08
}

public enum EnumFlashingColor
{
    /// <summary>
    /// The values behave as bits, with 1 for blue, 2 for green and 4 for red. Each mix is their OR:
    /// 3 = 1|2 is blue-green, 5 = 1|4 is magenta and 7 combines all three as white.
    /// </summary>
    EnumBlueColor = 1, // 蓝光
    EnumGreenColor = 2, // 绿光
    EnumBlueGreenColor = 3, // 蓝绿光
    EnumRedColor = 4, // 红光
    EnumMagentaColor = 5, // 紫光
    EnumYellowColor = 6, // 黄光
    EnumWhiteColor = 7 // 白光
};

public enum EnumAutoTestType
{
    /// <summary>
    /// Test types are numbered 1 to 14 with no gaps.
    /// </summary>
    EnumAuto_Key = 1, // 检测按键是否正常用于测试麦克
    EnumAuto_Audio = 2, // 检测音频是否正常
    EnumAuto_Reset = 3, // 检测复位是否正常
    EnumAuto_ScreenAging = 4, // 开启屏幕老化
    EnumAuto_Sleep = 5, // 进入休眠状态
    EnumAuto_LoginInit = 6, // 切换显示界面,用于配网
    EnumAuto_MCU_Update = 7, // MCU更新
    EnumAuto_MCU_Handsake = 8, // MCU握手信号
    EnumAuto_MCU_Content = 9, // MCU数据传输
    EnumAuto_MCU_End = 10,     // MCU传输结束
    EnumAuto_Wifi_Updata = 11,     // Wifi更新
    EnumAuto_AdjustMicrophoneGain = 12, // 调节麦克风增益
    EnumAuto_ClearScreenInfo = 13, // 清除屏幕显示
    EnumAuto_GyroscopeState = 14,  //获取陀螺仪状态
};

/// <summary>
/// Sequential layout fixes the field order for marshalling. The bool marshals by default as a
/// 4-byte Win32 BOOL, so the struct takes 8 bytes: 2 for the ushort, 2 of padding and 4 for the
/// bool.
/// </summary>
[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Ansi)]
public struct NETWPRKCARDINFO
{
    public ushort NetConnectionStatus; // 网络状态
    public bool NetEnabled; // 是否启用
}
