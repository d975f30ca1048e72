/*
 * Defines the command-line options that Program parses, with defaults of 48000 Hz, 16 bits and 2
 * channels; the microphone and speakers switches choose the sources, and port or output choose
 * where the mix goes.
 */
using CommandLine;
using CommandLine.Text;

namespace AudioCapture
{
    public class Options
    {
        [Option('e', "exit", HelpText = "Exit after start, need for Framework validation", Required = false)]
        public bool Exit { get; set; }

        /// <summary>
        /// Nullable, so Program can tell an absent port from a given one.
        /// </summary>
        [Option('p', "port", HelpText = "Port for audio data output")]
        public int? Port { get; set; }

        [Option('o', "output", HelpText = "Use standard output for audio data output")]
        public bool Output { get; set; }

        [Option('r', "rate", HelpText = "Frame rate for output audio data and microphone", Default = 48000)]
        public int SampleRate { get; set; }

        [Option('b', "bits", HelpText = "Bits per sample for microphone. 16 or 32", Default = 16)]
        public int Bits { get; set; }

        [Option('c', "channels", HelpText = "Channel for output audio data and mirphone. Should be same or below speakers channels", Default = 2)]
        public int Channels { get; set; }

        [Option('m', "microphone", HelpText = "Record microphone")]
        public bool RecordMicrophone { get; set; }

        [Option('s', "speakers", HelpText = "Record speakers")]
        public bool RecordSpeakers { get; set; }

        /// <summary>
        /// Builds help text from parsing an empty argument list, so the text describes every option
        /// without depending on the real arguments.
        /// </summary>
        public string GetUsage()
        {
            var result = new Parser().ParseArguments<Options>(new string[0]);
            return
              HelpText.AutoBuild(result,
                (HelpText current) => HelpText.DefaultParsingErrorsHandler(result, current),
                example => example
                );
        }
    }
}
