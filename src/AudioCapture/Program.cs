/*
 * Parses the options, raises the process priority, builds an AudioCapture in one of three output
 * modes and runs it on the main thread until a second thread reading standard input stops it.
 */
using System;
using System.Diagnostics;
using System.Threading;
using CommandLine;

namespace AudioCapture
{
    public class Program
    {
        private static AudioCapture Capture { get; set; }

        public static void Main(string[] args)
        {
            var options = new Options();
            // Usage is printed to standard error, so in output mode standard output holds only the
            // audio data.
            Console.Error.WriteLine(options.GetUsage());
            // Returns when parsing fails.
            if (!(Parser.Default.ParseArguments<Options>(args) is Parsed<Options> parsed))
            {
                return;
            }
            options = parsed.Value;
            if (options.Exit)
            {
                return;
            }
            try
            {
                // RealTime priority may be refused; the failure is only logged.
                Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.RealTime;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e.Message);
            }

            // Port takes precedence over output; with neither, the capture writes WAV files and is
            // ready at once.
            if (options.Port != null)
            {
                Capture = new AudioCapture {Port = options.Port.Value};
            }
            else if (options.Output)
            {
                Capture = new AudioCapture { Stream = Console.OpenStandardOutput() };
            }
            else
            {
                Capture = new AudioCapture { MicPath = "Mic.wav", SpeakersPath = "Speakers.wav", MixPath = "Mix.wav", IsReady = true };
            }

            Capture.SampleRate = options.SampleRate;
            Capture.Bits = options.Bits;
            Capture.Channels = options.Channels;
            Capture.RecordMicrophone = options.RecordMicrophone;
            Capture.RecordSpeakers = options.RecordSpeakers;

            // In the stream modes, the first character read from standard input sets IsReady so
            // mixed data starts flowing; the next one clears IsRecording and ends the wait in
            // StartRecording.
            new Thread(() =>
            {
                if (!Capture.IsReady)
                {
                    Console.Read();
                    Console.Error.WriteLine("Set ready");
                    Capture.IsReady = true;
                }
                Console.Read();
                Capture.IsRecording = false;
            }).Start();

            Capture.StartRecording();
        }
    }
}
