// Stand-ins for NAudio.Wasapi's loopback capture and Media Foundation resampler, which need COM and so
// run on Windows only. The capture records what the stand-in speakers play, which is silence; the
// resampler hands on to NAudio.Core's WDL resampler.
using NAudio.CoreAudioApi;
using NAudio.Wave.SampleProviders;

namespace NAudio.Wave;

public class WasapiLoopbackCapture
{
    volatile bool m_Recording;

    public WasapiLoopbackCapture(MMDevice captureDevice) { }

    public WaveFormat WaveFormat { get; set; } = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);

    public AudioClientShareMode ShareMode { get; set; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;

    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        m_Recording = true;
        var thread = new Thread(() =>
        {
            while (m_Recording)
            {
                var buffer = new byte[WaveFormat.AverageBytesPerSecond / 100];
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, buffer.Length));
                Thread.Sleep(10);
            }
            RecordingStopped?.Invoke(this, new StoppedEventArgs());
        }) { IsBackground = true };
        thread.Start();
    }

    public void StopRecording()
    {
        m_Recording = false;
    }
}

public class MediaFoundationResampler : IDisposable
{
    readonly IWaveProvider r_Output;

    public MediaFoundationResampler(IWaveProvider sourceProvider, WaveFormat outputFormat)
    {
        var mono = sourceProvider.ToSampleProvider().ToMono();
        r_Output = new WdlResamplingSampleProvider(mono, outputFormat.SampleRate).ToWaveProvider16();
    }

    public int ResamplerQuality { get; set; }

    public int Read(byte[] buffer, int offset, int count)
    {
        return r_Output.Read(buffer, offset, count);
    }

    public void Dispose() { }
}
