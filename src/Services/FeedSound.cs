using System.IO;
using System.Media;
using System.Text;

namespace EvsaZo.Services;

/// <summary>
/// Los pitidos de la cinta de carrera, sintetizados en el ordenador.
/// Dos tonos ascendentes cuando el mensaje implica al usuario; una nota
/// más grave en los demás.
/// </summary>
public static class FeedSound
{
    private const int Rate = 44100;
    /// <summary>
    /// One cached player per (mine, volume) pair, so each distinct tone is synthesized only once.
    /// </summary>
    private static readonly Dictionary<(bool Mine, int Volume), SoundPlayer> Players = [];

    /// <summary>
    /// Reproduce el tono propio o el ajeno al volumen indicado (0-100).
    /// Cada combinación se genera una vez y se reutiliza.
    /// </summary>
    public static void Play(bool mine, int volume)
    {
        try
        {
            // The volume is clamped before it becomes part of the key, so 150 and 100 share the
            // same cached player.
            var key = (mine, Math.Clamp(volume, 0, 100));
            if (!Players.TryGetValue(key, out var player))
            {
                var frequencies = mine ? new[] { 880d, 1318.5 } : new[] { 784d };
                var bytes = Build(frequencies, key.Item2 / 100d);
                player = new SoundPlayer(new MemoryStream(bytes));
                player.Load();
                Players[key] = player;
            }

            player.Play();
        }
        catch (Exception ex)
        {
            AppLogger.Log($"[Feed] No se ha podido reproducir el sonido: {ex.Message}");
        }
    }

    /// <summary>Un WAV mono de 16 bits, con las notas una tras otra.</summary>
    public static byte[] Build(IReadOnlyList<double> notes, double volume)
    {
        const double NoteSeconds = 0.07;
        // At 44100 Hz, 0.07 s gives 3087 samples per note, so the two-note tone is 6174 samples
        // long.
        var samplesPerNote = (int)(Rate * NoteSeconds);
        var pcm = new short[samplesPerNote * notes.Count];

        for (int n = 0; n < notes.Count; n++)
        {
            for (int i = 0; i < samplesPerNote; i++)
            {
                // Ataque corto y decaimiento exponencial: no hay ruido ni clic final.
                double envelope = Math.Min(1, i / (Rate * 0.005)) * Math.Exp(-5.0 * i / samplesPerNote);
                // The 0.35 factor keeps the peak well under full scale, so the cast to short never
                // overflows.
                double wave = Math.Sin(2 * Math.PI * notes[n] * i / Rate) * envelope * volume * 0.35;
                pcm[n * samplesPerNote + i] = (short)(wave * short.MaxValue);
            }
        }

        using var memory = new MemoryStream();
        using var writer = new BinaryWriter(memory);
        int dataSize = pcm.Length * 2;
        writer.Write(Encoding.ASCII.GetBytes("RIFF"));
        // The RIFF size counts everything after this field: the 36 header bytes that follow plus
        // the PCM data.
        writer.Write(36 + dataSize);
        writer.Write(Encoding.ASCII.GetBytes("WAVE"));
        writer.Write(Encoding.ASCII.GetBytes("fmt "));
        // 16 is the size of the PCM fmt chunk.
        writer.Write(16);
        writer.Write((short)1);         // PCM
        writer.Write((short)1);         // mono
        writer.Write(Rate);
        writer.Write(Rate * 2);         // bytes por segundo
        writer.Write((short)2);         // bytes por muestra
        writer.Write((short)16);        // bits por muestra
        writer.Write(Encoding.ASCII.GetBytes("data"));
        writer.Write(dataSize);
        foreach (var sample in pcm)
            writer.Write(sample);

        writer.Flush();
        return memory.ToArray();
    }
}
