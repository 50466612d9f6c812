using System.IO;
using InterviewCopilot.Models;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace InterviewCopilot.Services;

/// <summary>
/// The audio the captions listen to: what the PC plays (WASAPI loopback) or the default microphone, as chosen by
/// <see cref="Input"/>, raised as chunks of 16 kHz mono 16-bit PCM, the format every recogniser here takes.
///
/// A device that fails is reported through <see cref="Problem"/> and opened again every few seconds, so a headset
/// plugged back in brings the audio back without a restart; the next chunk with sound tells the listeners it did.
/// </summary>
public sealed class LoopbackAudioCapture : IDisposable
{
    private const int SampleRate = 16000;

    // How often a failed device is opened again and a silent microphone is looked for.
    private static readonly TimeSpan CheckEvery = TimeSpan.FromSeconds(2);

    // A working microphone always hears the room, so this long without a sound means it is muted, blocked or gone.
    // The PC's own sound is different: WASAPI loopback delivers nothing while nothing plays, and that is normal.
    private static readonly TimeSpan MicrophoneSilentAfter = TimeSpan.FromSeconds(5);

    private const string SilentMicrophoneText =
        "The microphone has sent no sound for a few seconds. Check that it isn't muted and that Windows lets apps use it.";

    /// <summary>An open device with the conversion its chunks go through.</summary>
    private sealed record Opened(IWaveIn Device, AudioInput Input, BufferedWaveProvider Buffer, IWaveProvider Output);

    private readonly object _sync = new();
    private volatile Opened? _opened;
    private Timer? _check;
    private bool _running;
    private DateTime _lastSound;
    private string? _reported; // the problem last raised, cleared by the next chunk with sound

    public AudioInput Input { get; set; } = AudioInput.SystemAudio;

    public event Action<byte[]>? ChunkReady;
    public event Action<string>? Problem;

    /// <summary>Opens the device. A device that can't be opened is reported through Problem, never thrown.</summary>
    public void Start()
    {
        lock (_sync)
        {
            if (_running) return;
            _running = true;
            _reported = null;
            _check = new Timer(_ => Check(), null, CheckEvery, CheckEvery);
        }
        Open();
    }

    public void Stop()
    {
        Opened? opened;
        lock (_sync)
        {
            if (!_running) return;
            _running = false;
            _check?.Dispose();
            _check = null;
            opened = _opened;
            _opened = null;
        }
        // Outside the lock: stopping waits for the capture thread, which may be waiting for the lock.
        Close(opened?.Device);
    }

    public void Dispose() => Stop();

    private void Open()
    {
        string? problem = null;
        lock (_sync)
        {
            if (!_running || _opened is not null) return;
            var input = Input;
            IWaveIn? device = null;
            try
            {
                device = input == AudioInput.Microphone ? new WasapiCapture() : new WasapiLoopbackCapture();
                var format = device.WaveFormat.AsStandardWaveFormat();
                // Chunks are converted as they come: the buffer holds one chunk until it is read out again.
                var buffer = new BufferedWaveProvider(format) { DiscardOnBufferOverflow = true, ReadFully = false };
                ISampleProvider samples = buffer.ToSampleProvider();
                // Every channel weighs the same in the mono mix, so a voice panned to one side is still heard.
                if (format.Channels > 1)
                {
                    var mix = new float[format.Channels, 1];
                    for (var c = 0; c < format.Channels; c++) mix[c, 0] = 1f / format.Channels;
                    samples = new ChannelMixerSampleProvider(samples, mix);
                }
                if (format.SampleRate != SampleRate) samples = new WdlResamplingSampleProvider(samples, SampleRate);
                var opened = new Opened(device, input, buffer, samples.ToWaveProvider16());
                device.DataAvailable += (_, e) => OnData(opened, e);
                device.RecordingStopped += (_, e) => OnStopped(opened, e);
                _opened = opened;
                _lastSound = DateTime.UtcNow;
                device.StartRecording();
            }
            catch (Exception ex)
            {
                _opened = null;
                var failed = device;
                Task.Run(() => Close(failed));
                problem = DeviceText(input, ex.Message);
            }
        }
        if (problem is not null) Report(problem);
    }

    private void OnData(Opened opened, WaveInEventArgs e)
    {
        // Chunks of a device already closed are late: dropped.
        if (!ReferenceEquals(_opened, opened) || e.BytesRecorded <= 0) return;
        opened.Buffer.AddSamples(e.Buffer, 0, e.BytesRecorded);
        using var chunk = new MemoryStream();
        var block = new byte[8192];
        int read;
        while ((read = opened.Output.Read(block)) > 0) chunk.Write(block, 0, read);
        var bytes = chunk.ToArray();

        // Pure digital silence is not passed on, just as loopback sends nothing while nothing plays: the
        // listeners take a gap in the chunks as a pause (the recogniser closes the phrase, the cloud finalizes).
        if (bytes.AsSpan().IndexOfAnyExcept((byte)0) < 0) return;
        lock (_sync)
        {
            _lastSound = DateTime.UtcNow;
            _reported = null;
        }
        ChunkReady?.Invoke(bytes);
    }

    private void OnStopped(Opened opened, StoppedEventArgs e)
    {
        // A stop that Stop() asked for is no problem; a device that stops by itself is, and is opened again.
        lock (_sync)
        {
            if (!ReferenceEquals(_opened, opened)) return;
            _opened = null;
        }
        Task.Run(() => Close(opened.Device));
        Report(DeviceText(opened.Input, e.Exception?.Message ?? "it stopped by itself"));
    }

    private void Check()
    {
        bool reopen, silent;
        lock (_sync)
        {
            if (!_running) return;
            var opened = _opened;
            reopen = opened is null;
            silent = opened is { Input: AudioInput.Microphone } && DateTime.UtcNow - _lastSound >= MicrophoneSilentAfter;
        }
        if (reopen) Open();
        else if (silent) Report(SilentMicrophoneText);
    }

    /// <summary>Raises a problem once, not again on every retry, until sound has come in between.</summary>
    private void Report(string text)
    {
        lock (_sync)
        {
            if (!_running || _reported == text) return;
            _reported = text;
        }
        Problem?.Invoke(text);
    }

    private static string DeviceText(AudioInput input, string reason) =>
        (input == AudioInput.Microphone ? "The microphone can't be recorded: " : "The PC's sound can't be recorded: ")
        + reason.TrimEnd('.') + ". Trying again every few seconds.";

    private static void Close(IWaveIn? device)
    {
        if (device is null) return;
        try
        {
            device.StopRecording();
            device.Dispose();
        }
        catch (Exception)
        {
            // a device that is gone can fail to stop as well; there is nothing left to release
        }
    }
}
