// STAND-IN for the three types of the `NAudio` 2.2.1 umbrella package that the program uses
// (NAudio.dll: Mp3FileReader, AudioFileReader; NAudio.WinForms.dll: WaveOut). The umbrella cannot be
// restored here (its net472 group needs NAudio.WinForms, which is not served); NAudio.Core and
// NAudio.WinMM 2.2.1 are, and these classes only wire their parts together as the umbrella does:
// MP3 frames go through the ACM decompressor (msacm32.dll), playback through winmm.dll.
// Both are Windows DLLs: on Linux they throw DllNotFoundException, which the callers already catch.
using System.IO;

namespace NAudio.Wave;

/// <summary>MP3 reader with the Windows ACM frame decompressor (as NAudio's own Mp3FileReader).</summary>
public class Mp3FileReader : Mp3FileReaderBase
{
    public Mp3FileReader(string mp3FileName) : base(mp3FileName, wf => new AcmMp3FrameDecompressor(wf)) { }
    public Mp3FileReader(Stream inputStream) : base(inputStream, wf => new AcmMp3FrameDecompressor(wf)) { }
}

/// <summary>Audio file reader; the program only reads its MP3 voice cache with it.</summary>
public sealed class AudioFileReader : Mp3FileReader
{
    public AudioFileReader(string fileName) : base(fileName) { }
}

/// <summary>winmm wave-out player (NAudio.WinForms' WaveOut; the event-callback variant does the same work).</summary>
public sealed class WaveOut : WaveOutEvent { }
