using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using Xunit;

// Console, the working directory and the stand-ins' variables are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace AudioCapture.Tests
{
    /// <summary>
    /// Runs the program as a user does, in a temporary working directory, with the device stand-ins
    /// playing half a second of constant samples: 0.25 from the microphone, 0.5 from the speakers.
    /// </summary>
    public class RecordingTests : IDisposable
    {
        private const float Mic = 0.25f, Speakers = 0.5f;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own empty directory.
        /// </summary>
        private readonly string directory = Directory.CreateTempSubdirectory().FullName;
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly Keys keys = new Keys();

        public RecordingTests()
        {
            // The program writes Mic.wav, Speakers.wav and Mix.wav to the working directory, so
            // they land here.
            Directory.SetCurrentDirectory(directory);
            Console.SetIn(keys);
            Environment.SetEnvironmentVariable("STUB_MICROPHONE", WriteWav("mic.in", new WaveFormat(48000, 16, 2), 0.5, Mic, Mic));
            Environment.SetEnvironmentVariable("STUB_SPEAKERS", WriteWav("speakers.in", WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), 0.5, Speakers, Speakers));
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            // The working directory is restored first because a directory in use as the current
            // one may not be deleted.
            Directory.Delete(directory, true);
        }

        [Fact]
        public void StartPrintsUsageOnStandardErrorAndExitOrBadOptionEndsWithoutRecording()
        {
            var output = new StringWriter();
            var error = new StringWriter();
            var standardOutput = Console.Out;
            var standardError = Console.Error;
            Console.SetOut(output);
            Console.SetError(error);
            try
            {
                Assert.True(Run("-e").Wait(5000));
            }
            finally
            {
                Console.SetOut(standardOutput);
                Console.SetError(standardError);
            }
            Assert.Empty(output.ToString());
            Assert.Contains("--microphone", error.ToString());
            Assert.Contains("--speakers", error.ToString());

            Assert.True(Run("-m", "-s", "--no-such-option").Wait(5000));
            // "M*.wav" matches both Mic.wav and Mix.wav.
            Assert.Empty(Directory.GetFiles(directory, "M*.wav"));
        }

        [Fact]
        public void RecordsMicrophoneSpeakersAndMixToFiles()
        {
            Record(1000, "-m", "-s");

            var mic = Read("Mic.wav", out var micFormat);
            Assert.Equal(new WaveFormat(48000, 16, 2), micFormat);
            // The microphone is 16-bit, so 0.25 comes back only to within quantisation.
            Assert.All(mic, sample => Assert.Equal(Mic, sample, 0.001f));
            var speakers = Read("Speakers.wav", out var speakersFormat);
            Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), speakersFormat);
            // A float file is stored as is, so the speakers must come back exactly.
            Assert.All(speakers, sample => Assert.Equal(Speakers, sample));
            var mix = Read("Mix.wav", out var mixFormat);
            Assert.Equal(WaveFormat.CreateIeeeFloatWaveFormat(48000, 2), mixFormat);
            // The mix is float at the microphone's 48 kHz.
            AssertBody(Mic + Speakers, mix);
        }

        [Fact]
        public void StreamsMixToStandardOutputOnlyOnceReady()
        {
            var stream = new MemoryStream();
            var capture = new AudioCapture { Stream = stream, SampleRate = 48000, Bits = 16, Channels = 2, RecordMicrophone = true, RecordSpeakers = true };
            var recording = Task.Run(capture.StartRecording);
            Thread.Sleep(300);
            // Before IsReady, nothing may reach the stream, although both sources are already
            // playing.
            Assert.Equal(0, stream.Length);
            capture.IsReady = true;
            Thread.Sleep(700);
            capture.IsRecording = false;
            Assert.True(recording.Wait(5000));
            AssertBody(Mic + Speakers, Floats(stream.ToArray()));
        }

        [Fact]
        public void StopsAndReturnsAfterAStreamWriteFails()
        {
            var stream = new MemoryStream();
            stream.Close();
            var capture = new AudioCapture { Stream = stream, IsReady = true, SampleRate = 48000, Bits = 16, Channels = 2, RecordMicrophone = true, RecordSpeakers = true };
            // A write to a closed MemoryStream throws, and the recording must still end instead of
            // hanging.
            Assert.True(Task.Run(capture.StartRecording).Wait(5000));
        }

        [Fact]
        public void StreamsMixToTcpPortOnceReadyAndClosesOnSecondKey()
        {
            // Port 0 lets the system pick a free port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var main = Run("-p", ((IPEndPoint)listener.LocalEndpoint).Port.ToString(), "-m", "-s");
            using var client = listener.AcceptTcpClient();
            listener.Stop();
            // The first key makes the program ready to stream, and the second ends it.
            keys.Press();
            Thread.Sleep(1000);
            keys.Press();
            var received = new MemoryStream();
            // If the program never closes the connection, CopyTo fails after 5 s instead of
            // blocking the test.
            client.GetStream().ReadTimeout = 5000;
            client.GetStream().CopyTo(received);
            Assert.True(main.Wait(5000));
            AssertBody(Mic + Speakers, Floats(received.ToArray()));
        }

        [Fact]
        public void WithoutMicrophoneDeviceMixesSpeakersAlone()
        {
            Environment.SetEnvironmentVariable("STUB_MICROPHONE", null);
            Record(1000, "-m", "-s");
            Assert.False(File.Exists("Mic.wav"));
            AssertBody(Speakers, Read("Mix.wav", out _));
        }

        [Fact]
        public void MicrophoneAloneIsMixed()
        {
            Record(1000, "-m");
            AssertBody(Mic, Read("Mix.wav", out _));
        }

        [Fact]
        public void NothingToRecordReturnsAtOnceWritingNothing()
        {
            // With no source turned on, even the output paths given must not produce files.
            var capture = new AudioCapture { MicPath = "Mic.wav", SpeakersPath = "Speakers.wav", MixPath = "Mix.wav", IsReady = true };
            Assert.True(Task.Run(capture.StartRecording).Wait(5000));
            Assert.Empty(Directory.GetFiles(directory, "*.wav"));
        }

        [Fact]
        public void ResamplesSpeakersToTheMixRate()
        {
            Record(1000, "-s", "-r", "48000");
            // Audio that arrives before the recording has started is dropped, so the mix is
            // measured against what Speakers.wav got.
            var speakers = Read("Speakers.wav", out _).Length / 2;
            // 44.1 kHz to 48 kHz scales the count by 480/441, so 44100 samples become 48000; 100
            // samples of slack covers the resampler's ends.
            Assert.InRange(Read("Mix.wav", out _).Length / 2, speakers * 480 / 441 - 100, speakers * 480 / 441 + 100);
        }

        [Fact]
        public void DropsSpeakerChannelsAboveTheMixChannels()
        {
            Environment.SetEnvironmentVariable("STUB_SPEAKERS", WriteWav("speakers.in", WaveFormat.CreateIeeeFloatWaveFormat(44100, 4), 0.5, 0.1f, 0.2f, 0.3f, 0.4f));
            Record(1000, "-s", "-c", "2");
            var mix = Read("Mix.wav", out _);
            // Even samples are channel 0 and odd ones channel 1; channels 2 and 3 (0.3, 0.4) must
            // be gone.
            AssertBody(0.1f, mix.Where((_, i) => i % 2 == 0).ToArray());
            AssertBody(0.2f, mix.Where((_, i) => i % 2 == 1).ToArray());
        }

        [Theory]
        [InlineData(1)]
        [InlineData(2)]
        public void MixesA32BitFloatMicrophone(int channels)
        {
            // Long enough for reads of part frames to show; speakers at the mix rate keep the
            // frames that the resampler inserts out of the body.
            Environment.SetEnvironmentVariable("STUB_MICROPHONE", WriteWav("mic.in", WaveFormat.CreateIeeeFloatWaveFormat(48000, channels), 1.5, Enumerable.Repeat(Mic, channels).ToArray()));
            Environment.SetEnvironmentVariable("STUB_SPEAKERS", WriteWav("speakers.in", WaveFormat.CreateIeeeFloatWaveFormat(48000, channels), 1.5, Enumerable.Repeat(Speakers, channels).ToArray()));
            Record(2000, "-m", "-s", "-b", "32", "-c", channels.ToString());
            AssertBody(Mic + Speakers, Read("Mix.wav", out _));
        }

        [Fact]
        public void MovesUpASilentMicrophoneOnceSpeakersLeadBySecond()
        {
            // Zero seconds of microphone audio means the microphone never delivers data.
            Environment.SetEnvironmentVariable("STUB_MICROPHONE", WriteWav("mic.in", new WaveFormat(48000, 16, 2), 0));
            Environment.SetEnvironmentVariable("STUB_SPEAKERS", WriteWav("speakers.in", WaveFormat.CreateIeeeFloatWaveFormat(44100, 2), 2, Speakers, Speakers));
            var stream = new MemoryStream();
            var capture = new AudioCapture { Stream = stream, IsReady = true, SampleRate = 48000, Bits = 16, Channels = 2, RecordMicrophone = true, RecordSpeakers = true };
            var recording = Task.Run(capture.StartRecording);
            // The speakers play for 2 s, so data within 1.9 s shows the mix went on without
            // waiting for the microphone.
            var writtenWhileRecording = SpinWait.SpinUntil(() => stream.Length > 0, 1900);
            capture.IsRecording = false;
            Assert.True(recording.Wait(5000));
            Assert.True(writtenWhileRecording);
        }

        /// <summary>
        /// Runs the program in file mode and presses a key once the inputs have played.
        /// </summary>
        private void Record(int milliseconds, params string[] args)
        {
            var main = Run(args);
            // Sleep longer than the inputs play (0.5 s by default) so they have ended before the
            // key stops the recording.
            Thread.Sleep(milliseconds);
            keys.Press();
            Assert.True(main.Wait(5000));
        }

        private static Task Run(params string[] args)
        {
            return Task.Run(() => Program.Main(args));
        }

        private string WriteWav(string name, WaveFormat format, double seconds, params float[] frame)
        {
            var path = Path.Combine(directory, name);
            using var writer = new WaveFileWriter(path, format);
            // Frames, not samples: 48000 × 0.5 writes 24000 frames, each with one value for each
            // channel.
            for (var i = 0; i < format.SampleRate * seconds; i++)
            {
                foreach (var sample in frame)
                {
                    // WriteSample converts the float to the file's bit depth.
                    writer.WriteSample(sample);
                }
            }
            return path;
        }

        private static float[] Read(string path, out WaveFormat format)
        {
            using var reader = new WaveFileReader(path);
            format = reader.WaveFormat;
            // SampleCount counts frames, so it is multiplied by the channels to size a buffer of
            // samples.
            var samples = new float[reader.SampleCount * format.Channels];
            Assert.Equal(samples.Length, reader.ToSampleProvider().Read(samples, 0, samples.Length));
            return samples;
        }

        private static float[] Floats(byte[] bytes)
        {
            var samples = new float[bytes.Length / 4];
            // The bytes are taken as floats in machine order, and a trailing part float is dropped
            // by the division by 4.
            System.Buffer.BlockCopy(bytes, 0, samples, 0, samples.Length * 4);
            return samples;
        }

        /// <summary>
        /// The speakers' resampler and the start of each side may shift a few frames at the ends.
        /// </summary>
        private static void AssertBody(float expected, float[] mix)
        {
            // 9600 samples are 0.1 s of 48 kHz stereo.
            Assert.True(mix.Length > 9600, $"only {mix.Length} samples");
            // Only the middle half is checked, skipping a quarter at each end.
            Assert.All(mix.Skip(mix.Length / 4).Take(mix.Length / 2), sample => Assert.Equal(expected, sample, 0.001f));
        }

        /// <summary>
        /// Console input whose Read returns a key press only when the test presses it.
        /// </summary>
        private class Keys : TextReader
        {
            private readonly SemaphoreSlim presses = new SemaphoreSlim(0);

            public void Press()
            {
                presses.Release();
            }

            public override int Read()
            {
                // After 20 s without a press, a newline is returned anyway so a program waiting on
                // a key cannot hang the run.
                presses.Wait(TimeSpan.FromSeconds(20));
                return '\n';
            }
        }
    }
}
