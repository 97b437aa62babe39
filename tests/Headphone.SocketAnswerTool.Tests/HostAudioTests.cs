/*
 * Tests host audio streaming, the player and the audio file helpers, checking SDK calls through
 * the lines the fixture logs. Each test notes the log count first and reads only later lines,
 * because every test in the collection shares the log. The streaming tests wait on those lines
 * rather than on fixed delays.
 */
using Headphone.Application.SocketAnswerTool;
using Headphone.Domain.SocketAnswerTool;
using Headphone.Infrastructure.SocketAnswerTool;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using Xunit;

namespace Headphone.SocketAnswerTool.Tests;

[Collection("SDK")]
public class HostAudioTests(HeadphoneFixture fixture)
{
    [Fact]
    public async Task HostSoundStreamsIn1600ByteChunksBetweenContentStartAndStop()
    {
        var service = fixture.Service;
        Assert.Equal(["Stand-in speakers (silence)"], service.GetAudioEndPoints());
        Assert.Equal("Stand-in speakers (silence)", service.GetDefaultAudioEndPoint());
        var cache = fixture.Provider.GetRequiredService<IMemoryCacheService>();
        // The output device id and delay go into the shared cache before the host audio is opened.
        cache.Set("host-sound-output-device-id", 0);
        cache.Set("host-sound-output-device-delay", 150);
        // Closing before any open must fail.
        await Assert.ThrowsAnyAsync<Exception>(service.CloseHostAudio);

        var mark = fixture.Log.Count;
        await service.OpenHostAudio();
        Assert.True(service.IsStreamAudio);
        Assert.True(service.IsWorking());
        // A second open while streaming must fail too.
        await Assert.ThrowsAnyAsync<Exception>(service.OpenHostAudio);
        HeadphoneFixture.Until(() => fixture.LogSince(mark).Count(line => line.StartsWith("SendPcmData")) >= 5);
        await service.CloseHostAudio();
        Assert.False(service.IsStreamAudio);
        Assert.False(service.IsWorking());

        // Lets the stop settle before the lines are read; the 5 to 25 range below leaves room for
        // timing.
        Thread.Sleep(200);
        var lines = fixture.LogSince(mark).ToList();
        var start = lines.IndexOf("StartAudioContent(ids=[0], selected=1)");
        var stop = lines.IndexOf("StopAudioContent(ids=[0], selected=1)");
        Assert.InRange(lines.Skip(start).Take(stop - start).Count(line => line == "SendPcmData(bytes=1600)"), 5, 25);
        Assert.All(lines.Where(line => line.StartsWith("SendPcmData")), line => Assert.Equal("SendPcmData(bytes=1600)", line));
        // After a further wait the log must not have grown, showing that no chunks are sent after
        // the stop.
        Thread.Sleep(200);
        Assert.Equal(lines.Count, fixture.LogSince(mark).Length);
    }

    [Fact]
    public void PlayerStreamsAgainWhenOpenedAfterClose()
    {
        var player = new DefaultHeadphoneAudioPlayer(0);
        // The second round proves that Close leaves the player able to stream again.
        for (var round = 0; round < 2; round++)
        {
            var mark = fixture.Log.Count;
            player.Open();
            HeadphoneFixture.Until(() => fixture.LogSince(mark).Contains("SendPcmData(bytes=1600)"));
            player.Close();
        }
    }

    [Fact]
    public void AudioFileBecomes16kMonoPcmThatSavesAndCuts()
    {
        var uri = Path.Combine(Path.GetTempPath(), $"{Guid.NewGuid():N}.wav");
        using (var writer = new WaveFileWriter(uri, new WaveFormat(44100, 16, 2)))
        {
            for (var i = 0; i < 44100; i++)
            {
                var sample = (short)(8000 * Math.Sin(2 * Math.PI * 440 * i / 44100));
                writer.WriteSample(sample / 32768f);
                writer.WriteSample(sample / 32768f);
            }
        }
        var audio = new AudioMeta { uri = uri };
        audio.ConvertToPcm();

        Assert.True(audio.load_completed);
        // At 16 kHz, 16-bit mono, one second is 32000 bytes; up to 4096 bytes may be missing at
        // the end.
        Assert.InRange(audio.data.Length, 32000 - 4096, 32000);
        Assert.Contains(audio.data, b => b != 0);
        // Cut takes milliseconds at 32 bytes each: 100 ms starts at byte 3200 and 250 ms ends at
        // byte 8000.
        Assert.Equal(audio.data[3200..8000], audio.Cut(100, 250));
        Assert.Equal(audio.GenGUID(), new AudioMeta { uri = uri }.GenGUID());
        Assert.NotEqual(audio.GenGUID(), new AudioMeta { uri = uri + "x" }.GenGUID());

        audio.Save();
        Assert.Equal(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Cache", "PCM", audio.GenGUID() + ".wav"), audio.cache_file);
        using var saved = new WaveFileReader(audio.cache_file);
        Assert.Equal((16000, 16, 1, (long)audio.data.Length), (saved.WaveFormat.SampleRate, saved.WaveFormat.BitsPerSample, saved.WaveFormat.Channels, saved.Length));
    }

    [Fact]
    public void AudioHelpersRefuseBadInput()
    {
        // Empty and missing paths, a negative start and an end before the start are all refused
        // with ArgumentException.
        Assert.Throws<ArgumentException>(() => new AudioMeta { uri = "" }.ConvertToPcm());
        Assert.Throws<ArgumentException>(() => new AudioMeta { uri = "/no/such/file.wav" }.ConvertToPcm());
        var audio = new AudioMeta { data = new byte[3200] };
        Assert.Throws<ArgumentException>(() => audio.Cut(-1, 10));
        Assert.Throws<ArgumentException>(() => audio.Cut(20, 10));
    }
}
