/*
 * Records for the record verb: a Recording is started with an ffmpeg path and output file, the
 * thread sleeps for SECONDS, the recording is stopped, and the exit code comes from whether the
 * output file exists and is non-empty.
 */
using System;
using System.IO;
using System.Threading;
using Recorder;

namespace Host
{
    /// <summary>Part 021: records the screen to a video file with the project's <see cref="Recording"/>.</summary>
    static class VerbsRecorder
    {
        /// <summary>The ffmpeg stand-in in stubs/ffmpeg (it grabs the X display), from the build output folder.</summary>
        static string DefaultFfmpeg =>
            Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/ffmpeg/ffmpeg"));

        [Verb("record", "OUTPUT SECONDS [FFMPEG]   record the screen (X display) for SECONDS into OUTPUT (e.g. out.mp4)")]
        static int Record(string[] args)
        {
            // OUTPUT and SECONDS are both required; missing either gives exit code 2, the same
            // code Main returns for an unknown verb.
            if (args.Length < 2)
            {
                Console.WriteLine("usage: host record OUTPUT SECONDS [FFMPEG]");
                return 2;
            }
            var ffmpeg = args.Length > 2 ? args[2] : DefaultFfmpeg;
            var recording = new Recording();
            recording.StartRecording(ffmpeg, args[0]);
            Console.WriteLine($"recording: {recording.IsRecordingRunning}");
            // Invariant culture makes "2.5" mean two and a half seconds under any locale; a
            // non-number throws before StopRecording runs.
            Thread.Sleep(TimeSpan.FromSeconds(double.Parse(args[1], System.Globalization.CultureInfo.InvariantCulture)));
            recording.StopRecording();
            Console.WriteLine($"recording: {recording.IsRecordingRunning}");
            var file = new FileInfo(args[0]);
            Console.WriteLine(file.Exists ? $"{file.FullName}: {file.Length} bytes" : $"{file.FullName}: not written");
            // An empty or missing file gives 1, kept apart from the usage error's 2.
            return file.Exists && file.Length > 0 ? 0 : 1;
        }
    }
}
