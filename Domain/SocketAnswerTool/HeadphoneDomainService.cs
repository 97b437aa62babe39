/*
 * Wraps a native headset SDK, reached through static SocketAnswerTool events and calls, and turns
 * its callbacks into a device list, key-press records and WAV files. Start attaches the handlers
 * and starts a job thread that creates the SDK, sets the running flag and polls it. When Stop
 * clears the flag, that thread stops the recorder thread and destroys the SDK. The quiz, recording
 * and host-audio start calls each guard themselves with a bool flag, map their device list through
 * GetEffectiveDevices, and first stop any headsets that have raised an AI request. Audio callbacks
 * queue chunks per business id and device, and a recorder thread repeatedly writes those queues to
 * Recordings/<businessId>/<deviceId>.wav, patching the header sizes when an end chunk arrives.
 */
using System.Collections.Concurrent;
using Headphone.Infrastructure.SocketAnswerTool;
using Matrix.Data;
using Microsoft.Extensions.DependencyInjection;
using NAudio.CoreAudioApi;
using Serilog;
using System.Windows.Input;
using Headphone.Domain.SocketAnswerTool.Abstract;
using System.Buffers;

namespace Headphone.Domain.SocketAnswerTool
{
    using SocketAnswerTool = Headphone.Infrastructure.SocketAnswerTool.SocketAnswerTool;

    /// <summary>
    /// The injected provider is used two ways: device-info writes open a new DI scope for each
    /// callback, and OpenHostAudio resolves IMemoryCacheService from it directly.
    /// </summary>
    public sealed class HeadphoneDomainService(IServiceProvider serviceProvider) : IHeadphoneDomainService
    {


        private readonly IServiceProvider r_ServiceProvider = serviceProvider;


        /// <summary>
        /// Assigned by Start and joined by Stop with a 3 s limit, so Stop returns once that limit
        /// passes even if this thread is still inside Destroy.
        /// </summary>
        private Thread m_Thread;

        /// <summary>
        /// Set true by Job only after SocketAnswerTool.Create returns, so IsRunning stays false
        /// while the SDK is being created.
        /// </summary>
        private bool m_IsRunning = false;
        /// <summary>
        /// Set by SendPcmDataToDevices and cleared by StopPcmDataToDevices or by the SDK's
        /// end-of-send callback; while it is set, further sends are ignored.
        /// </summary>
        private bool m_SendPcmDataLock = false;
        /// <summary>
        /// Non-null from OpenHostAudio until CloseHostAudio, or until its Open throws;
        /// IsStreamAudio, and through it IsWorking, read this field.
        /// </summary>
        DefaultHeadphoneAudioPlayer m_DefaultHeadphoneAudioPlayer;


        /// <summary>
        /// Question number and type stamped onto every key press by OnKeyEventHandler. Only the
        /// start calls set them and the stop calls leave them unchanged, so presses after a stop
        /// still carry the last question.
        /// </summary>
        ushort m_CurrentQId = 0;
        string m_CurrentType = string.Empty;

        /// <summary>
        /// Each start call sets its flag before calling the SDK and then stores the SDK's result,
        /// so a start the SDK refuses leaves the flag false.
        /// </summary>
        bool m_ChoiceOpened = false;
        bool m_TrueOrFalseOpened = false;


        /// <summary>
        /// Ids of headsets that raised an AI request, each held once; every access that changes it
        /// locks the list itself.
        /// </summary>
        readonly List<ushort> r_AIRequestDevices = new List<ushort>();


        // 启动ai功能
        void StartAI()
        { 
        }

        // 关闭ai功能
 
        void StopAI()
        { 
        }

        // 请求AI事件通知
        // 设备 ushDeviceId 主动发起了AI请求
        private void OnKeypadAIRequestEventHandler(ushort ushDeviceId)
        {
            Log.Information("SDK回调: OnKeypadAIRequestEventHandler(ushort ushDeviceId) , 参数 ushDeviceId : {a} ", ushDeviceId);

            Log.Information("设备({a}) 发起了AI请求!", ushDeviceId);

            // This lock is shared with CheckAIRequestDevicesAndStop, which snapshots and prunes
            // the same list.
            lock (r_AIRequestDevices)
            {
                if (!r_AIRequestDevices.Contains(ushDeviceId))
                {
                    r_AIRequestDevices.Add(ushDeviceId);
                }
            }

        }

        // 检测AI请求设备，如果存在，则终止所有正在进行的业务
        private void CheckAIRequestDevicesAndStop()
        {
            // Count is read outside the lock only as a quick check. The snapshot taken under the
            // lock decides which ids are stopped.
            if (r_AIRequestDevices.Count > 0)
            { 
                ushort[] data;
                lock (r_AIRequestDevices) data = r_AIRequestDevices.ToArray();
                // The AI ids go through the same mapping as every other SDK call, so if they are
                // exactly the connected headsets the SDK gets the single 0 id with selected =
                // true.
                var   (deviceIds,selected) = GetEffectiveDevices(data);

                Log.Information("SDK调用: StopRecording 用于终止AI业务");
                // The count passed is the length of the mapped array, which can differ from the
                // number of requesting ids.
                SocketAnswerTool.StopRecording(deviceIds, (ushort)deviceIds.Length, selected);

                // This blocks the calling thread for half a second whenever any AI request is
                // pending, so each start call that uses this method waits that long.
                Thread.Sleep(500);
              
                // Only the stopped devices are removed, so requests that arrive during the sleep
                // are stopped by the next call.
                lock (r_AIRequestDevices) r_AIRequestDevices.RemoveAll(data.Contains);
            }
        }


