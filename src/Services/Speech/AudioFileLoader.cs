namespace Scribe0_WinUI_App.Services.Speech;

using System.IO;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

/// <summary>
/// Reads an audio file of any format the import dialog offers into the 16 kHz mono samples the
/// speech engine takes.
/// </summary>
public static class AudioFileLoader
{
    public const int TargetSampleRate = 16000;

    /// <summary>
    /// WAV and AIFF are read by NAudio directly; the compressed formats (mp3, m4a, aac, wma, flac)
    /// go through Media Foundation, which only Windows has. The audio is resampled first, since
    /// the resampler keeps every channel, and then the channels are averaged.
    /// </summary>
    public static float[] LoadMono16k(string path)
    {
        using WaveStream reader = Path.GetExtension(path).ToLowerInvariant() switch
        {
            ".wav" => new WaveFileReader(path),
            ".aiff" or ".aif" => new AiffFileReader(path),
            _ => new MediaFoundationReader(path)
        };

        ISampleProvider source = reader.ToSampleProvider();
        if (source.WaveFormat.SampleRate != TargetSampleRate)
        {
            source = new WdlResamplingSampleProvider(source, TargetSampleRate);
        }

        var channels = source.WaveFormat.Channels;
        var mono = new List<float>();
        var buffer = new float[TargetSampleRate * channels];
        int read;
        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
        {
            for (var frame = 0; frame + channels <= read; frame += channels)
            {
                float sum = 0;
                for (var c = 0; c < channels; c++)
                {
                    sum += buffer[frame + c];
                }
                mono.Add(sum / channels);
            }
        }

        return mono.ToArray();
    }
}
