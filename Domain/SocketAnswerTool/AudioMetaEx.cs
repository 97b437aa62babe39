/*
 * Extension methods that decode an AudioMeta's source file into raw 16 kHz, 16-bit mono PCM, cut
 * time ranges out of those bytes, and write them back out as a WAV file. ConvertToPcm fills data
 * and sets load_completed, trying a cache file named by GenGUID first. Save writes nothing until
 * load_completed is set. Cut assumes data already holds PCM in that format.
 */
using System;
using System.IO;
using Headphone.Application.SocketAnswerTool;
using Matrix.Sugar;
using NAudio.Wave;

namespace Headphone.Domain.SocketAnswerTool
{
    public static class AudioMetaEx
    {
        // 剪切 裁切 PCM 的数据
        public static byte[] Cut(this AudioMeta instance, int timeStart, int timeEnd)
        {
            if (timeStart < 0)
            {
                throw new ArgumentException("开始时间不能为负数", nameof(timeStart));
            }
            if (timeEnd < timeStart)
            {
                throw new ArgumentException("结束时间必须大于或等于开始时间", nameof(timeEnd));
            }

            // 16000 samples per second at 2 bytes each in one channel is 32000 bytes per second,
            // which is 32 per millisecond, the format ConvertToPcm produces.
            int BytesPerMillisecond = 32;
            int startIndex = timeStart * BytesPerMillisecond;
            // Example: timeStart 100 and timeEnd 250 start the copy at byte 3200 and take 8000 -
            // 3200 = 4800 bytes.
            int length = timeEnd * BytesPerMillisecond - startIndex;

            byte[] cutData = new byte[length];
            Buffer.BlockCopy(instance.data, startIndex, cutData, 0, cutData.Length);
            return cutData;
        }

        public static void ConvertToPcm(this AudioMeta instance)
        {
            string GUID = instance.GenGUID();
            var cacheFilePath = Path.Combine(Environment.CurrentDirectory, $"Cache/PCM/{GUID}");
            // A cached file skips decoding: its bytes become data as they are, with no format
            // check, and uri is not read.
            if (File.Exists(cacheFilePath))
            {
                instance.data = File.ReadAllBytes(cacheFilePath);
                instance.cache_file = cacheFilePath;
                instance.load_completed = true;

                return;
            }

            var inputFilePath = instance.uri;
            if (String.IsNullOrEmpty(inputFilePath))
            {
                throw new ArgumentException("inputFilePath参数为空"); // 如果路径为空，抛出异常
            }
            if (!File.Exists(inputFilePath))
            {
                throw new ArgumentException("inputFilePath路径不存在"); // 如果文件不存在，抛出异常
            }

            byte[] pcmData = null;
            // AudioFileReader decodes to its own format, and the resampler converts that stream to
            // the target format as it is read.
            using (var reader = new AudioFileReader(inputFilePath))
            {
                // 创建目标 PCM 格式 (16kHz, 16bit, Mono)
                var targetFormat = new WaveFormat(16000, 16, 1);
                using (var resampler = new MediaFoundationResampler(reader, targetFormat))
                {
                    resampler.ResamplerQuality = 60; // 设置高质量转换 (0-60)
                    // 分配缓冲区来缓存转换后的PCM数据
                    pcmData = new byte[reader.Length * targetFormat.AverageBytesPerSecond / reader.WaveFormat.AverageBytesPerSecond];
                    int validLength = 0;
                    int dataRemain = pcmData.Length;
                    int segment = 4096;
                    // Reads in 4096-byte steps until the estimate is filled or the resampler
                    // returns 0, then trims the array to the bytes actually produced.
                    while (dataRemain > 0)
                    {
                        int take = Math.Min(segment, dataRemain);
                        int read = resampler.Read(pcmData, validLength, take);
                        if (read == 0) break;
                        validLength += read;
                        dataRemain -= read;
                    }
                    Array.Resize(ref pcmData, validLength);
                }
            }

            // Unlike the cache path, this path leaves cache_file unchanged.
            instance.data = pcmData;
            instance.load_completed = true;
        }

        public static void Save(this AudioMeta instance)
        {
            if (!instance.load_completed)
                return;

            string GUID = instance.GenGUID();

            string cacheFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache");
            string cacheFolder_PCM = Path.Combine(cacheFolder, "PCM");

            if (!Directory.Exists(cacheFolder))
            {
                Directory.CreateDirectory(cacheFolder);
            }

            if (!Directory.Exists(cacheFolder_PCM))
            {
                Directory.CreateDirectory(cacheFolder_PCM);
            }

            // The file goes under the application base directory as the GUID plus .wav, with the
            // same 16 kHz 16-bit mono header the conversion targets.
            var cacheFilePath = Path.Combine(cacheFolder_PCM, GUID + ".wav");

            // 将数据写入文件
            using (var writer = new WaveFileWriter(cacheFilePath, new WaveFormat(16000, 16, 1)))
            {
                // The WAV header's size fields are completed when the writer is disposed at the
                // end of this block.
                writer.Write(instance.data, 0, instance.data.Length);
                instance.cache_file = cacheFilePath;
            }

        }

        /// <summary>
        /// The key comes only from uri, so instances with the same uri share cache files.
        /// </summary>
        public static string GenGUID(this AudioMeta instance)
        {
            return GUIDEx.ToHash(instance.uri);
        }
    }
}