        /// <summary>
        /// Current headsets keyed by device_id; the connect handler and the ConnectedDevices getter
        /// both lock the list itself.
        /// </summary>
        List<Device> m_ConnectedDevices = new List<Device>();
        /// <summary>
        /// Every key press received since Start, each tagged with the question id and type current
        /// when it arrived; entries are only ever added.
        /// </summary>
        readonly List<KeyEventInfo> r_KeyEventList = [];


        /// <summary>
        /// The running flag is set only inside Job, so a Start is also refused while the job thread
        /// of an earlier Start is still alive.
        /// </summary>
        public void Start()
        {
            if (IsRunning || m_Thread?.IsAlive == true)
            {
                return;
            }
            // Handlers are attached before the job thread calls Create, so callbacks raised during
            // creation already have handlers.
            SocketAnswerTool.OnLogEvent += LogEventHandler;
            SocketAnswerTool.OnKeypadConnectEvent += KeypadConnectEventHandler;
            SocketAnswerTool.OnKeypadInfoEvent += KeypadInfoEventHandler;
            SocketAnswerTool.OnEndOfSendAudioEvent += EndOfSendAudioEventHandler;



            SocketAnswerTool.OnKeypadAudioStartEvent += OnKeypadAudioStart;
            SocketAnswerTool.OnKeypadAudioContentEvent += OnKeypadAudioContent;
            SocketAnswerTool.OnKeypadAudioEndEvent += OnKeypadAudioEnd;


            SocketAnswerTool.OnKeyEvent += OnKeyEventHandler;

            SocketAnswerTool.OnKeypadAIRequestEvent += OnKeypadAIRequestEventHandler;


            // A background thread, so it does not keep the process alive on exit.
            m_Thread = new Thread(Job)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            m_Thread.Start();

            // These run on the caller's thread while Create runs on the job thread, so the
            // recorder thread can start before the SDK is created.
            StartRecorderThread();
            StartKeyThread();
        }


        /// <summary>
        /// Owns the SDK lifetime. Create and Destroy run on this thread. Stop clears the flag and
        /// waits for this thread, which notices it within about 17 ms and then shuts down the
        /// recorder thread before Destroy.
        /// </summary>
        private void Job()
        {
            SocketAnswerTool.Create();
            m_IsRunning = true;



            // Polls the flag every 17 ms; only Stop clears it.
            while (IsRunning)
            {
                Thread.Sleep(17);
            }


            // The recorder thread is stopped before Destroy. StopRecorderThread cancels it and
            // waits up to 3 s, and its final pass writes chunks that are still queued.
            StopRecorderThread();
            StopKeyThread();


            SocketAnswerTool.Destroy();
        }


        public void Stop()
        {

            // Returns early while the flag is false, which includes the time Job is still inside
            // Create; in that case the handlers stay attached.
            if (!IsRunning)
            {
                return;
            }


            // Handlers are detached before the flag is cleared, so no new callback reaches this
            // instance while the job thread shuts the SDK down.
            SocketAnswerTool.OnLogEvent -= LogEventHandler;
            SocketAnswerTool.OnKeypadConnectEvent -= KeypadConnectEventHandler;
            SocketAnswerTool.OnKeypadInfoEvent -= KeypadInfoEventHandler;
            SocketAnswerTool.OnEndOfSendAudioEvent -= EndOfSendAudioEventHandler;



            SocketAnswerTool.OnKeypadAudioStartEvent -= OnKeypadAudioStart;
            SocketAnswerTool.OnKeypadAudioContentEvent -= OnKeypadAudioContent;
            SocketAnswerTool.OnKeypadAudioEndEvent -= OnKeypadAudioEnd;


            SocketAnswerTool.OnKeyEvent -= OnKeyEventHandler;

            SocketAnswerTool.OnKeypadAIRequestEvent -= OnKeypadAIRequestEventHandler;

            m_IsRunning = false;

            m_Thread.Join(TimeSpan.FromSeconds(3));
        }


        public bool IsRunning { get => m_IsRunning; }


        public bool IsWorking()
        {
            if (!IsRunning)
            {
                return false;
            }

            // 随堂测试、录音、发送音频或电脑声音推流进行中
            return m_ChoiceOpened || m_TrueOrFalseOpened || m_RecordingLock || m_SendPcmDataLock || IsStreamAudio;
        }

        public IEnumerable<Device> ConnectedDevices
        {
            // Returns a copy taken under the lock, so callers can enumerate it while connects and
            // disconnects change the list.
            get { lock (m_ConnectedDevices) return m_ConnectedDevices.ToArray(); }
        }


        private ushort[] NativeDeviceIds
        {
            // Ids that do not parse as ushort are dropped. Each access re-reads ConnectedDevices
            // and copies it again.
            get => ConnectedDevices
                .Where(x => ushort.TryParse(x.device_id, out var _))
                .Select(x => ushort.Parse(x.device_id))
                .ToArray();
        }

        /// <summary>
        /// Maps a requested device list onto the SDK's (ids, selected) pair. If the request covers
        /// every connected id, it returns a one-element array holding 0 with selected =
        /// true. More than 30 requested ids are never passed on. If over 30 are connected, it sends
        /// up to 29 ids that were not requested, with selected = false. For example, 40 connected
        /// and 35 requested give the 5 others as the exclusion list. Otherwise it sends every
        /// connected id. A request of 30 or fewer passes through unchanged.
        /// </summary>
        private (ushort[] deviceIds, bool selected) GetEffectiveDevices(ushort[] userSelectedDevices)
        {
            int nativeCount = NativeDeviceIds.Length;
            int customCount = userSelectedDevices.Length;

            // Only a request of exactly the connected ids goes to every headset.
            if (nativeCount == customCount && NativeDeviceIds.All(userSelectedDevices.Contains))
            {
                // new ushort[1] is a single id of 0.
                return new(new ushort[1], true);
            }


            if (customCount > 30)
            {
                if (nativeCount > 30)
                {
                    // Except yields distinct ids and Take(29) caps them. For example, 70 connected
                    // and 35 requested leave 35 others, but only 29 of them go into the exclusion
                    // list, so the remaining 6 are included along with the request.
                    return new(NativeDeviceIds.Except(userSelectedDevices).Take(29).ToArray(), false);
                }
                else
                {
                    return new(NativeDeviceIds, true);
                }
            }
            else
            {
                return new(userSelectedDevices, true);
            }

        }


