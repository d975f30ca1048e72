using System;

namespace NAudio.Wave
{
    /// <summary>
    /// Converts IEEE float to 16 bit PCM
    /// </summary>
    public class Wave32To16Provider : IWaveProvider
    {
        private IWaveProvider sourceProvider;
        private readonly WaveFormat waveFormat;
        private static object lockObject = new object();
        private volatile float volume;
        private byte[] sourceBuffer;

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="sourceProvider">source wave provider, must be IEEE float</param>
        public Wave32To16Provider(IWaveProvider sourceProvider)
        {
            // The output format is 16-bit PCM with the source's rate and channel count.
            this.waveFormat = new WaveFormat(sourceProvider.WaveFormat.SampleRate, sourceProvider.WaveFormat.Channels);
            this.sourceProvider = sourceProvider;
            volume = 1.0f;
        }

        /// <summary>
        /// Reads bytes from this wave stream
        /// </summary>
        /// <param name="destBuffer">The destination buffer</param>
        /// <param name="offset">Offset into the destination buffer</param>
        /// <param name="numBytes">Number of bytes to write; twice as many source bytes are read</param>
        /// <returns>Count of bytes written (half of the source bytes read)</returns>
        public int Read(byte[] destBuffer, int offset, int numBytes)
        {
            // Assumes every 4 source bytes hold one float sample, so numBytes should be a multiple
            // of 2 and numBytes * 2 source bytes are read.
            var sourceBytes = new byte[numBytes * 2];
            var bytesRead = sourceProvider.Read(sourceBytes, 0, sourceBytes.Length);
            var ret = new byte[numBytes];

            Int16 sample = 0;
            float sample32 = 0;

            // Converts all source bytes even if the source returned fewer; bytes past bytesRead are
            // read from the zero-filled array as silence and are not counted in the result.
            for (int b = 0, d = 0; b < sourceBytes.Length; b += 4, d += 2)
            {
                sample32 = BitConverter.ToSingle(sourceBytes, b);
                // Scales by volume and 32767 so that 1.0 at full volume maps to 32767; a value of
                // 0.5 gives 16383.
                sample = (Int16)(sample32 * volume * Int16.MaxValue);
                ret[d] = (byte)(sample & 0xFF);
                // Writes little-endian: low byte first, then the high byte, as WAV PCM stores it.
                ret[d + 1] = (byte)(sample >> 8 & 0xFF);
            }
            // The destination needs room for numBytes bytes from offset.
            ret.CopyTo(destBuffer, offset);
            return bytesRead / 2;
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
