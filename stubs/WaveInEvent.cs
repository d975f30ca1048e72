// Stand-in for the Windows microphone (NAudio's winmm WaveInEvent): it plays the WAV file that
// STUB_MICROPHONE names, which must be in the format that the caller asks for.
namespace NAudio.Wave
{
    public class WaveInEvent : StubCapture
    {
        public override void StartRecording()
        {
            var path = FindFile("STUB_MICROPHONE");
            if (path == null)
            {
                throw new MmException(MmResult.BadDeviceId, "waveInOpen");
            }
            var reader = new WaveFileReader(path);
            var format = reader.WaveFormat;
            if (format.Encoding != WaveFormat.Encoding || format.SampleRate != WaveFormat.SampleRate
                || format.BitsPerSample != WaveFormat.BitsPerSample || format.Channels != WaveFormat.Channels)
            {
                reader.Dispose();
                throw new MmException(MmResult.WaveBadFormat, "waveInOpen");
            }
            Start(reader);
        }
    }
}