        #region 回调函数 CallBack Function

        /// <summary>
        /// Raised on whichever thread delivered the SDK callback, after the message or device has
        /// been built.
        /// </summary>
        public event EventHandler<string> OnLogEvent;
        public event EventHandler<Device> OnKeypadConnectEvent;
        public event EventHandler<Device> OnKeypadInfoEvent;
        public event EventHandler OnEndOfSendAudioEvent;


        /// <summary>
        /// 日志记录回调函数
        /// </summary>
        /// <param name="pLog"></param>
        private void LogEventHandler(IntPtr pLog)
        {
            // A null log pointer is ignored without raising OnLogEvent.
            if (pLog == IntPtr.Zero)
            {
                return;
            }
            try
            {
                // The native text is GBK-encoded and is converted here before logging and
                // forwarding.
                var msg = pLog.GBKMemoryStringToDefaultString();
                Log.Information(msg);

                OnLogEvent?.Invoke(this, msg);
            }
            catch (Exception ex)
            {
                // The exception is logged and swallowed, so it never propagates back into the SDK
                // callback.
                Log.Fatal(ex, "SDK::LogEventHandler {e}", ex);

            }

        }


        /// <summary>
        /// 耳返连接、断开回调
        /// </summary>
        /// <param name="ip">设备IP</param>
        /// <param name="ushdeviceid">设备ID</param>
        /// <param name="bconnect">连接状态，true:连接（第一次TCP命令通信）, false:断开</param>
        /// <param name="strwifiversion">WIFI软件版本号</param>
        /// <param name="strmcuversion">MCU软件版本号</param>
        private void KeypadConnectEventHandler(uint ip, ushort ushdeviceid, bool bconnect, IntPtr strwifiversion, IntPtr strmcuversion)
        {
            try
            {
                var _ip = $"{ip >> 24}.{(ip >> 16) & 0xFF}.{(ip >> 8) & 0xFF}.{ip & 0xFF}";
                var _wifiv = strwifiversion.GBKMemoryStringToDefaultString();
                var _mcuv = strmcuversion.GBKMemoryStringToDefaultString();

                var device = new Device()
                {
                    device_id = ushdeviceid.ToString(),
                    ip_address = _ip,
                    connected = bconnect,
                    wifi_version = _wifiv,
                    mcu_version = _mcuv,
                };

                // A headset is kept once, by its id: a connect replaces its record and a
                // disconnect removes it.
                lock (m_ConnectedDevices)
                {
                    // Removing by id first means a repeated connect replaces the record rather
                    // than adding a duplicate.
                    m_ConnectedDevices.RemoveAll(x => x.device_id == device.device_id);
                    if (bconnect)
                    {
                        m_ConnectedDevices.Add(device);
                    }
                }


                // Raised outside the lock for connects and disconnects alike; subscribers tell
                // them apart by device.connected.
                OnKeypadConnectEvent?.Invoke(this, device);

                Log.Information("--- Keypad Connect : \n {d}", device);

            }
            catch (Exception ex)
            {
                Log.Fatal("SDK::KeypadConnectEventHandler {e}", ex);
            }
        }


        /// <summary>
        /// 收到耳返的状态信息回调
        /// </summary>
        /// <param name="ushdeviceid"></param>
        /// <param name="undate"></param>
        /// <param name="ushwiff"></param>
        /// <param name="ushbattery"></param>
        /// <param name="ushvolume"></param>
        /// <param name="ushonlinetime"></param>
        private void KeypadInfoEventHandler(ushort ushdeviceid, uint undate, ushort ushwiff, ushort ushbattery, ushort ushvolume, ushort ushonlinetime)
        {

            try
            {
                var device_id = ushdeviceid.ToString();
                // The date arrives as a uint and is kept as its decimal string.
                var _date = undate.ToString();



                // The serial is the date string followed by the id string; for example, undate 7
                // and id 12 give "712".
                var device = new Device()
                {
                    device_id = device_id,
                    production_date = _date,
                    device_sn = _date + device_id,
                    connected = true,
                    wifi_strength = ushwiff,
                    battery_level = ushbattery,
                    volume = ushvolume,
                    online_time = ushonlinetime
                };




                // Only the IP and version fields come from the connect record, and they stay unset
                // if no connect has been seen for this id. The connected list itself is not
                // updated by this handler.
                var old_device = ConnectedDevices.Where(v => v.device_id == device_id).FirstOrDefault();
                if (old_device != null)
                {

                    device.ip_address = old_device.ip_address;
                    device.wifi_version = old_device.wifi_version;
                    device.mcu_version = old_device.mcu_version;
                }



                OnKeypadInfoEvent?.Invoke(this, device);

                Log.Verbose("--- device : \n {d}", device);

                // Persistence runs on a thread-pool task with its own DI scope, so the callback
                // returns without waiting for the database. The surrounding try covers only
                // starting the task, not its body.
                Task.Run(async () =>
                {
                    using var scope = r_ServiceProvider.CreateScope();
                    var deviceRepository = scope.ServiceProvider.GetRequiredService<IDeviceRepository>();

                     
                    // Records are matched by the date-plus-id serial. On update, the IP and
                    // version fields are not copied onto the stored entity.
                    var entity = await deviceRepository.FindOneAsync(entity => entity.device_sn == device.device_sn);
                    if (entity != null)
                    {
                        entity.production_date = device.production_date;
                        entity.device_sn = device.device_sn;
                        entity.connected = device.connected;
                        entity.wifi_strength = device.wifi_strength;
                        entity.battery_level = device.battery_level;
                        entity.volume = device.volume;
                        entity.online_time = device.online_time;
                        Log.Verbose("--- entity {r}",entity);
                        try
                        {
                            await deviceRepository.UpdateAsync(entity);
                        }
                        catch (Exception ex)
                        {
                            Log.Fatal("--- Fatal {e}", ex);

                        }
                       

                        Log.Information("--- 已更新");
                    }
                    else
                    {
                        Log.Information("--- 创建实例");
                        await deviceRepository.CreateAsync(device);
                    }


                });


            }
            catch (Exception ex)
            {
                Log.Fatal("SDK::KeypadInfoEventHandler {e}", ex);
            }

        }



