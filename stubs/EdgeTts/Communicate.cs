// STAND-IN for the NuGet package `EdgeTTS.DotNet` (not served here): the one member TtsService calls,
// `new Communicate(text, voice, rate).SaveAsync(path)`. The real package asks Microsoft Edge's online
// read-aloud service to speak the text into an MP3 file; that service cannot be reached here, so
// SaveAsync fails the way an unreachable service does, and TtsService falls back to SAPI / the beep.
namespace EdgeTTS.DotNet;

public sealed class Communicate
{
    private readonly string _text, _voice, _rate;

    public Communicate(string text, string voice, string rate)
    {
        _text = text ?? "";
        _voice = voice ?? "";
        _rate = rate ?? "";
    }

    public Task SaveAsync(string path) =>
        throw new System.Net.Http.HttpRequestException(
            $"Layanan Edge TTS tidak terjangkau (voice {_voice}, rate {_rate}, {_text.Length} huruf; tidak ditulis ke {path}).");
}
