/*
 * Runs a recording end to end through the host's command line and checks the written file, then
 * checks that a Recording whose child process has already exited can still be stopped cleanly.
 */
using System;
using System.IO;
using System.Text;
using Xunit;

namespace Tests
{
    public class RecorderTests
    {
        [Fact]
        public void RecordWritesAVideoOfTheDisplay()
        {
            var output = Path.Combine(Path.GetTempPath(), $"record-{Guid.NewGuid():N}.mp4");
            try
            {
                Assert.Equal(0, Host.Program.Main(new[] { "record", output, "1.5" }));
                var bytes = File.ReadAllBytes(output);
                Assert.True(bytes.Length > 1000);
                // MP4 files start with an "ftyp" box, whose four-character type sits at offset 4,
                // after the 4-byte size.
                Assert.Equal("ftyp", Encoding.ASCII.GetString(bytes, 4, 4));
            }
            finally
            {
                File.Delete(output);
            }
        }

        [Fact]
        public void StopAfterTheRecorderHasEndedFinishesTheRecording()
        {
            var recording = new Recorder.Recording();
            recording.StartRecording("/bin/true", Path.Combine(Path.GetTempPath(), $"record-{Guid.NewGuid():N}.mp4"));
            // /bin/true exits at once, so StopRecording meets a process that has already ended.
            recording.Process.WaitForExit();

            recording.StopRecording();

            Assert.False(recording.IsRecordingRunning);
        }
    }
}