        /// <summary>
        /// 发送电脑音频流结束的回调函数
        /// </summary>
        private void EndOfSendAudioEventHandler()
        {
            // Clearing the flag lets the next SendPcmDataToDevices go through.
            m_SendPcmDataLock = false;
            OnEndOfSendAudioEvent?.Invoke(this, EventArgs.Empty);
        }


        /// <summary>
        /// 获取耳返状态
        /// </summary>
        /// <param name="deviceId">耳返ID</param>
        public bool GetKeypadInfo(int deviceId)
        {
            // The int is narrowed to ushort; in an unchecked context 70000 becomes 4464.
            return SocketAnswerTool.GetKeypadInfo((ushort)deviceId);
        }


        /// <summary>
        /// 设置调节耳返音量大小
        /// </summary>
        /// <param name="deviceId">耳返ID</param>
        /// <param name="value">音量大小</param>
        public SetKeypadVolumeResult SetKeypadVolume(string deviceId, int value)
        {

            // uint.Parse throws on text that is not a non-negative number within range. The SDK's
            // int result is cast to the enum unchanged.
            return (SetKeypadVolumeResult)SocketAnswerTool.SetKeypadVolume(uint.Parse(deviceId), value);
        }

        /// <summary>
        /// 发送电脑音频流到耳返
        /// </summary>
        /// <param name="pcmData">声卡采集数据</param>
        /// <param name="len">pcmData数据长度</param>
        /// <param name="deviceIds">需要发送到的设备ID集合</param>
        /// <param name="selected">为true：pcmData数据发送到指定的耳返；为false：<br/>
        /// pcmData数据发送到除指定以外的耳返 <param name="aiResponse">AI 模式应答发送</param>
        public void SendPcmDataToDevices(byte[] pcmData, int len, int[] deviceIds, bool selected = true,bool aiResponse = false)
        {

            // A send made while one is still in progress is ignored without any error. Unlike the
            // start calls, this method does not stop pending AI requests.
            if (m_SendPcmDataLock)
            {
                return;
            }

            m_SendPcmDataLock = true;

            // Each int is narrowed to ushort before mapping, so values outside 0 to 65535 wrap.
            var ids = deviceIds.Select(v=>(ushort)v).ToArray();

            (ids,selected) = GetEffectiveDevices(ids);

            SocketAnswerTool.SendPcmDataToDevice(pcmData, len, ids, selected, aiResponse);



        }

        /// <summary>
        /// 停止发送电脑端音频流
        /// </summary>
        /// <param name="deviceIds">耳返ID集合</param>
        /// <param name="selected">为true：停止指定耳返集合；为false：停止除指定以外的耳返 <param name="aiResponse">AI 模式应答发送</param>
        public void StopPcmDataToDevices(int[] deviceIds, bool selected = true, bool aiResponse = false)
        {

            // A stop is ignored unless a send is marked as in progress. The flag is cleared before
            // the SDK call, so a failing call still unlocks sending.
            if (!m_SendPcmDataLock)
            {
                return;
            }


            m_SendPcmDataLock = false;

                        
            var ids = deviceIds.Select(v=>(ushort)v).ToArray();

            (ids,selected) = GetEffectiveDevices(ids);

            SocketAnswerTool.StopPcmDataToDevices(ids, selected, aiResponse);

        }



        #endregion




        public string[] GetAudioEndPoints()
        {
            // Lists friendly names of active render (output) endpoints only.
            return new MMDeviceEnumerator().EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)
                .Select(x => x.FriendlyName).ToArray();
        }
        public string GetDefaultAudioEndPoint()
        {
            // Asks for the default output endpoint for the Console role.
            var audio = new MMDeviceEnumerator().GetDefaultAudioEndpoint(DataFlow.Render, Role.Console);

            if (audio == null)
            {
                return string.Empty;
            }
            return audio.FriendlyName;

        }



        public bool IsStreamAudio => (m_DefaultHeadphoneAudioPlayer != null);

        public Task<bool> OpenHostAudio()
        {

            if (m_DefaultHeadphoneAudioPlayer != null)
            {
                // A second open throws before anything is resolved or created.
                throw new Exception("禁止在CloseHostAudio()被合理调用之前多次调用此方法");
            }

            var memoryCache = r_ServiceProvider.GetService<IMemoryCacheService>();
            // The output device id and delay are read from the memory cache under these keys and
            // passed to the player.
            var hostDeviceId = memoryCache.Get<int>("host-sound-output-device-id");
            var hostDeviceDelay = memoryCache.Get<int>("host-sound-output-device-delay");


            m_DefaultHeadphoneAudioPlayer = new DefaultHeadphoneAudioPlayer(hostDeviceId, hostDeviceDelay);

            // The player is created before AI requests are stopped and opened after that. If Open
            // throws, the field is cleared so that the next call can try again.
            CheckAIRequestDevicesAndStop();

            try
            {
                m_DefaultHeadphoneAudioPlayer.Open();
            }
            catch
            {
                m_DefaultHeadphoneAudioPlayer = null;
                throw;
            }

            return Task.FromResult(true);
        }

