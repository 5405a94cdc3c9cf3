/*
 * Checks shared utilities with xUnit facts: a retry wrapper around opening a file, a buffered file
 * copy that reports progress, zipping a list of paths into a stream, a timer that runs its work on
 * a named dispatcher thread, a fluent retry builder, the guards and mapping of Result, and a deep
 * clone of a parent-child cycle. xUnit makes a new instance for each test, so the constructor
 * gives every test its own empty temp folder and Dispose removes it afterwards.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Threading;
using Core.Shared.Utilities.Dispatcher;
using Core.Shared.Utilities.Extensions;
using Core.Shared.Utilities.FileAndDisk;
using Core.Shared.Utilities.Interfaces;
using Core.Shared.Utilities.Interfaces.FileAndDisk;
using Core.Shared.Utilities.Tasks;
using Xunit;

namespace Tests
{
    /// <summary>Rules of 027 CoreSharedUtilities: retry, file copy, zip, timers, Result.</summary>
    public class CoreTests : IDisposable
    {
        /// <summary>
        /// The GUID in N form, 32 hex digits with no dashes, keeps this instance's folder apart
        /// from other tests and runs.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "coretests-" + Guid.NewGuid().ToString("N"));

        public CoreTests() => Directory.CreateDirectory(_dir);

        public void Dispose() => Directory.Delete(_dir, true);

        [Fact]
        public void RetryServiceGivesUpAfterRetryLimitWithLastFailureInside()
        {
            // RetryLimit 2 with a 1 ms wait; the path never exists, so every attempt fails and the
            // retries run out.
            var retry = new RetryService(new FileCopyConfiguration { RetryLimit = 2, RetryElapsedMilliseconds = 1 });
            var waits = 0;
            ((ITestRetryService)retry).PreRetryDelayAction = () => waits++;

            // GetAwaiter().GetResult() rethrows the RetryException itself, where .Result would
            // wrap it in an AggregateException.
            var ex = Assert.Throws<RetryException>(() => retry.OpenAsync(Path.Combine(_dir, "missing"), CancellationToken.None).GetAwaiter().GetResult());

            // Two counted calls match the retry limit of 2, and the last open failure is kept as
            // the inner exception.
            Assert.Equal(2, waits);
            Assert.IsType<FileNotFoundException>(ex.InnerException);
        }

        [Fact]
        public void StreamCopyCopiesEveryByteThroughAlternatingBuffers()
        {
            // A 7-byte buffer against 100 bytes needs 15 reads, fourteen full and a last one of
            // only 2 bytes, so a partial final buffer is covered.
            var configuration = new FileCopyConfiguration { BufferSize = 7 };
            var bytes = Enumerable.Range(0, 100).Select(i => (byte)i).ToArray();
            var source = Path.Combine(_dir, "source.bin");
            var target = Path.Combine(_dir, "target.bin");
            File.WriteAllBytes(source, bytes);
            // SyncProgress calls back on the reporting thread, unlike Progress<T>, which may post
            // to a captured context, so reported is set once the copy returns.
            long reported = 0;

            var copied = new StreamCopyService(new RetryService(configuration), configuration)
                .CopyAsync(FileItem.Create(source), FileItem.Create(target), new SyncProgress(v => reported = v), CancellationToken.None)
                .GetAwaiter().GetResult();

            Assert.Equal(100, copied);
            Assert.Equal(100, reported);
            Assert.Equal(bytes, File.ReadAllBytes(target));
        }

        [Fact]
        public void ZipFilesSkipsMissingFilesAndRewindsTheStream()
        {
            var file = Path.Combine(_dir, "a.txt");
            File.WriteAllText(file, "hello");
            using (var stream = new MemoryStream())
            {
                // The second path does not exist; the returned list holds only the paths actually
                // written.
                var added = ZipUtils.ZipFiles(stream, new[] { file, Path.Combine(_dir, "missing.txt") });

                Assert.Equal(new[] { file }, added);
                Assert.Equal(0, stream.Position);
                using (var archive = new ZipArchive(stream, ZipArchiveMode.Read))
                using (var reader = new StreamReader(archive.Entries.Single().Open()))
                {
                    // The entry name is the full path with its root cut off, such as a drive
                    // letter or a leading slash.
                    Assert.Equal(file.Substring(Path.GetPathRoot(file).Length), archive.Entries.Single().FullName);
                    Assert.Equal("hello", reader.ReadToEnd());
                }
            }
        }

        [Fact]
        public void SleepTimerTicksOnTheDispatcherUntilStopped()
        {
            using (var dispatcher = new Dispatcher("test", "test dispatcher"))
            using (var timer = new SleepTimer(dispatcher, "test timer"))
            {
                Assert.Throws<ArgumentOutOfRangeException>(() => timer.Start(() => { }, TimeSpan.FromMilliseconds(5)));

                var ticks = 0;
                var threadName = "";
                timer.Start(() => { threadName = Thread.CurrentThread.Name; Interlocked.Increment(ref ticks); }, TimeSpan.FromMilliseconds(30));
                Assert.Throws<InvalidOperationException>(() => timer.Start(() => { }, TimeSpan.FromMilliseconds(30)));
                Assert.True(SpinWait.SpinUntil(() => ticks >= 2, 5000));
                timer.Stop();
                // The test relies on this empty Invoke finishing after any tick already queued on
                // the dispatcher, so afterStop includes it.
                dispatcher.Invoke(() => { });
                var afterStop = ticks;
                // 150 ms is five 30 ms intervals in which a stopped timer may not tick.
                Thread.Sleep(150);

                Assert.Equal(afterStop, ticks);
                Assert.Equal("test dispatcher", threadName);
            }
        }

        [Fact]
        public void RetryDetailsRetriesUntilRetryWhenRefusesThenReportsFailure()
        {
            var attempts = 0;
            (int Container, int Result) failed = default;

            // Trace: the container is 5 and attempts runs 1, 2, 3. Results 1 and 2 are below 3, so
            // RetryWhen allows another try; 3 is neither 10 nor below 3, so the failed action
            // receives (5, 3) and Execute returns the last result, 3.
            var result = 5.Retry(c => ++attempts)
                .SucceededWhen(r => r.Result == 10)
                .RetryWhen(r => r.Result < 3)
                .WithFailedAction(r => failed = r)
                .Execute();

            Assert.Equal(3, result);
            Assert.Equal((5, 3), failed);
            // Here 5 + 2 meets SucceededWhen on the first result, so 7 comes back although
            // RetryWhen always asks for another try.
            Assert.Equal(7, 5.Retry(c => c + 2).SucceededWhen(r => r.Result == 7).RetryWhen(r => true).Execute());
        }

        [Fact]
        public void ResultKeepsItsInvariantsAndMapCarriesTheError()
        {
            Assert.Throws<ArgumentException>(() => Result.Fail(string.Empty));
            var failed = Result.Fail<int>("disk full", true);

            Assert.Throws<InvalidOperationException>(() => failed.Value);
            var mapped = failed.Map(v => v.ToString());
            Assert.True(mapped.IsFailure);
            Assert.Equal("disk full", mapped.Error);
            // On success Map applies the function: 41 + 1 becomes "42".
            Assert.Equal("42", Result.Ok(41).Map(v => (v + 1).ToString()).Value);
        }

        private sealed class SyncProgress : IProgress<long>
        {
            private readonly Action<long> _report;
            public SyncProgress(Action<long> report) => _report = report;
            public void Report(long value) => _report(value);
        }

        [Fact]
        public void DeepCloneOfAChildPointingToItsParentPointsToTheParentsClone()
        {
            var parent = new MapperNode { Name = "parent" };
            parent.Children.Add(new MapperNode { Name = "child", Parent = parent });

            var clone = Core.Shared.Utilities.Generics.Mapper.CloneTo<MapperNode>(parent);

            Assert.NotSame(parent.Children[0], clone.Children[0]);
            Assert.Equal("child", clone.Children[0].Name);
            // The cloned child's Parent is the clone, not the original parent, so the cycle is
            // rebuilt inside the copy.
            Assert.Same(clone, clone.Children[0].Parent);
        }

        public class MapperNode
        {
            public string Name { get; set; }
            public MapperNode Parent { get; set; }
            public System.Collections.Generic.List<MapperNode> Children { get; set; } = new System.Collections.Generic.List<MapperNode>();
        }
    }
}
