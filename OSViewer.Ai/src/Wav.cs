/*
 * Encodes 16-bit mono PCM samples as a complete WAV file in memory: a 44-byte header followed by
 * each sample in little-endian order.
 */
using System.Buffers.Binary;

namespace OSViewer.Ai;

/// <summary>Encodes chunks as WAV, which both speech-to-text endpoints accept directly.</summary>
public static class Wav
{
    public static byte[] Of(ReadOnlySpan<short> samples, int sampleRate = SpeechChunker.SampleRate)
    {
        var dataSize = samples.Length * 2;
        var wav = new byte[44 + dataSize];
        var span = wav.AsSpan();
        "RIFF"u8.CopyTo(span);
        // The RIFF size counts everything after its first 8 bytes, which is 36 header bytes plus
        // the data; for 16000 samples that is 36 + 32000 = 32036.
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], 36 + dataSize);
        "WAVE"u8.CopyTo(span[8..]);
        "fmt "u8.CopyTo(span[12..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[16..], 16); // fmt chunk size
        BinaryPrimitives.WriteInt16LittleEndian(span[20..], 1); // PCM
        BinaryPrimitives.WriteInt16LittleEndian(span[22..], 1); // mono
        BinaryPrimitives.WriteInt32LittleEndian(span[24..], sampleRate);
        // Byte rate is the sample rate times 2 bytes per mono 16-bit sample, so 16000 Hz gives
        // 32000.
        BinaryPrimitives.WriteInt32LittleEndian(span[28..], sampleRate * 2); // byte rate
        BinaryPrimitives.WriteInt16LittleEndian(span[32..], 2); // block align
        BinaryPrimitives.WriteInt16LittleEndian(span[34..], 16); // bits per sample
        "data"u8.CopyTo(span[36..]);
        BinaryPrimitives.WriteInt32LittleEndian(span[40..], dataSize);
        for (var i = 0; i < samples.Length; i++)
            BinaryPrimitives.WriteInt16LittleEndian(span[(44 + i * 2)..], samples[i]);
        return wav;
    }
}