        public Task<bool> CloseHostAudio()
        {
            if (m_DefaultHeadphoneAudioPlayer == null)
            {
                throw new Exception("内部 m_DefaultHeadphoneAudioPlayer 未被实例化");
            }

            // The field is cleared only after Close returns, so if Close throws the player stays
            // set and IsStreamAudio stays true.
            m_DefaultHeadphoneAudioPlayer.Close();
            m_DefaultHeadphoneAudioPlayer = null;

            return Task.FromResult(true);
        }







        #region Key

        private void StartKeyThread()
        {

        }



        private void StopKeyThread()
        {
           

        }

        private void OnKeyEventHandler(ushort ushDeviceId, EnumKeyValue enKeyValue, ushort ushKeyNum, ushort ushEchoNum)
        {
            Log.Information("SDK回调：Key event received: Device ID {DeviceId}, Key Value {KeyValue}, Key Number {KeyNum}, Echo Number {EchoNum}",
                           ushDeviceId, enKeyValue, ushKeyNum, ushEchoNum);

            // QId and Type come from the fields set by the last start call. TriggerTime is local
            // time.
            lock (r_KeyEventList) r_KeyEventList.Add(new KeyEventInfo() { DeviceId = ushDeviceId, Key = (int)enKeyValue, TriggerTime = DateTime.Now, QId = m_CurrentQId, Type = m_CurrentType });
        }





        public Task<IEnumerable<KeyEventInfo>> GetKeyEventInfoByQId(ushort qid)
        {
            // A copy is returned, so presses that arrive while the caller reads it do not disturb it.
            lock (r_KeyEventList) return Task.FromResult<IEnumerable<KeyEventInfo>>(r_KeyEventList.Where(x => x.QId == qid).ToArray());
        }

        #endregion





        #region 随堂测试

        public bool StartChoice(ushort[] lsDeviceId, ushort ushQueNo)
        {

            // Only the choice flag is checked, so a choice quiz can start while a true/false quiz
            // is open.
            if (m_ChoiceOpened)
            {
                Log.Warning("无法调用 StartChoice ：当前已有正在进行的业务");
                return false;
            }




            Log.Information("调用SDK：StartChoice");

            // 这里先记录下 CurrentQId 和 CurrentType, 因为这段代码是随堂测飞，所以是确定的题型
            m_CurrentQId = ushQueNo;
            m_CurrentType = "多选题";

            // The flag is set before the mapping and the AI stop, so a second StartChoice during
            // the 500 ms wait is refused.
            m_ChoiceOpened = true;


            (lsDeviceId, var selected) = GetEffectiveDevices(lsDeviceId);

            CheckAIRequestDevicesAndStop();

            m_ChoiceOpened = SocketAnswerTool.StartChoice(lsDeviceId, selected, ushQueNo);
            return m_ChoiceOpened;
        }



        /// <summary>
        /// 停止开始选择题
        /// </summary>
        /// <param name="lsDeviceId">耳返相应的的ID列表</param>
        public bool StopChoice(ushort[] lsDeviceId)
        {

            if (!m_ChoiceOpened)
            {
                Log.Warning("无法调用 StopChoice ：当前没有正在进行的业务");
                return false;
            }




            // The flag is cleared before the SDK call, so even if the SDK reports failure a new
            // StartChoice is allowed.
            m_ChoiceOpened = false;



            Log.Information("调用SDK：StopChoice");




            (lsDeviceId, var selected) = GetEffectiveDevices(lsDeviceId);

            return SocketAnswerTool.StopChoice(lsDeviceId, selected);
        }




        public bool StartTrueOrFalse(ushort[] lsDeviceId, ushort ushQueNo)
        {

            if (m_TrueOrFalseOpened)
            {
                Log.Warning("无法调用 StartTrueOrFalse ：当前已有正在进行的业务");
                return false;
            }



            Log.Information("调用SDK：StartTrueOrFalse");

            // 这里先记录下 CurrentQId 和 CurrentType, 因为这段代码是随堂测飞，所以是确定的题型
            m_CurrentQId = ushQueNo;
            m_CurrentType = "判断题";


            // Set before the AI stop, so a repeated call during its 500 ms wait is refused; the
            // SDK's result then overwrites it.
            m_TrueOrFalseOpened = true;



            (lsDeviceId, var selected) = GetEffectiveDevices(lsDeviceId);

            CheckAIRequestDevicesAndStop();

            m_TrueOrFalseOpened = SocketAnswerTool.StartTrueOrFalse(lsDeviceId, selected, ushQueNo);
            return m_TrueOrFalseOpened;
        }




        public bool StopTrueOrFalse(ushort[] lsDeviceId)
        {

            if (!m_TrueOrFalseOpened)
            {
                Log.Warning("无法调用 StopTrueOrFalse ：当前没有正在进行的业务");
                return false;
            }




            // Cleared before the SDK call, as in StopChoice.
            m_TrueOrFalseOpened = false;

            Log.Information("调用SDK：StopTrueOrFalse");





            (lsDeviceId, var selected) = GetEffectiveDevices(lsDeviceId);

            return SocketAnswerTool.StopTrueOrFalse(lsDeviceId, selected);
        }



        #endregion




        #region 音频录制

