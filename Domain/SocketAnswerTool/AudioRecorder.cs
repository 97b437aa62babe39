/*
 * Receives keypad audio callbacks and gathers each device's raw bytes into RecordingDataWrapper
 * entries, held in the job list cached under "audio_recording_job". Init runs first: it sets the
 * business id and creates Recordings/<businessId> under the working directory. For each device,
 * OnKeypadAudioStart must come before the other two callbacks. It finds or adds the entry for the
 * device and the business id, and stores the list in m_CacheMemoList. OnKeypadAudioContent and
 * OnKeypadAudioEnd read that list. Content appends copied chunks to the entry's queue, and End
 * sets MarkEnd.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Headphone.Application.SocketAnswerTool;
using Headphone.Infrastructure.SocketAnswerTool;
using Serilog;
using System.Collections.Concurrent;

namespace Headphone.Domain.SocketAnswerTool
{
    // 适配 硬件侧提供的读代码。
    public class AudioRecorder : IDisposable
    {
        /// <summary>
        /// Static, so one lock is shared by every recorder instance; it guards adds to the job list
        /// and writes to MarkEnd.
        /// </summary>
        static Object r_ListLock = new object();
        IMemoryCacheService r_MemoryCacheService;
        /// <summary>
        /// Null until OnKeypadAudioStart has run at least once.
        /// </summary>
        List<RecordingDataWrapper> m_CacheMemoList;

        ConcurrentDictionary<string, ConcurrentQueue<byte[]>> r_DataQueueDictionary = new ConcurrentDictionary<string, ConcurrentQueue<byte[]>>();

        public AudioRecorder(IMemoryCacheService memoryCacheService)
        {
            r_MemoryCacheService = memoryCacheService;
        }

        public void Init(string businessId)
        {
            CurrentBusinessId = businessId;
            // 创建目录 appRoot\Recordings
            AudioFolder = Path.Combine(Environment.CurrentDirectory, "Recordings");
            // 计算 根据 businessId生成的目录。
            BusinessFolder = Path.Combine(AudioFolder, CurrentBusinessId);
            Log.Information("CurrentBusinessId : {x}", CurrentBusinessId);
            Log.Information("AudioFolder : {x}", AudioFolder);
            Log.Information("BusinessFolder : {x}", BusinessFolder);
            if (!Directory.Exists(AudioFolder))
            {
                Directory.CreateDirectory(AudioFolder);
            }
            if (!Directory.Exists(BusinessFolder))
            {
                Directory.CreateDirectory(BusinessFolder);
            }
        }

        public string CurrentBusinessId { get; private set; }

        public string AudioFolder { get; private set; }

        public string BusinessFolder { get; private set; }

        internal void OnKeypadAudioStart(UInt16 ushDeviceId, UInt32 nSamplingRate, UInt16 nSamplingDigit, UInt16 nChannelNum)
        {
            // The cached job object is fetched on every start, so the list kept afterwards is
            // whatever the cache returns at that moment.
            var cacheMemoList = r_MemoryCacheService.Get<AudioRecordingJobMeta<RecordingDataWrapper>>("audio_recording_job").jobs;
            // Entries match on the device id as a decimal string and on the current business id. A
            // device already started under this id keeps its entry, including its first sampling
            // values. The same device under a new business id gets a new entry.
            var matchData = cacheMemoList.Find(v => (v.DeviceId == ushDeviceId.ToString()) && (v.BusinessId == CurrentBusinessId));
            if (matchData == null)
            {
                var newData = new RecordingDataWrapper(CurrentBusinessId, ushDeviceId.ToString(), BusinessFolder);
                newData.SamplingRate = nSamplingRate;
                newData.SamplingDigit = nSamplingDigit;
                newData.ChannelNum = nChannelNum;

                lock (r_ListLock)
                {
                    cacheMemoList.Add(newData);
                }
            }
            m_CacheMemoList = cacheMemoList;
        }

        internal unsafe void OnKeypadAudioContent(UInt16 ushDeviceId, IntPtr pAudioBuffer, int nLen)
        {
            // Each chunk repeats the same device-and-business lookup that Start used.
            var dataWrapper = m_CacheMemoList.Find(v => (v.DeviceId == ushDeviceId.ToString()) && (v.BusinessId == CurrentBusinessId));
            var DataObj = new byte[nLen];

            // The finally enqueues the array and adds nLen to Length even if the copy throws, in
            // which case the queued chunk is nLen zero bytes.
            try
            {
                var sourcePointerPtr = pAudioBuffer.ToPointer();
                fixed (byte* dest = DataObj)
                {
                    // Both the destination size and the byte count are nLen, so exactly nLen bytes
                    // are read from the native pointer.
                    System.Buffer.MemoryCopy(sourcePointerPtr, dest, DataObj.Length, nLen);
                }
            }
            finally
            {
                dataWrapper.DataQueue.Enqueue(DataObj);
                dataWrapper.Length += nLen;
            }
        }

        internal void OnKeypadAudioEnd(UInt16 ushDeviceId)
        {
            var dataWrapper = m_CacheMemoList.Find(v => (v.DeviceId == ushDeviceId.ToString()) && (v.BusinessId == CurrentBusinessId));
            // Only the flag changes; the queued chunks stay in the entry for whatever reads it.
            lock (r_ListLock)
            {
                dataWrapper.MarkEnd = true;
            }
            Log.Information("OnKeypadAudioEnd Update MarkEnd : {id}", ushDeviceId);
        }

        /// <summary>
        /// Recording state for one device and business id: audio chunks in arrival order in
        /// DataQueue, Length as the total bytes enqueued, and the sampling rate, sample size and
        /// channel count reported at start.
        /// </summary>
        public sealed class RecordingDataWrapper
        {
            public RecordingDataWrapper(string businessId, string deviceId, string businessFolder)
            {
                this.r_BusinessId = businessId;
                this.r_DeviceId = deviceId;
                this.r_BusinessFolder = businessFolder;
                DataQueue = new ConcurrentQueue<byte[]>();
            }

            string r_BusinessId;

            public string BusinessId => r_BusinessId;
            string r_DeviceId;
            public string DeviceId => r_DeviceId;
            string r_BusinessFolder;
            public string BusinessFolder => r_BusinessFolder;
            public bool MarkEnd { get; set; }
            public bool HandleEnd { get; set; }
            public int Length { get; set; }
            public int Position { get; set; }

            public UInt32 SamplingRate { get; set; }
            public UInt16 SamplingDigit { get; set; }
            public UInt16 ChannelNum { get; set; }


            public ConcurrentQueue<byte[]> DataQueue { get; private set; }

            public void Return(Byte[] buffer)
            {
            }
        }

        public void Dispose()
        {
        }
    }
}
