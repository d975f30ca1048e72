using System;
using System.Diagnostics;
using NAudio.Utils;

namespace NAudio.Wave
{
    /// <summary>
    /// Converts 32 bit byte array audio supplied as bytes to 32 bit floating point suitable for
    /// pushing to the soundcard, optionally adjusting volume
    /// </summary>
    public class Wave32ToFloatProvider : IWaveProvider
    {
        private IWaveProvider sourceProvider;
        private readonly WaveFormat waveFormat;
        private static object lockObject = new object();
        private volatile float volume;
        private byte[] sourceBuffer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceProvider">
        /// The source provider containing the 32 bit audio to convert to float.
        /// </param>
        public Wave32ToFloatProvider(IWaveProvider sourceProvider)
        {
            // Output is always IEEE float with the source's sample rate and channels.
            this.waveFormat = WaveFormat.CreateIeeeFloatWaveFormat(sourceProvider.WaveFormat.SampleRate, sourceProvider.WaveFormat.Channels);
            this.sourceProvider = sourceProvider;
            volume = 1.0f;
        }

        /// <summary>
        /// Reads bytes from this wave stream
        /// </summary>
        /// <param name="destBuffer">The destination buffer</param>
        /// <param name="offset">Offset into the destination buffer</param>
        /// <param name="numBytes">Number of bytes read</param>
        /// <returns>Count of bytes written</returns>
        public int Read(byte[] destBuffer, int offset, int numBytes)
        {
            int samplesWritten = 0;
            if (sourceProvider.WaveFormat.BitsPerSample == 16)
            {
                // 16-bit source: every 2 source bytes become one 4-byte float, so half as many
                // bytes are requested as the caller wants.
                int numSourceBytes = numBytes / 2;
                sourceBuffer = BufferHelpers.Ensure(sourceBuffer, numSourceBytes);
                int sourceBytesRead = sourceProvider.Read(sourceBuffer, 0, numSourceBytes);
                var sourceProviderBuffer = new WaveBuffer(sourceBuffer);
                var destinationProviderBuffer = new WaveBuffer(destBuffer);
                // Sample count comes from bytes actually read, so a short read yields a shorter
                // result.
                int sourceSamples = sourceBytesRead / 2;
                int destOffset = offset / 4;
                for (int sample = 0; sample < sourceSamples; sample++)
                {
                    // Divides by 32768 so a 16-bit sample lands in [-1, 1); for example -32768
                    // gives -1.0 and 16384 gives 0.5.
                    destinationProviderBuffer.FloatBuffer[destOffset++] = (sourceProviderBuffer.ShortBuffer[sample] / 32768f) * volume;
                }
                // Returns bytes written, four per sample; 100 source bytes read give 50 samples
                // and 200 bytes.
                return sourceSamples * 4;
            }
            else
            {
                // The lock object is static, so this path is serialised across all instances, not
                // just this one.
                lock (lockObject)
                {
                    Debug.WriteLine("HUE HUE");
                    int numSourceBytes = numBytes;
                    sourceBuffer = BufferHelpers.Ensure(sourceBuffer, numSourceBytes);
                    int sourceSamples = sourceProvider.Read(sourceBuffer, 0, numSourceBytes) / 4;
                    Debug.WriteLine("HUE HUE " + sourceSamples);
                    var sourceProviderBuffer = new WaveBuffer(sourceBuffer);
                    var destinationProviderBuffer = new WaveBuffer(destBuffer);
                    // Writes one float for each 32-bit sample read.
                    samplesWritten = sourceSamples;
                    int destOffset = offset / 4;

                    var intBuffer = sourceProviderBuffer.IntBuffer;
                    var floatBuffer = destinationProviderBuffer.FloatBuffer;

                    Debug.WriteLine("Source buffer " + sourceProviderBuffer.IntBuffer.Length);
                    Debug.WriteLine("Dest buffer " + destinationProviderBuffer.FloatBuffer.Length);

                    for (int sample = 0; sample < samplesWritten; sample++)
                    {
                        // Dividing by 2^31 maps the full Int32 range to [-1, 1); Int32.MinValue
                        // gives exactly -1.0.
                        float sample32 = intBuffer[sample] / (Int32.MaxValue + 1f);
                        floatBuffer[destOffset++] = sample32 * volume;
                    }
                }
                return samplesWritten * 4;
            }
        }

        /// <summary>
        /// WaveFormat
        /// </summary>
        public WaveFormat WaveFormat
        {
            get { return waveFormat; }
        }

        /// <summary>
        /// Volume of this channel.
        /// </summary>
        public float Volume
        {
            get { return volume; }
            set { volume = value; }
        }
    }
}