        /// <summary>
        /// Set by StartAllDevicesRecording and cleared only by the polling task that
        /// StopAllDevicesRecording starts, not by the stop call itself.
        /// </summary>
        bool m_RecordingLock = false;
        /// <summary>
        /// Recording number sent to the SDK on each start.
        /// </summary>
        ushort m_QueNo = 0;
        /// <summary>
        /// Audio callbacks look up jobs under this id, so chunks are filed under whichever
        /// recording started most recently.
        /// </summary>
        string m_CurrentBusinessId = string.Empty;
        CancellationTokenSource m_CancellationTokenSource;
        private Thread m_RecorderThread;

        public bool IsRecording { get => m_RecordingLock; }



        /// <summary>
        /// Opens one job for this headset under the current business id. The start marker is queued
        /// first, so Handle writes the WAV header at offset 0 before any data.
        /// </summary>
        private void OnKeypadAudioStart(ushort ushDeviceId, uint nSamplingRate, ushort nSamplingDigit, ushort nChannelNum, ushort ushValue)
        {
            Log.Information("SDK 回调信息: OnKeypadAudioStart --- 业务ID: {bd}  设备ID: {did}  ushValue: {v}", m_CurrentBusinessId, ushDeviceId,ushValue);
            Log.Information("╔═══════════════════════════════════════════════════╗");
            Log.Information("║                 OnKeypadAudioStart                ║");
            Log.Information("╠═══════════════════════════════════════════════════╣");
            Log.Information($"║ 设备ID: {ushDeviceId,-10}                          ║");
            Log.Information($"║ 采样率: {nSamplingRate,-10}Hz                      ║");
            Log.Information($"║ 采样位数: {nSamplingDigit,-10}位                    ║");
            Log.Information($"║ 通道数: {nChannelNum,-10}                          ║");
            Log.Information(" ╚═══════════════════════════════════════════════════╝");




            // chunk 更新 
            var job = new SaveRecordDataJob()
            {
                BusinessId = m_CurrentBusinessId,
                DeviceId = ushDeviceId.ToString(),
                SamplingRate = nSamplingRate,
                SamplingDigit = nSamplingDigit,
                ChannelNum = nChannelNum,

            };


            job.Queue.Enqueue(new RecordDataChunk() { IsStart = true });


            SaveRecordDataJobDic_AddJob(m_CurrentBusinessId, job);
        }


        /// <summary>
        /// The native bytes are copied into a pooled array so Handle can write them later on
        /// another thread. Rent can return a longer array, so the chunk carries the real Length.
        /// </summary>
        private unsafe void OnKeypadAudioContent(ushort ushDeviceId, IntPtr pAudioBuffer, int nLen)
        {
            Log.Information("SDK 回调信息: OnKeypadAudioContent --- 业务ID: {bd}  设备ID: {did}  nLen: {len}", m_CurrentBusinessId, ushDeviceId, nLen);
            var buffer = s_RecorderBufferPool.Rent(nLen);
            fixed (byte* ptr = buffer)
            {
                void* vptr = pAudioBuffer.ToPointer();
                Buffer.MemoryCopy(vptr, ptr, nLen, nLen);
            }



              // Data goes to the first job with this device id. If no start callback created one,
              // the chunk is dropped.
              if (r_SaveRecordDataJobDic.TryGetValue(m_CurrentBusinessId, out var jobs))
            {
                var job = jobs.Where(x => x.DeviceId == ushDeviceId.ToString()).FirstOrDefault();
                if (job == null)
                {
                    return;
                }
                // Length totals the data bytes only; Handle writes it as the WAV data-chunk size.
                job.Length += nLen;
                job.Queue.Enqueue(new RecordDataChunk() { Data = buffer, Length = nLen });
            }
        }

        private void OnKeypadAudioEnd(ushort ushDeviceId, byte cEndFlag, ushort ushValue)
        {
            Log.Information("SDK 回调信息: OnKeypadAudioEnd --- 业务ID: {bd} 设备ID: {did}  cEndFlag: {ef}  ushValue: {v}",m_CurrentBusinessId, ushDeviceId, cEndFlag, ushValue);
            Log.Information("╔═══════════════════════════════════════════════════╗");
            Log.Information("║                  OnKeypadAudioEnd                 ║");
            Log.Information("╠═══════════════════════════════════════════════════╣");
            Log.Information($"║ 设备ID: {ushDeviceId,-10}                          ║");
            Log.Information("║ 业务ID: " + m_CurrentBusinessId + "║");
            Log.Information("╚═══════════════════════════════════════════════════╝");

            if (r_SaveRecordDataJobDic.TryGetValue(m_CurrentBusinessId, out var jobs))
            {
                var job = jobs.Where(x => x.DeviceId == ushDeviceId.ToString()).FirstOrDefault();
                if (job == null)
                {
                    return;
                }
                // The end marker makes Handle patch the header sizes and mark the job done.
                job.Queue.Enqueue(new RecordDataChunk() { IsEnd = true });

            }




        }




     
 


        // 开启所有耳返设备录制音频
        public void StartAllDevicesRecording(string businessId, string[] devices)
        {
            if (m_RecordingLock)
            {
                throw new Exception("SDK 为正在录制状态，禁止重复调用此方法");
            }

            // ushort.Parse throws on any id that is not a number from 0 to 65535, before any state
            // has changed.
            var lsDeviceId = devices.Select(ushort.Parse).ToArray();
            // Setting the lock immediately refuses a second start, including during the 500 ms AI
            // stop below.
            m_RecordingLock = true;
            m_CurrentBusinessId = businessId;
            m_QueNo++;
            // The number wraps back to 0: 65534 increments to 65535, and % 65535 turns that into
            // 0.
            m_QueNo = (ushort)(m_QueNo % UInt16.MaxValue);
            var (deviceIds, selected) = GetEffectiveDevices(lsDeviceId);
            CheckAIRequestDevicesAndStop();
            Log.Information("SDK 调用信息: StartRecoding --- 业务ID: {bd}", m_CurrentBusinessId);
            // Start time used only for the timing logs in StopAllDevicesRecording.
            m_WatchRecordingApp = DateTime.Now;
            SocketAnswerTool.StartRecoding(deviceIds, (ushort)deviceIds.Length, selected, m_QueNo);
        }

