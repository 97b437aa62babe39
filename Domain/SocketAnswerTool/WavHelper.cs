using System.Text;

namespace Headphone.Domain.SocketAnswerTool;

public static class WavHelper
{
    /// <summary>
    /// The canonical 44-byte PCM WAV header with empty sizes: the RIFF size at offset 4 and the data
    /// size at offset 40 are written once the length is known.
    /// </summary>
    public static byte[] BuildHeader(uint sampleRate, ushort bitsPerSample, ushort channels)
    {
        var blockAlign = (ushort)(channels * bitsPerSample / 8);
        using var stream = new MemoryStream(44);
        using var writer = new BinaryWriter(stream, Encoding.ASCII);
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        writer.Write(0u);
        writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
        writer.Write(16u);
        writer.Write((ushort)1);
        writer.Write(channels);
        writer.Write(sampleRate);
        writer.Write(sampleRate * blockAlign);
        writer.Write(blockAlign);
        writer.Write(bitsPerSample);
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(0u);
        return stream.ToArray();
    }
}
