using System;
using NAudio.Wave;
using Xunit;

namespace AudioCapture.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void Wave32To16ProviderWritesHalfAsMany16BitLittleEndianBytes()
        {
            var source = Source(WaveFormat.CreateIeeeFloatWaveFormat(48000, 1), BitConverter.GetBytes(0.5f), BitConverter.GetBytes(-1.0f));
            var destination = new byte[8];
            // Eight source bytes are two floats, which become two 16-bit samples, so four bytes.
            Assert.Equal(4, new Wave32To16Provider(source).Read(destination, 0, 8));
            // 0.5 × 32767 gives 16383 (0x3FFF) and -1.0 gives -32767 (0x8001), each written low
            // byte first.
            Assert.Equal(new byte[] { 0xFF, 0x3F, 0x01, 0x80 }, destination[..4]);
        }

        [Theory]
        [InlineData(16)]
        [InlineData(32)]
        public void Wave32ToFloatProviderWritesFloatTimesVolumeAtTheOffset(int bits)
        {
            var source = bits == 16
                ? Source(new WaveFormat(48000, 16, 1), BitConverter.GetBytes((short)16384), BitConverter.GetBytes(short.MinValue))
                : Source(new WaveFormat(48000, 32, 1), BitConverter.GetBytes(1073741824), BitConverter.GetBytes(int.MinValue));
            var destination = new byte[12];
            var provider = new Wave32ToFloatProvider(source) { Volume = 0.5f };
            Assert.Equal(8, provider.Read(destination, 4, 8));
            // 16384 / 32768 = 0.5 and 1073741824 / 2^31 = 0.5, then halved by Volume; the minimum
            // of either width gives -1, so -0.5.
            Assert.Equal(0.25f, BitConverter.ToSingle(destination, 4));
            Assert.Equal(-0.5f, BitConverter.ToSingle(destination, 8));
        }

        private static IWaveProvider Source(WaveFormat format, params byte[][] samples)
        {
            // Without ReadFully = false, Read would pad with silence up to the count asked, so the
            // read counts above could not be checked.
            var source = new BufferedWaveProvider(format) { ReadFully = false };
            foreach (var sample in samples)
            {
                source.AddSamples(sample, 0, sample.Length);
            }
            return source;
        }
    }
}