        DateTime m_WatchRecordingApp = DateTime.Now;

        // 关闭所有录制设备录制音频
        public void StopAllDevicesRecording(string[] devices)
        {
            if (!m_RecordingLock)
            {
                throw new Exception("SDK 未录制，禁止没有在开启录制的情况下调用此方法");
            }

            // Parsing can throw here while recording stays locked, because the lock is cleared
            // only by the task started below.
            var lsDeviceId = devices.Select(ushort.Parse).ToArray();
            var (deviceIds, selected) = GetEffectiveDevices(lsDeviceId);
            Log.Information("SDK 调用信息: StopRecording --- 业务ID: {bd}", m_CurrentBusinessId);
            SocketAnswerTool.StopRecording(deviceIds, (ushort)deviceIds.Length, selected);


            var endOfStopRecordingSeconds = (DateTime.Now -m_WatchRecordingApp).TotalSeconds;
            Log.Information("时间监控: 调用录制音频业务({bid}) , 从开始到用户手动关闭总耗时为: {v} 秒", m_CurrentBusinessId,endOfStopRecordingSeconds);


            // The id is captured before the task starts, so the task polls this recording's jobs.
            var bid = m_CurrentBusinessId;
            Task.Run(async () =>
            {
                Log.Information("每100ms去检测任务是否完成，持续2S");
                // Twenty polls 100 ms apart give about 2 s for every job to write its end marker.
                for (int i = 0; i < 20; i++)
                {
                    if (HasAllRecordingTaskDone(bid))
                    {
                        m_RecordingLock = false;
                        Log.Information("解锁 -> m_RecordingLock : {v}", m_RecordingLock);
                        endOfStopRecordingSeconds = (DateTime.Now - m_WatchRecordingApp).TotalSeconds;
                        Log.Information("时间监控: 调用录制音频业务({bid}) , 从开始到所有设备录音文件写入完毕总耗时为: {v} 秒 ，并且在SDK默认等待的2S内完成！", m_CurrentBusinessId, endOfStopRecordingSeconds);

                        break;
                    }
                    await Task.Delay(100);
                }

                // Still locked means the poll timed out. Each unfinished job is then sent an end
                // marker, and the lock is cleared without waiting for those writes.
                if (m_RecordingLock)
                {
                    Log.Information("11S后，如果任务没有完成，则强行通知异步线程，停止写入文件");
                    if (r_SaveRecordDataJobDic.TryGetValue(bid, out var jobs))
                    {
                        foreach (var job in jobs)
                        {
                            if (!job.IsDone)
                            {
                                job.Queue.Enqueue(new RecordDataChunk() { IsEnd = true });
                            }
                        }
                    }

                    m_RecordingLock = false;

                    Log.Information("解锁 -> m_RecordingLock : {v}", m_RecordingLock);
                    endOfStopRecordingSeconds = (DateTime.Now - m_WatchRecordingApp).TotalSeconds;
                    Log.Information("时间监控: 调用录制音频业务({bid}) , 从开始到所有设备录音文件写入完毕总耗时为: {v} 秒 ，并且超出了SDK默认等待的2S，由系统强行通知异步线程终止所有文件流监听！", m_CurrentBusinessId, endOfStopRecordingSeconds);
                }

            });
        }


        /// <summary>
        /// A business id with no jobs counts as done; if no headset sent an audio start, the first
        /// poll unlocks recording.
        /// </summary>
        bool HasAllRecordingTaskDone(string bid)
        {
            var all_done = true;
            if (r_SaveRecordDataJobDic.TryGetValue(bid, out var jobs))
            {
                foreach (var job in jobs)
                {
                    if (!job.IsDone)
                    {
                        all_done = false;
                        break;
                    }
                }
            }

            return all_done;

        }


 


        /// <summary>
        /// Returns the stored list itself, not a copy, so it can change while the caller reads it.
        /// </summary>
        public IEnumerable<SaveRecordDataJob> GetRecordJobs(string businessId)
        {

            if(!r_SaveRecordDataJobDic.TryGetValue(businessId,out var jobs))
            {
                return [];
            }

            return jobs;
        }





        #endregion




        #region 录制程序区域




        private void StartRecorderThread()
        {
            // A new token source is made for each Start and is disposed again in
            // StopRecorderThread.
            m_CancellationTokenSource = new CancellationTokenSource();
            m_RecorderThread = new Thread(RecorderThreadUpdate)
            {
                IsBackground = true,
                Priority = ThreadPriority.AboveNormal
            };
            m_RecorderThread.Start();

        }

        private void StopRecorderThread()
        {
            // Cancellation only ends the loop after its current pass, and the join waits at most 3
            // s for that and the final pass.
            m_CancellationTokenSource.Cancel();
            try
            {
                m_RecorderThread.Join(TimeSpan.FromSeconds(3));
            }
            finally
            {
                m_CancellationTokenSource.Dispose();
                m_CancellationTokenSource = null;
            }
        }


        /// <summary>
        /// Maps each business id to its per-device jobs. Each list is locked on itself when jobs
        /// are added or scanned.
        /// </summary>
        readonly ConcurrentDictionary<string, List<SaveRecordDataJob>> r_SaveRecordDataJobDic = [];


        void SaveRecordDataJobDic_AddJob(string key, SaveRecordDataJob job)
        {
            // GetOrAdd keeps one list per key even if the factory runs twice under contention.
            var jobs = r_SaveRecordDataJobDic.GetOrAdd(key, _ => []);
            
            lock (jobs)
            {
                jobs.Add(job);
            }


        }

