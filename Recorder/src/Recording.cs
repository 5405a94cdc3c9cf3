/*
 * Runs ffmpeg to capture the desktop into a file, then stops it by sending a quit command on its
 * standard input and waiting for it to exit. StartRecording sets up the process and the running
 * flag that StopRecording later clears.
 */
using System;
using System.Diagnostics;
using System.IO;


namespace Recorder
{
    public class Recording
    {
        public bool IsRecordingRunning { get; set; }
        public bool SaveRecording { get; set; }
        public Process Process;
        public void StartRecording(string ffmpegPath, string outputPath)
        {
            ProcessStartInfo startInfo = new ProcessStartInfo(ffmpegPath);

            // Removing double quotes keeps the path inside the quoted argument; null becomes
            // empty.
            string safeOutputPath = (outputPath ?? string.Empty).Replace("\"", string.Empty);
            startInfo.Arguments = $"-y -f gdigrab -framerate 10 -i desktop -c:v libx264 -crf 38 \"{safeOutputPath}\"";
            startInfo.UseShellExecute = false;
            // Redirecting input is what lets StopRecording send the quit command.
            startInfo.RedirectStandardInput = true;

            Process = new Process();
            Process.StartInfo = startInfo;
            Process.Start();
            IsRecordingRunning = true;
            SaveRecording = false;
        }

        public void StopRecording()
        {
            if (Process != null)
            {
                try
                {
                    // The letter "q" tells ffmpeg to stop capturing and finish writing the file.
                    Process.StandardInput.WriteLine("q");
                }
                catch (IOException)
                {
                    // The process has already exited and closed its input.
                }
                Process.WaitForExit();
                Process.Dispose();
            }
            IsRecordingRunning = false;
        }
    }
}
