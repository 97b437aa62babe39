/*
 * Captures the audio the machine is playing as 16 kHz, 16-bit mono PCM and streams it in 50 ms
 * chunks through SocketAnswerTool.SendPcmData. Capture callbacks write into a CircularBuffer. Once
 * r_Delay milliseconds of audio have arrived, they set r_ReadyToSendEvent, which releases the
 * consumer task started by Open. On Windows 7 the source is a WaveIn device named CABLE Output;
 * elsewhere it is a WASAPI loopback capture of the chosen render endpoint. Open subscribes the
 * capture events and starts a consumer under a fresh token; Close unsubscribes, stops capture and
 * cancels that token.
 */
using Headphone.Infrastructure.SocketAnswerTool;

using NAudio.CoreAudioApi;
using NAudio.Utils;
using NAudio.Wave;

using Serilog;

using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Headphone.Domain.SocketAnswerTool
{
    /// <summary>
    /// 在 Windows 7 中使用 WaveIn 捕获 CABLE Output 设备的录音数据，其他系统使用 WASAPI 环回捕获
    /// 只适合 Windows 7+
    /// 提供了通用的采集音频数据的方法
    /// </summary>

    public class DefaultHeadphoneAudioPlayer
    {
        /// <summary>
        /// Start delay in milliseconds. At 32 bytes per millisecond, the default of 150 means
        /// sending waits until more than 4800 bytes have been captured.
        /// </summary>
        readonly int r_Delay;
        bool m_IsWindows7;
        bool m_HasCheckVersionOS;
        readonly WaveFormat r_TargetFormat = new WaveFormat(16000, 16, 1);
        readonly WasapiLoopbackCapture r_CaptureDevice;
        readonly WaveInEvent r_WaveInEvent;
        /// <summary>
        /// 640000 bytes holds 20 s of audio at 32000 bytes per second.
        /// </summary>
        readonly CircularBuffer r_CircularBuffer = new CircularBuffer(640000);
        readonly AutoResetEvent r_ReadyToSendEvent = new AutoResetEvent(false);

        bool m_Playing;
        readonly MMDeviceEnumerator r_DeviceEnumerator;
        readonly int r_SendBufferMS = 50;
        private static readonly ArrayPool<byte> s_BufferPool = ArrayPool<byte>.Shared;
        static object r_CircularBufferRWLock = new object();
        private CancellationTokenSource m_CancellationTokenSource;
        /// <summary>
        /// Bytes counted toward the start delay; set to -1 once the delay is reached and the
        /// consumer has been signalled.
        /// </summary>
        int m_CaptureLength = 0;
        /// <summary>
        /// Time of the consumer loop's previous pass, used only to log gaps.
        /// </summary>
        private DateTime m_WatchDT2 = System.DateTime.Now;

        public DefaultHeadphoneAudioPlayer(int selectedDeviceId, int delay = 150)
        {
            /*
             *  启动后，每50ms 发送一次数据。
             *  先延时150ms再发送
             */


            r_Delay = delay;
            r_DeviceEnumerator = new MMDeviceEnumerator();

            // The endpoint is looked up before either branch, so an out-of-range selectedDeviceId
            // throws even on Windows 7, where the endpoint is not used.
            var device = r_DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active)[selectedDeviceId];

            if (IsWindows7)
            {

                // 查找 CABLE Output 录音设备的索引
                int cableIndex = -1;
                // The loop does not stop at a match, so the last device whose product name
                // contains CABLE Output is the one used.
                for (int i = 0; i < WaveInEvent.DeviceCount; i++)
                {
                    var cap = WaveInEvent.GetCapabilities(i);
                    Log.Information("{i}: {c}", i, cap.ProductName);

                    if (cap.ProductName.IndexOf("CABLE Output", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        cableIndex = i;
                    }
                }

                if (cableIndex == -1)
                {
                    Log.Information("❌ 未找到 CABLE Output 设备，请确认已安装 VB-Audio Virtual Cable 并启用录音设备！");
                    // Without the device there is nothing to capture, so no player is made.
                    throw new InvalidOperationException("未找到 CABLE Output 设备");
                }
                else
                {
                    Log.Information(("✅ 找到 CABLE Output 设备索引: " + cableIndex));
                }

                r_WaveInEvent = new WaveInEvent
                {
                    DeviceNumber = cableIndex,
                    WaveFormat = r_TargetFormat
                };

            }
            else
            {
                // The loopback capture is set to the target format, the one the delay and send
                // sizes in bytes assume.
                r_CaptureDevice = new WasapiLoopbackCapture(device);
                r_CaptureDevice.WaveFormat = r_TargetFormat;
                r_CaptureDevice.ShareMode = AudioClientShareMode.Shared;
            }
            m_CancellationTokenSource = new CancellationTokenSource();
        }

        private bool IsWindows7
        {
            get
            {
                // The OS version is read and logged only once and cached for later calls; Windows
                // 7 reports major 6, minor 1.
                if (!m_HasCheckVersionOS)
                {
                    var os = System.Environment.OSVersion.Version;
                    Serilog.Log.Information("默认音频采集设备检测到当前的系统版本是: {v} ",os);
                    m_IsWindows7 = os.Major == 6 && os.Minor == 1;
                    Serilog.Log.Information("是否是Windows 7 : {f} ", m_IsWindows7);
                    m_HasCheckVersionOS = true;
                }
                return m_IsWindows7;
            }
        }

        public List<MMDevice> GetOutputDevices()
        {
            return r_DeviceEnumerator.EnumerateAudioEndPoints(DataFlow.Render, DeviceState.Active).ToList();
        }

        /// <summary>
        ///  启动音频捕获
        /// </summary>
        public void Open()
        {
            // A second Open while capturing does nothing.
            if (m_Playing)
            {
                return;
            }
            m_Playing = true;
            // Each Open captures its start delay again under a token of its own.
            m_CancellationTokenSource = new CancellationTokenSource();
            // Resetting the counter applies the start delay again for this session.
            m_CaptureLength = 0;
            var token = m_CancellationTokenSource.Token;

            // The consumer is queued before capture starts. The auto-reset event stays set until a
            // waiter takes it, so the signal is kept even if the task starts late.
            Task.Run(() => ConsumePCMDataAsync(token), token);

            Headphone.Infrastructure.SocketAnswerTool.SocketAnswerTool.StartAllDevicesAudioContent();

            if (IsWindows7)
            {
                // Handlers are added here and removed in Close, so open and close in turn leave a
                // single subscription per session.
                r_WaveInEvent.DataAvailable += CaptureDevice_DataAvailable;
                r_WaveInEvent.RecordingStopped += CaptureDevice_RecordingStopped;
                r_WaveInEvent.StartRecording();
            }
            else
            {
                r_CaptureDevice.DataAvailable += CaptureDevice_DataAvailable;
                r_CaptureDevice.RecordingStopped += CaptureDevice_RecordingStopped;
                r_CaptureDevice.StartRecording();
            }
        }

        /// <summary>
        /// 关闭音频设备
        /// </summary>
        public void Close()
        {
            // Close on a stopped player does nothing, which also keeps the error path from closing
            // twice.
            if (!m_Playing)
            {
                return;
            }
            m_Playing = false;

            Headphone.Infrastructure.SocketAnswerTool.SocketAnswerTool.StopAllDevicesAudioContent();
            if (IsWindows7)
            {
                r_WaveInEvent.StopRecording();

                if (r_WaveInEvent != null)
                {
                    r_WaveInEvent.DataAvailable -= CaptureDevice_DataAvailable;
                    r_WaveInEvent.RecordingStopped -= CaptureDevice_RecordingStopped;
                }
            }
            else
            {
                r_CaptureDevice.StopRecording();

                if (r_CaptureDevice != null)
                {
                    r_CaptureDevice.DataAvailable -= CaptureDevice_DataAvailable;
                    r_CaptureDevice.RecordingStopped -= CaptureDevice_RecordingStopped;
                }
            }

            // Open makes a new token source, so the player can be opened again.
            m_CancellationTokenSource.Cancel();
        }

        ///客户端采集的音频数据(变长数据),缓存到数据缓冲区，积累到足够的延时数据后使用事件变量通知发送数据
        private void CaptureDevice_DataAvailable(object sender, WaveInEventArgs e)
        {
            // Each chunk is buffered before the handler returns, in capture order and before the
            // device reuses e.Buffer.
            CaptureRawAudioData(e.Buffer, e.BytesRecorded).Wait();//缓存数据到发送队列
        }

        /// <summary>
        /// 缓存采集到的数据。
        /// </summary>
        /// <param name="rawCaptureData"></param>
        /// <param name="length"></param>
        private async Task CaptureRawAudioData(byte[] rawCaptureData, int length)
        {
            // Empty callbacks are ignored before any counting.
            if (length == 0)
            {
                return;
            }
            if (-1 != m_CaptureLength)
            {
                Log.Information("-----------length -> {c}", length);
                // The first chunk of a session is dropped, not buffered, unless its length is a
                // whole number of milliseconds, that is, a multiple of 32 bytes.
                if (m_CaptureLength == 0)
                {
                    if (length % 32 != 0)
                    {
                        return;
                    }
                }
                m_CaptureLength += length;
                // Example: with the default 150 ms delay, two 3200-byte chunks reach 6400, which
                // exceeds 4800, so the event is set on the second chunk. The counter then stays at
                // -1 for the rest of the session.
                if (m_CaptureLength > r_Delay * 32)
                {
                    r_ReadyToSendEvent.Set();
                    m_CaptureLength = -1;
                }
            }
            // Chunks are buffered whether or not the delay has been reached, so the consumer
            // starts with the audio gathered during the delay.
            r_CircularBuffer.Write(rawCaptureData, 0, length);
        }

        /// <summary>
        /// 消费并发送数据
        /// 以数据流的方式不断发送数据
        /// </summary>
        private async Task ConsumePCMDataAsync(CancellationToken token)
        {
            // 阻塞到缓冲区收到了足够的延时数据; a Close before that ends the wait too.
            WaitHandle.WaitAny([r_ReadyToSendEvent, token.WaitHandle]);
            Log.Information("--------------------- r_CircularBuffer.Count -> {l}", r_CircularBuffer.Count);

            // 50 ms at 32 bytes per millisecond is 1600 bytes per send.
            int bufferSize = r_SendBufferMS * 32;
            byte[] buffer = new byte[bufferSize];
            while (!token.IsCancellationRequested)
            {
                // Passes more than 50 ms apart are only logged; the timing is not adjusted.
                var ms = (DateTime.Now - m_WatchDT2).TotalMilliseconds;
                m_WatchDT2 = DateTime.Now;
                if (ms > r_SendBufferMS)
                {
                    Log.Information("ConsumePCMDataAsync -> while ->  {i}", ms);
                }
                // Sends are made only in full 1600-byte chunks; a shorter remainder waits for more
                // capture.
                if (r_CircularBuffer.Count >= bufferSize)
                {
                    var length = r_CircularBuffer.Read(buffer, 0, buffer.Length);
                    Headphone.Infrastructure.SocketAnswerTool.SocketAnswerTool.SendPcmData(buffer, length);//发送音频数据

                    // After a send the loop sleeps 30 ms rather than 50. With data queued it can
                    // send 50 ms of audio about every 30 ms and drain a backlog faster than real
                    // time; with too little data it polls every millisecond.
                    Thread.Sleep((int)(r_SendBufferMS * 0.6));
                }
                else
                {
                    Thread.Sleep(1);
                }
            }
        }

        private void CaptureDevice_RecordingStopped(object sender, StoppedEventArgs e)
        {
            // Only a stop with an error closes the player; a stop without an exception is left
            // alone.
            if (e.Exception != null)
            {
                Console.WriteLine("Recording stopped with error: " + e.Exception.Message);
                Close();
            }
        }

    }
}
