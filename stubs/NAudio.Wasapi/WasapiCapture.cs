// Stand-in for NAudio.Wasapi's capture classes (the Windows audio device: the default microphone, and the
// loopback of what the PC plays), used off Windows. The device's sound is the WAV file that the environment
// variable INTERVIEWCOPILOT_AUDIO_WAV names, played once at its own pace and in its own format, after which the
// device stays open and quiet. With no file named, or one that can't be read, the device fails the way the
// real one reports it: RecordingStopped with the exception.
using NAudio.Wave;

namespace NAudio.CoreAudioApi;

public class WasapiCapture : IWaveIn
{
    /// <summary>The environment variable naming the WAV file the device plays.</summary>
    public const string WavVariable = "INTERVIEWCOPILOT_AUDIO_WAV";

    private readonly string? _path = Environment.GetEnvironmentVariable(WavVariable);
    private Thread? _thread;
    private volatile bool _stopping;

    public WasapiCapture()
    {
        // The device's format is the file's; without one, the usual shared-mode mix format.
        try
        {
            using var reader = new WaveFileReader(_path!);
            WaveFormat = reader.WaveFormat;
        }
        catch (Exception)
        {
            WaveFormat = WaveFormat.CreateIeeeFloatWaveFormat(48000, 2);
        }
    }

    public WaveFormat WaveFormat { get; set; }

    public event EventHandler<WaveInEventArgs>? DataAvailable;
    public event EventHandler<StoppedEventArgs>? RecordingStopped;

    public void StartRecording()
    {
        _stopping = false;
        _thread = new Thread(Play) { IsBackground = true, Name = "audio device stand-in" };
        _thread.Start();
    }

    public void StopRecording() => _stopping = true;

    public void Dispose()
    {
        StopRecording();
        var thread = _thread;
        if (thread is not null && thread != Thread.CurrentThread) thread.Join();
    }

    private void Play()
    {
        Exception? failure = null;
        try
        {
            if (string.IsNullOrWhiteSpace(_path))
                throw new IOException($"No audio device (set {WavVariable} to a WAV file to play as its sound).");
            using var reader = new WaveFileReader(_path);
            var format = reader.WaveFormat;
            // 50 ms packets, whole frames, each followed by its own length of time, as a device hears them: a
            // stall delays what comes next but never bunches it up, so a pause in the sound stays a pause.
            var buffer = new byte[Math.Max(format.BlockAlign, format.AverageBytesPerSecond / 20 / format.BlockAlign * format.BlockAlign)];
            int read;
            while (!_stopping && (read = reader.Read(buffer, 0, buffer.Length)) > 0)
            {
                DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                Thread.Sleep(TimeSpan.FromSeconds(read / (double)format.AverageBytesPerSecond));
            }
            while (!_stopping) Thread.Sleep(20);
        }
        catch (Exception ex)
        {
            failure = ex;
        }
        _thread = null;
        RecordingStopped?.Invoke(this, new StoppedEventArgs(failure));
    }
}