        private static readonly ArrayPool<byte> s_RecorderBufferPool = ArrayPool<byte>.Shared;



        private void RecorderThreadUpdate()
        {
            var path = Path.Combine(Environment.CurrentDirectory, "Recordings");
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Two groups per processor; for example, 4 processors give 8 groups.
            var groups = new List<SaveRecordDataJob>[Environment.ProcessorCount * 2];
            for(int i = 0;i < groups.Length; i++)
            {
                groups[i] = [];
            }

            int groupPosition = 0;
            var tasks = new List<Task>();


              

            // One pass spreads every unfinished job across the groups in turn, drains them
            // concurrently and then resets. With 8 groups and 10 jobs, groups 0 and 1 get two jobs
            // each.
            void BuildTasks()
            {
                 
                foreach (var (key, value) in r_SaveRecordDataJobDic)
                {
                    lock (value)
                    {
                        foreach (var job in value)
                        {

                            // Done jobs are skipped but stay in the dictionary.
                            if (!job.IsDone)
                            {
                                var gp = groupPosition++;
                                var index = gp % groups.Length;
                                groups[index].Add(job);
                            }
                        }
                    }
                }


                // 创建任务
                for (int i = 0; i < groups.Length; i++)
                {
                    if (groups[i].Count == 0)
                    {
                        continue;
                    }

                    // Each non-empty group becomes one Handle task. Groups run concurrently, and
                    // the jobs within a group run one after another.
                    tasks.Add(Handle(groups[i]));

                }

                // Blocks this thread until every group has drained what is currently queued;
                // chunks arriving later wait for the next pass.
                Task.WaitAll(tasks.ToArray());

                foreach (var group in groups)
                {
                    group.Clear();
                }

                groupPosition = 0;
                tasks.Clear();
            }



            // do-while makes at least one pass even if cancellation is already requested.
            do
            {
                BuildTasks();
            }
            while (!m_CancellationTokenSource.IsCancellationRequested);

          
            // One more pass after cancellation writes chunks queued since the last pass.
            BuildTasks();



        }


      













        #endregion



        /// <summary>
        /// Opens each job's file once per pass, drains the queue as it stands, then closes the
        /// file. Later passes reopen it, and data is always appended at the end.
        /// </summary>
        internal static async Task Handle(List<SaveRecordDataJob> jobs)
        {
            foreach (var job in jobs)
            {
                var path = Path.Combine(Environment.CurrentDirectory, "Recordings", job.BusinessId);


                if (!Directory.Exists(path))
                {
                    Directory.CreateDirectory(path);
                }


                // Each device gets one file per business id, named after the device id.
                var file = Path.Combine(path, $"{job.DeviceId}.wav");
                // 手动维护偏移，指定偏移量
                var fs = new FileStream(file, FileMode.OpenOrCreate, FileAccess.Write, FileShare.Read);
                try
                {
                    while (true)
                    {
                        // An empty queue ends this job's turn; its remaining chunks wait for a
                        // later pass.
                        if (!job.Queue.TryDequeue(out var chunk))
                        {
                            break;
                        }
                        if (chunk.IsStart)
                        {
                            // The header is written at offset 0, overwriting the start of any
                            // existing file with the same name.
                            fs.Seek(0, SeekOrigin.Begin);
                            var header = WavHelper.BuildHeader(job.SamplingRate, job.SamplingDigit, job.ChannelNum);
                            await fs.WriteAsync(header);


                            Log.Information("写入文件头--- {r}   {d}   {c}  {db}  {d}", job.SamplingRate, job.SamplingDigit, job.ChannelNum, job.BusinessId,job.DeviceId);
                        }
                        else if (chunk.IsEnd)
                        {
                            // These offsets follow the canonical 44-byte WAV header: the RIFF size
                            // at offset 4 is file length minus 8, and the data size sits at 40. A
                            // file of 44 header bytes plus 1000 data bytes gets 1036 and 1000.
                            var bRiffChunkSize = (uint)(fs.Length - 8);
                            var bDataChunkSize = (uint)job.Length;

                            // leaveOpen is true, so disposing the writer leaves fs open for the
                            // flush and the later dispose.
                            await using var writer = new BinaryWriter(fs, System.Text.Encoding.ASCII, true);
                            fs.Seek(4, SeekOrigin.Begin);
                            writer.Write(bRiffChunkSize);
                            fs.Seek(40, SeekOrigin.Begin);
                            writer.Write(bDataChunkSize);

                            // IsDone is read from other threads by HasAllRecordingTaskDone and
                            // BuildTasks. Once it is set, the job is no longer scheduled, so the
                            // header is flushed first and the file is whole when the lock opens.
                            await fs.FlushAsync();
                            lock (job)
                            {
                                job.IsDone = true;
                            }
                            Log.Information("更新文件头--- {bd} --- {d} --- is_done {m}", job.BusinessId, job.DeviceId,job.IsDone);




                        }
                        else
                        {
                            // 移动到文件尾部，然后写入数据
                            fs.Seek(0, SeekOrigin.End);
                            // Only the real length is written, since the pooled array can be
                            // longer.
                            await fs.WriteAsync(chunk.Data, 0, chunk.Length);
                            // The array goes back to the pool only after its bytes have been
                            // written.
                            s_RecorderBufferPool.Return(chunk.Data);

                            Log.Information("文件写入--- {bd} --- {d} --- length {m}", job.BusinessId, job.DeviceId,chunk.Length);


                        }
                    }


                    await fs.FlushAsync();

                }
                finally
                {
                    // The stream is disposed even if a write throws, and that exception then
                    // propagates to Task.WaitAll in BuildTasks.
                    await fs.DisposeAsync();
                }


            }
        }




    }

}
