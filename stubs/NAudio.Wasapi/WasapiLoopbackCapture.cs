// Stand-in for NAudio.Wasapi's WasapiLoopbackCapture (what the PC plays), used off Windows: the same played
// WAV file as the microphone stand-in (see WasapiCapture.cs).
using NAudio.CoreAudioApi;

namespace NAudio.Wave;

public class WasapiLoopbackCapture : WasapiCapture
{
}
