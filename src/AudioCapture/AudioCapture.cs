/*
 * Captures the microphone through WaveInEvent and the speaker output through WASAPI loopback,
 * converts each to IEEE float at the output rate, and sums both into one shared byte buffer that
 * is written to Stream or to the mix file. Each capture callback writes its raw bytes to a
 * per-source file when no Stream is set, queues them in a BufferedWaveProvider, and calls
 * Resample. Resample pulls float data through a lazily built provider chain, drops extra channels
 * and hands the result to Mix. Mix adds the samples at that source's own position and writes only
 * the span both sources have reached, then shifts it off. StartRecording blocks until IsRecording
 * is cleared, then stops both captures and flushes the rest with StopMix.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using System.Threading;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace AudioCapture
{
    public class AudioCapture
    {
        #region Prop

        /// <summary>
        /// Path of the raw microphone file, used only when Stream is null.
        /// </summary>
        public string MicPath { get; set; }
        public IWaveIn MicWaveIn { get; set; }
        /// <summary>
        /// Starts true and is cleared when opening the microphone throws an MmException; after that
        /// the mic is not stopped, and Mix treats it as absent.
        /// </summary>
        public bool HasMicrophone { get; set; }
        public string SpeakersPath { get; set; }
        public IWaveIn SpeakersWaveIn { get; set; }
        /// <summary>
        /// Destination of the mixed output; while it is non-null the three file writers are never
        /// created.
        /// </summary>
        public Stream Stream { get; set; }
        /// <summary>
        /// Loop flag for StartRecording; captured data is ignored while it is false, and a failed
        /// stream write in Mix clears it.
        /// </summary>
        public bool IsRecording { get; set; }
        /// <summary>
        /// While false, Mix still advances and discards mixed data but writes nothing, so both
        /// sources stay aligned.
        /// </summary>
        public bool IsReady { get; set; }
        public string MixPath { get; set; }
        /// <summary>
        /// A non-zero value makes StartRecording connect to this port on the loopback address and
        /// use the socket stream as Stream.
        /// </summary>
        public int Port { get; set; }
        /// <summary>
        /// IEEE float at SampleRate and Channels, set by StartRecording; Buffer holds samples in
        /// this format.
        /// </summary>
        public WaveFormat OutFormat { get; set; }
        public int SampleRate { get; set; }
        /// <summary>
        /// Microphone sample size: 32 opens the device as IEEE float, and any other value opens it
        /// as PCM of that size.
        /// </summary>
        public int Bits { get; set; }
        public int Channels { get; set; }
        public bool RecordMicrophone { get; set; }
        public bool RecordSpeakers { get; set; }
        public bool RecordBoth => RecordMicrophone && RecordSpeakers;

        /// <summary>
        /// Created on first use, only when no Stream is set, and records the microphone's raw bytes
        /// in the device's own format.
        /// </summary>
        private WaveFileWriter MicFileWriter
        {
            get
            {
                if (Stream == null && _micFileWriter == null && MicWaveIn != null)
                {
                    _micFileWriter = new WaveFileWriter(MicPath, MicWaveIn.WaveFormat);
                    Console.Error.WriteLine("Write to file: {0}", Path.GetFullPath(MicPath));
                }
                return _micFileWriter;
            }
        }
        /// <summary>
        /// Queue between the microphone callback and Resample, holding up to five minutes; Resample
        /// reads from it after each add.
        /// </summary>
        private BufferedWaveProvider MicProvider
        {
            get
            {
                if (_micProvider == null && MicWaveIn != null)
                {
                    _micProvider = new BufferedWaveProvider(MicWaveIn.WaveFormat)
                    {
                        DiscardOnBufferOverflow = false,
                        BufferDuration = TimeSpan.FromMinutes(5),
                    };
                }
                return _micProvider;
            }
        }
        /// <summary>
        /// Same as MicFileWriter, for the loopback capture's raw bytes.
        /// </summary>
        private WaveFileWriter SpeakersFileWriter
        {
            get
            {
                if (Stream == null && _speakersFileWriter == null && SpeakersWaveIn != null)
                {
                    _speakersFileWriter = new WaveFileWriter(SpeakersPath, SpeakersWaveIn.WaveFormat);
                    Console.Error.WriteLine("Write to file: {0}", Path.GetFullPath(SpeakersPath));
                }
                return _speakersFileWriter;
            }
        }
        private BufferedWaveProvider SpeakersProvider
        {
            get
            {
                if (_speakersProvider == null && SpeakersWaveIn != null)
                {
                    _speakersProvider = new BufferedWaveProvider(SpeakersWaveIn.WaveFormat)
                    {
                        DiscardOnBufferOverflow = false,
                        BufferDuration = TimeSpan.FromMinutes(5),
                    };
                }
                return _speakersProvider;
            }
        }
        /// <summary>
        /// Writes the mixed float output in OutFormat; it stays null until StartRecording sets
        /// OutFormat and while Stream is set.
        /// </summary>
        private WaveFileWriter MixFileWriter
        {
            get
            {
                if (Stream == null && _mixFileWriter == null && OutFormat != null)
                {
                    _mixFileWriter = new WaveFileWriter(MixPath, OutFormat);
                }
                return _mixFileWriter;
            }
        }
        /// <summary>
        /// Shared mix buffer of float samples in OutFormat; both sources add their samples into it
        /// from offset zero upward.
        /// </summary>
        private byte[] Buffer { get; set; }
        /// <summary>
        /// Byte offsets in Buffer where the next microphone and speaker data are added; the smaller
        /// one marks how much both sources have filled.
        /// </summary>
        private int MicPosition { get; set; }
        private int SpeakersPosition { get; set; }

        /// <summary>
        /// Converts microphone data to IEEE float without changing its rate, which StartRecording
        /// already set to the output rate; 32-bit float input is first cut to 16-bit PCM by
        /// Wave32To16Provider and then turned back into float.
        /// </summary>
        private IWaveProvider MicResampler
        {
            get
            {
                if (_micResampler == null && MicProvider != null)
                {
                    if (MicProvider.WaveFormat.BitsPerSample == 32)
                    {
                        _micResampler = new Wave16ToFloatProvider(new Wave32To16Provider(MicProvider));
                    }
                    else
                    {
                        _micResampler = new Wave16ToFloatProvider(MicProvider);
                    }
                }
                return _micResampler;
            }
        }
        /// <summary>
        /// Converts the loopback data to float samples resampled to OutFormat's rate; the channel
        /// count stays that of the speakers.
        /// </summary>
        private WdlResamplingSampleProvider SpeakersResampler
        {
            get
            {
                if (_speakersResampler == null && SpeakersProvider != null)
                {
                    _speakersResampler = new WdlResamplingSampleProvider(SpeakersProvider.ToSampleProvider(), OutFormat.SampleRate);
                }
                return _speakersResampler;
            }
        }
        /// <summary>
        /// Turns the resampled samples back into bytes, so Resample can read them the same way as
        /// the microphone chain.
        /// </summary>
        private SampleToWaveProvider SampleToWaveProvider
        {
            get
            {
                if (_sampleToWaveProvider == null && SpeakersResampler != null)
                {
                    _sampleToWaveProvider = new SampleToWaveProvider(SpeakersResampler);
                }
                return _sampleToWaveProvider;
            }
        }
        /// <summary>
        /// One second of speaker output in bytes, taken after resampling, and zero when speakers
        /// are not recorded; for 48000 Hz stereo float it is 48000 * 2 * 4 = 384000.
        /// </summary>
        private int MaxNullPosition
        {
            get
            {
                if (!_maxNullPosition.HasValue && SampleToWaveProvider != null)
                {
                    _maxNullPosition = SampleToWaveProvider.WaveFormat.AverageBytesPerSecond;
                }
                return _maxNullPosition ?? 0;
            }
        }

        #endregion

        #region Fields

        /// <summary>
        /// Backing fields for the lazy properties above; each is assigned only in its getter, once,
        /// while it is still null.
        /// </summary>
        private WaveFileWriter _micFileWriter;
        private BufferedWaveProvider _micProvider;
        private IWaveProvider _micResampler;
        private WdlResamplingSampleProvider _speakersResampler;
        private WaveFileWriter _speakersFileWriter;
        private BufferedWaveProvider _speakersProvider;
        private WaveFileWriter _mixFileWriter;
        private SampleToWaveProvider _sampleToWaveProvider;
        private int? _maxNullPosition;

        #endregion

        #region Constructors

        /// <summary>
        /// At 48000 Hz stereo float the buffer holds about 54 seconds (20971520 / 384000), and both
        /// positions must stay below its length.
        /// </summary>
        public AudioCapture()
        {
            Buffer = new byte[20971520]; //20MB buffer
            HasMicrophone = true;
        }

        #endregion

        #region Methods

        public void StartRecording()
        {
            try
            {
                // A port of 0 leaves Stream as the caller set it; a failed connect is only logged,
                // and recording continues.
                if (Port != 0)
                {
                    var tcpClient = new TcpClient();
                    tcpClient.Client.Connect("127.0.0.1", Port);
                    Stream = tcpClient.GetStream();
                }
            }
            catch (Exception exception)
            {
                Console.Error.WriteLine(exception);
            }
            // The mix and the microphone's rate and channels all follow this float format.
            OutFormat = WaveFormat.CreateIeeeFloatWaveFormat(SampleRate, Channels);

            if (RecordMicrophone)
            {
                Console.Error.WriteLine("Record microphone");
                try
                {
                    // The microphone is opened at the output rate and channels with the requested
                    // bit depth: IEEE float for 32, which Wave32To16Provider takes, else PCM.
                    MicWaveIn = new WaveInEvent
                    {
                        WaveFormat = Bits == 32
                            ? WaveFormat.CreateIeeeFloatWaveFormat(OutFormat.SampleRate, OutFormat.Channels)
                            : new WaveFormat(OutFormat.SampleRate, Bits, OutFormat.Channels)
                    };
                    MicWaveIn.DataAvailable += captureMic_DataAvailable;
                    MicWaveIn.StartRecording();
                }
                catch (NAudio.MmException e)
                {
                    // Later steps skip stopping the mic, and Mix treats it as absent.
                    HasMicrophone = false;
                    Console.Error.WriteLine("Can't find microphone: "+e.Message);
                }
                Console.Error.WriteLine("WaveIn: {0} {1} {2}", MicWaveIn.WaveFormat.SampleRate, MicWaveIn.WaveFormat.Channels, MicWaveIn.WaveFormat.BitsPerSample);
            }

            if (RecordSpeakers)
            {
                Console.Error.WriteLine("Record speakers");
                // Loopback capture records what the default output device plays, in that device's
                // format, which can differ from OutFormat in rate and channels.
                SpeakersWaveIn = new WasapiLoopbackCapture();
                SpeakersWaveIn.DataAvailable += captureSpeakers_DataAvailable;
                SpeakersWaveIn.StartRecording();
                Console.Error.WriteLine("WASAPI: {0} {1} {2}", SpeakersWaveIn.WaveFormat.SampleRate, SpeakersWaveIn.WaveFormat.Channels, SpeakersWaveIn.WaveFormat.BitsPerSample);
            }

            // With neither source selected, it returns without the wait loop and without calling
            // StopMix.
            if (!RecordMicrophone && !RecordSpeakers)
            {
                Console.Error.WriteLine("Nothing to record");
                return;
            }

            IsRecording = true;
            Console.Error.WriteLine("Output format: {0} {1} {2}", OutFormat.SampleRate, OutFormat.Channels, OutFormat.BitsPerSample);
            // Blocks the calling thread until another thread, or a failed write in Mix, clears
            // IsRecording.
            while (IsRecording)
            {
                Thread.Sleep(100);
            }

            Console.Error.WriteLine("Stopping recording");

            // Captures stop before StopMix, so the flushed data is final; callbacks that still
            // arrive are ignored because IsRecording is already false.
            if (HasMicrophone && RecordMicrophone)
            {
                Stop(MicWaveIn, MicFileWriter);
            }
            if (RecordSpeakers)
            {
                Stop(SpeakersWaveIn, SpeakersFileWriter);
            }
            StopMix();

            Console.Error.WriteLine("Stopped recording");
        }

        /// <summary>
        /// Stops a capture and logs any failure, then disposes its raw file writer anyway; in file
        /// mode, passing MicFileWriter creates the file here if no data had arrived yet.
        /// </summary>
        private static void Stop(IWaveIn waveIn, IDisposable writer)
        {
            try
            {
                waveIn?.StopRecording();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            writer?.Dispose();
        }

        /// <summary>
        /// For each captured block, the raw bytes go to the mic file in file mode and then into the
        /// queue, and Resample converts and mixes what is queued.
        /// </summary>
        private void captureMic_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded > 0 && IsRecording)
            {
                MicFileWriter?.Write(e.Buffer, 0, e.BytesRecorded);
                MicProvider.AddSamples(e.Buffer, 0, e.BytesRecorded);
                Resample(MicResampler, MicProvider, true);
            }
        }

        /// <summary>
        /// Same path as the microphone, except that it reads through SampleToWaveProvider, so the
        /// data is resampled to the output rate first.
        /// </summary>
        private void captureSpeakers_DataAvailable(object sender, WaveInEventArgs e)
        {
            if (e.BytesRecorded > 0 && IsRecording)
            {
                SpeakersFileWriter?.Write(e.Buffer, 0, e.BytesRecorded);
                SpeakersProvider.AddSamples(e.Buffer, 0, e.BytesRecorded);
                Resample(SampleToWaveProvider, SpeakersProvider, false);
            }
        }

        /// <summary>
        /// Synchronized on this instance, as Mix is, so that a microphone callback and a speaker
        /// callback never interleave their reads, sums and position updates.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Resample(IWaveProvider resampler, BufferedWaveProvider provider, bool isMic)
        {
            // Sizes the read from the buffered duration, so it covers what is queued converted to
            // the resampler's byte rate, in whole frames.
            var size = (int)(provider.BufferedDuration.TotalSeconds * resampler.WaveFormat.AverageBytesPerSecond);
            size -= size % resampler.WaveFormat.BlockAlign;
            var buffer = new byte[size];
            var bytesRead = resampler.Read(buffer, 0, buffer.Length);
            if (bytesRead > 0)
            {
                // When the source has more channels than the output, only the first
                // OutFormat.Channels samples of each frame are kept. For example, 3200 bytes of
                // 8-channel float are 100 frames of 32 bytes, which become 800 bytes holding
                // channels 0 and 1.
                if (resampler.WaveFormat.Channels > OutFormat.Channels)
                {
                    var destBuffer = new byte[bytesRead / (resampler.WaveFormat.Channels / OutFormat.Channels)];
                    var destPosition = 0;
                    var bytesPerSample = resampler.WaveFormat.BitsPerSample / 8;
                    for (int sourcePosition = 0; sourcePosition < bytesRead; sourcePosition += bytesPerSample * resampler.WaveFormat.Channels)
                    {
                        // Restarts at the beginning of each source frame, so the inner loops copy
                        // the leading channels byte by byte.
                        var framePosition = 0;
                        for (int channel = 0; channel < OutFormat.Channels; channel++)
                        {
                            for (int b = 0; b < bytesPerSample; b++)
                            {
                                destBuffer[destPosition++] = buffer[sourcePosition + framePosition++];
                            }
                        }
                    }
                    Mix(destBuffer, destBuffer.Length, isMic);
                }
                else
                {
                    Mix(buffer, bytesRead, isMic);
                }
            }
        }

        /// <summary>
        /// Adds the samples at the calling source's own position, so each source fills Buffer on
        /// its own and their overlapping spans are summed.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private void Mix(byte[] data, int bytesRead, bool isMic)
        {
            if (!isMic)
            {
                Sum32BitAudio(Buffer, SpeakersPosition, data, bytesRead);
                SpeakersPosition += bytesRead;
            }
            else
            {
                Sum32BitAudio(Buffer, MicPosition, data, bytesRead);
                MicPosition += bytesRead;
            }

            // When one source has produced nothing and the other is past MaxNullPosition, the
            // silent source jumps there, and that span is written with the other source alone. For
            // example, with 48000 Hz stereo speakers and no mic data, the mic position becomes
            // 384000.
            if (MicPosition == 0 && SpeakersPosition > MaxNullPosition)
            {
                MicPosition = MaxNullPosition;
            }
            else if (SpeakersPosition == 0 && MicPosition > MaxNullPosition)
            {
                SpeakersPosition = MaxNullPosition;
            }

            // With only one active source, the other position mirrors it, so the minimum below
            // equals the active source's data.
            if (!HasMicrophone || !RecordMicrophone)
            {
                MicPosition = SpeakersPosition;
            }

            if (!RecordSpeakers)
            {
                SpeakersPosition = MicPosition;
            }

            // Only the span both sources have reached is written. For example, speakers at 9600
            // and mic at 3840 write 3840 bytes and leave the speakers at 5760 and the mic at 0.
            if (SpeakersPosition > 0 && MicPosition > 0)
            {
                var toWrite = Math.Min(SpeakersPosition, MicPosition);

                // Before ready, the span is still shifted out below, so it is dropped and not kept
                // for later.
                if (IsReady)
                {
                    MixFileWriter?.Write(Buffer, 0, toWrite);
                    MixFileWriter?.Flush();
                    try
                    {
                        Stream?.Write(Buffer, 0, toWrite);
                        Stream?.Flush();
                    }
                    catch(Exception e)
                    {
                        Console.Error.WriteLine(e.Message + " " + e.StackTrace);
                        // Ends the wait loop in StartRecording, which then stops the captures.
                        IsRecording = false;
                    }
                }
                // Moves the unwritten bytes to the front; Array.Copy handles the overlapping
                // source and destination correctly.
                Array.Copy(Buffer, toWrite, Buffer, 0, Buffer.Length - toWrite);

                SpeakersPosition -= toWrite;
                MicPosition -= toWrite;
            }
        }

        /// <summary>
        /// Writes up to the larger position, so data that only one source reached is also emitted,
        /// whatever IsReady is, and then closes the stream and the mix file.
        /// </summary>
        private void StopMix()
        {
            var toWrite = Math.Max(SpeakersPosition, MicPosition);
            MixFileWriter?.Write(Buffer, 0, toWrite);

            if (Stream != null)
            {
                try
                {
                    Stream.Write(Buffer, 0, toWrite);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e.Message + " " + e.StackTrace);
                }
                Stream.Close();
            }
            MixFileWriter?.Dispose();
        }

        /// <summary>
        /// Treats both arrays as 32-bit floats and adds bytesRead / 4 source samples into
        /// destBuffer from byte offset on; offset must index an existing byte and sourceBuffer must
        /// be non-empty, because both are indexed before pinning.
        /// </summary>
        private static unsafe void Sum32BitAudio(byte[] destBuffer, int offset, byte[] sourceBuffer, int bytesRead)
        {
            fixed (byte* pDestBuffer = &destBuffer[offset], pSourceBuffer = &sourceBuffer[0])
            {
                var pfDestBuffer = (float*)pDestBuffer;
                var pfSourceBuffer = (float*)pSourceBuffer;

                var cnt = (bytesRead / 4);
                for (int i = 0; i < cnt; i++)
                {
                    pfDestBuffer[i] += pfSourceBuffer[i];
                }
            }
        }

        #endregion
    }
}
