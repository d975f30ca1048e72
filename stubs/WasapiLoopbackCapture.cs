// Stand-in for the Windows speakers' loopback (NAudio's WASAPI WasapiLoopbackCapture): it plays
// the WAV file that STUB_SPEAKERS names, in that file's format.
using System;

namespace NAudio.Wave
{
    public class WasapiLoopbackCapture : StubCapture
    {
        private readonly WaveFileReader reader;

        public WasapiLoopbackCapture()
        {
            var path = FindFile("STUB_SPEAKERS")
                ?? throw new InvalidOperationException("No speakers device: STUB_SPEAKERS names no WAV file");
            reader = new WaveFileReader(path);
            WaveFormat = reader.WaveFormat;
        }

        public override void StartRecording()
        {
            Start(reader);
        }
    }
}
