// Stand-in, shared by the stand-ins for the two Windows capture devices (WaveInEvent and
// WasapiLoopbackCapture): it plays a WAV file where a device would record.
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace NAudio.Wave
{
    /// <summary>
    /// Raises DataAvailable with 100 ms of whole frames of the file once each 100 ms has passed,
    /// until the file ends.
    /// </summary>
    public abstract class StubCapture : IWaveIn
    {
        private readonly ManualResetEventSlim stopping = new ManualResetEventSlim();
        private WaveFileReader reader;
        private Thread thread;

        public WaveFormat WaveFormat { get; set; }
        public event EventHandler<WaveInEventArgs> DataAvailable;
        public event EventHandler<StoppedEventArgs> RecordingStopped;

        public abstract void StartRecording();

        /// <summary>
        /// The file that the environment variable names, or null when it is unset or missing.
        /// </summary>
        protected static string FindFile(string variable)
        {
            var path = Environment.GetEnvironmentVariable(variable);
            return File.Exists(path) ? path : null;
        }

        protected void Start(WaveFileReader fileReader)
        {
            reader = fileReader;
            stopping.Reset();
            thread = new Thread(Play) { IsBackground = true };
            thread.Start();
        }

        public void StopRecording()
        {
            stopping.Set();
            thread?.Join();
            thread = null;
        }

        public void Dispose()
        {
            StopRecording();
        }

        private void Play()
        {
            Exception error = null;
            try
            {
                var format = reader.WaveFormat;
                var buffer = new byte[format.AverageBytesPerSecond / 10 / format.BlockAlign * format.BlockAlign];
                var clock = Stopwatch.StartNew();
                var due = 0;
                int read;
                while ((read = reader.Read(buffer, 0, buffer.Length)) > 0)
                {
                    due += 100;
                    if (stopping.Wait(Math.Max(0, due - (int)clock.ElapsedMilliseconds)))
                    {
                        break;
                    }
                    DataAvailable?.Invoke(this, new WaveInEventArgs(buffer, read));
                }
                stopping.Wait();
            }
            catch (Exception e)
            {
                // As a device does, a failing handler ends the recording instead of the process.
                error = e;
            }
            reader.Dispose();
            RecordingStopped?.Invoke(this, new StoppedEventArgs(error));
        }
    }
}
