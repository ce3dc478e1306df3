/*
 * Runs two hardware checks on background threads and turns each into a report object. The
 * stability path starts several CPU workers and one memory worker that share counters and a linked
 * cancellation source. Meanwhile the calling thread samples sensors, reports progress and stops
 * everything on the time limit, a reading of 95 or more, a worker error or the caller's token, and
 * it picks the final stop_reason only after every worker has finished. The storage path writes a
 * seeded 1 MiB block repeatedly into a new file in a uniquely named subfolder, times sequential
 * write and read, verifies every byte, times 4 KiB random reads, then deletes the file and folder.
 * Each class has a SelfTest that drives its private Execute with small inputs and writes a report
 * to a JSON file in the current directory.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace RenreTra
{
    public static class Stability
    {
        /// <summary>
        /// Only the low 8 bits survive the cast. Example: address 513 in pass 7 gives 513*31=15903,
        /// XOR (513&gt;&gt;8)=2 gives 15901, XOR 7 gives 15898, whose low byte is 26.
        /// </summary>
        private static byte Pattern(int address, int pass)
        {
            return (byte)((address * 31) ^ (address >> 8) ^ pass);
        }

        /// <summary>
        /// Counts mismatching bytes against the pattern for the same pass, so 0 means a clean sweep
        /// and each wrong byte adds exactly one.
        /// </summary>
        internal static int Verify(byte[] memory, int pass, CancellationToken ct)
        {
            int errors = 0;
            for (int i = 0; i < memory.Length; i++)
            {
                // 262143 is 2^18-1, so cancellation is polled once every 256 KiB rather than per
                // byte; a 64 MiB buffer is polled 256 times per sweep.
                if ((i & 262143) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                if (memory[i] != Pattern(i, pass))
                {
                    errors++;
                }
            }
            return errors;
        }

        /// <summary>
        /// Verify must later be called with the same pass value for the comparison to hold.
        /// </summary>
        internal static void Fill(byte[] memory, int pass, CancellationToken ct)
        {
            for (int i = 0; i < memory.Length; i++)
            {
                if ((i & 262143) == 0)
                {
                    ct.ThrowIfCancellationRequested();
                }
                memory[i] = Pattern(i, pass);
            }
        }

        /// <summary>
        /// Uses every logical processor but one for CPU workers, never fewer than one; with 8
        /// processors that is 7 CPU workers plus the memory worker over 64 MiB.
        /// CancellationToken.None lets Execute start even on an already cancelled token, so it
        /// still returns a "cancelled" report.
        /// </summary>
        public static Task<StabilityReport> Run(int seconds, IProgress<string> progress, CancellationToken ct)
        {
            return Task.Run(
                () => Execute(seconds, Math.Max(1, Environment.ProcessorCount - 1), 64, progress, ct, () => new Telemetry()),
                CancellationToken.None);
        }

        private static StabilityReport Execute(double seconds, int workers, int memoryMb, IProgress<string> progress, CancellationToken ct, Func<Telemetry> sensorFactory)
        {
            // Durations up to 600 s and buffers of 1 to 64 MiB are accepted; 64 MiB keeps memoryMb
            // * 1048576 within int. Every violation names seconds.
            if (seconds <= 0d || seconds > 600d || workers < 1 || memoryMb < 1 || memoryMb > 64)
            {
                throw new ArgumentOutOfRangeException(nameof(seconds));
            }

            var report = new StabilityReport
            {
                requested_seconds = seconds,
                cpu_workers = workers,
                memory_tested_mb = memoryMb
            };

            // Linked so the caller's token and the internal Cancel calls (error, temperature, end
            // of run) all stop the workers through one token.
            using var stop = CancellationTokenSource.CreateLinkedTokenSource(ct);
            CancellationToken token = stop.Token;
            Stopwatch clock = Stopwatch.StartNew();
            var tasks = new List<Task>();
            long checks = 0L;
            long passes = 0L;
            long cpuErrors = 0L;
            long memoryErrors = 0L;
            // Shared by all workers; CompareExchange keeps only the first failure message.
            string workerFailure = null;

            // Cancellation of the shared token ends a worker quietly, while any other exception
            // records the first failure text and cancels the whole run, so worker tasks never
            // fault.
            void Guard(Action action)
            {
                try
                {
                    action();
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                }
                catch (Exception ex)
                {
                    Interlocked.CompareExchange(ref workerFailure, ex.GetType().Name + ": " + ex.Message, null);
                    stop.Cancel();
                }
            }

            // Compares Engine.Kernel's result with a fixed expected value in a tight loop; one
            // mismatch counts an error and stops every worker, otherwise each matching call adds
            // one check.
            void CpuWorker()
            {
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    if (Engine.Kernel(100, 123ul) != 3850569807715152815ul)
                    {
                        Interlocked.Increment(ref cpuErrors);
                        stop.Cancel();
                        return;
                    }
                    Interlocked.Increment(ref checks);
                }
            }

            // Consecutive pass values differ in their lowest bit, so every byte's expected value
            // changes from one pass to the next and a byte that kept its old value is counted.
            void MemoryWorker()
            {
                byte[] memory = new byte[memoryMb * 1048576];
                int pass = 0;
                while (true)
                {
                    token.ThrowIfCancellationRequested();
                    Fill(memory, pass, token);
                    int errors = Verify(memory, pass, token);
                    if (errors > 0)
                    {
                        Interlocked.Add(ref memoryErrors, errors);
                        stop.Cancel();
                        return;
                    }
                    Interlocked.Increment(ref passes);
                    pass++;
                }
            }

            try
            {
                using (Telemetry sensors = sensorFactory())
                {
                    // A null from the factory is how the self-tests run without hardware sensors.
                    report.sensor_status = sensors?.Status ?? "Unavailable (QA)";
                    for (int n = 0; n < workers; n++)
                    {
                        tasks.Add(Task.Factory.StartNew(() => Guard(CpuWorker), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                    }
                    tasks.Add(Task.Factory.StartNew(() => Guard(MemoryWorker), CancellationToken.None, TaskCreationOptions.LongRunning, TaskScheduler.Default));
                    // Default reason; the checks after the workers finish may replace it.
                    report.stop_reason = "duration_reached";

                    while (clock.Elapsed.TotalSeconds < seconds && !token.IsCancellationRequested)
                    {
                        var sample = sensors == null
                            ? (default(double?), default(double?))
                            : sensors.Sample();
                        report.samples.Add(new ThermalSample(clock.Elapsed.TotalSeconds, 0d, sample.Item1, sample.Item2));
                        // A missing reading is null, which compares as false, so it never triggers
                        // the temperature stop.
                        if (sample.Item1 >= 95d)
                        {
                            report.stop_reason = "temperature_limit";
                            stop.Cancel();
                            break;
                        }

                        progress.Report($"CPU/RAM stability · {clock.Elapsed.TotalSeconds:F0} / {seconds:F0}s · CPU checks {Interlocked.Read(ref checks):N0} · memory passes {Interlocked.Read(ref passes)} · Stop cancels and preserves the report.");

                        // Waits up to 500 ms, shorter near the end, at least 1 ms; 0.1 s into a
                        // 0.25 s run it waits 150 ms. The wait returns early as soon as the token
                        // is cancelled.
                        token.WaitHandle.WaitOne(TimeSpan.FromMilliseconds(Math.Min(500d, Math.Max(1d, (seconds - clock.Elapsed.TotalSeconds) * 1000d))));
                    }
                }
            }
            catch (Exception ex)
            {
                // Covers failures on this thread, such as the sensor factory, sampling or progress
                // reporting.
                report.stop_reason = "runtime_error";
                report.failure = ex.GetType().Name + ": " + ex.Message;
            }
            finally
            {
                // Cancels the workers even after a normal timeout, then waits for all of them so
                // the counters read below are final.
                stop.Cancel();
                Task.WaitAll(tasks.ToArray());
                report.elapsed_seconds = clock.Elapsed.TotalSeconds;
            }

            report.cpu_checks = checks;
            report.memory_passes = passes;
            report.cpu_errors = cpuErrors;
            report.memory_errors = memoryErrors;
            // Precedence is: a worker exception first, then any correctness error, then caller
            // cancellation. Otherwise the reason set earlier (duration, temperature or runtime
            // error) stands.
            if (workerFailure != null)
            {
                report.stop_reason = "runtime_error";
                report.failure = workerFailure;
            }
            else if (cpuErrors + memoryErrors > 0L)
            {
                report.stop_reason = "correctness_error";
            }
            else if (ct.IsCancellationRequested)
            {
                report.stop_reason = "cancelled";
            }
            return report;
        }

        public static void SelfTest()
        {
            byte[] memory = new byte[1048576];
            Fill(memory, 7, CancellationToken.None);
            if (Verify(memory, 7, CancellationToken.None) != 0)
            {
                throw new Exception("Pattern roundtrip failed");
            }
            // Flipping bit 0 at address 513 turns the expected 26 into 27, which must give exactly
            // one mismatch.
            memory[513] ^= 1;
            if (Verify(memory, 7, CancellationToken.None) != 1)
            {
                throw new Exception("Corruption not detected");
            }

            StabilityReport timed = Execute(0.25, 1, 1, new Progress<string>(), CancellationToken.None, () => null);
            if (timed.stop_reason != "duration_reached" || timed.cpu_checks == 0L || timed.memory_passes == 0L || timed.cpu_errors + timed.memory_errors != 0L)
            {
                throw new Exception("Timed stability report failed");
            }

            using (var cancelled = new CancellationTokenSource())
            {
                cancelled.Cancel();
                // With the token already cancelled, the sampling loop never runs, so the result
                // comes from the final caller-cancellation check.
                if (Execute(1d, 1, 1, new Progress<string>(), cancelled.Token, () => null).stop_reason != "cancelled")
                {
                    throw new Exception("Cancelled report failed");
                }
                // Writes the timed report, indented, to the current working directory.
                File.WriteAllText("stability-qa.json", JsonSerializer.Serialize(timed, new JsonSerializerOptions { WriteIndented = true }));
            }
        }
    }

    /// <summary>
    /// Holds storage results; the properties are serialized under these snake_case names.
    /// </summary>
    public sealed class StorageReport
    {
        public int file_mib { get; set; }

        public double sequential_write_mbps { get; set; }

        public double sequential_read_mbps { get; set; }

        public double random_read_iops { get; set; }

        public double random_read_p99_ms { get; set; }

        public long verification_errors { get; set; }

        public string protocol { get; set; } = "renretra-file-io-1";

        public DateTime started_utc { get; set; } = DateTime.UtcNow;

        public string drive_format { get; set; } = "Unknown";

        public string stop_reason { get; set; } = "incomplete";

        public string scope { get; set; } = "File-system I/O through Windows and the storage stack. Reads may be served by OS/controller caches. Not raw-drive throughput, SMART health, SSD endurance or a CrystalDiskMark-equivalent score. Only a new temporary file is modified; no existing files or partitions are overwritten.";
    }

    public static class StorageCheck
    {
        public static Task<StorageReport> Run(string folder, int mib, IProgress<string> progress, CancellationToken ct)
        {
            return Task.Run(() => Execute(folder, mib, progress, ct));
        }

        private static StorageReport Execute(string folder, int mib, IProgress<string> progress, CancellationToken ct)
        {
            // File size must be 8 to 1024 MiB; it is computed as a long below.
            if (mib < 8 || mib > 1024)
            {
                throw new ArgumentOutOfRangeException(nameof(mib));
            }
            folder = Path.GetFullPath(folder);
            if (!Directory.Exists(folder))
            {
                throw new DirectoryNotFoundException("Choose an existing folder on the drive to test.");
            }

            var drive = Compat.DriveOf(folder);
            long size = mib * 1048576L;
            // The test file plus 1 GiB must be free before anything is written; a 256 MiB test
            // needs at least 1.25 GiB available.
            if (drive.AvailableFreeSpace < size + 1073741824L)
            {
                throw new InvalidOperationException("Keep at least 1 GiB free in addition to the test file. Nothing was written.");
            }

            var report = new StorageReport { file_mib = mib, drive_format = drive.DriveFormat };
            // A fresh GUID-named subfolder, together with CreateNew, means only a new file is
            // created.
            string directory = Path.Combine(folder, ".renretra-io-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(directory);
            string file = Path.Combine(directory, "test.bin");
            try
            {
                using (var stream = new FileStream(file, FileMode.CreateNew, FileAccess.ReadWrite, FileShare.None, 1048576, FileOptions.WriteThrough | FileOptions.SequentialScan))
                {
                    byte[] block = new byte[1048576];
                    // The fixed seed gives the same block on every run; that one block is written
                    // mib times and is the reference for verification.
                    new Random(70419).NextBytes(block);
                    Stopwatch timer = Stopwatch.StartNew();
                    progress.Report("Writing the private test file…");
                    for (int i = 0; i < mib; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        stream.Write(block);
                    }
                    // Flushing to the device before reading the timer makes the write figure
                    // include the durable write. 256 MiB (268435456 bytes) in 2 s is about 134.2
                    // decimal MB/s.
                    stream.Flush(true);
                    report.sequential_write_mbps = size / timer.Elapsed.TotalSeconds / 1e+06;

                    // The timed pass only reads, so byte comparison does not slow the throughput
                    // figure; verification reads the file a second time below.
                    stream.Position = 0L;
                    byte[] buffer = new byte[block.Length];
                    timer.Restart();
                    progress.Report("Reading and verifying the private file…");
                    for (int i = 0; i < mib; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        stream.ReadExactly(buffer);
                    }
                    report.sequential_read_mbps = size / timer.Elapsed.TotalSeconds / 1e+06;

                    stream.Position = 0L;
                    for (int i = 0; i < mib; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        stream.ReadExactly(buffer);
                        // Counts mismatched bytes, not mismatched blocks.
                        for (int j = 0; j < buffer.Length; j++)
                        {
                            if (buffer[j] != block[j])
                            {
                                report.verification_errors++;
                            }
                        }
                    }
                }

                using (var stream = new FileStream(file, FileMode.Open, FileAccess.Read, FileShare.None, 4096, FileOptions.RandomAccess))
                {
                    progress.Report("Measuring 4 KiB random reads, queue depth 1…");
                    var random = new Random(8127);
                    byte[] page = new byte[4096];
                    var latencies = new List<double>(4096);
                    Stopwatch timer = Stopwatch.StartNew();
                    for (int i = 0; i < 4096; i++)
                    {
                        ct.ThrowIfCancellationRequested();
                        long start = Stopwatch.GetTimestamp();
                        // A page index below size/4096 is multiplied back, so each read is 4
                        // KiB-aligned and lies wholly inside the file; an 8 MiB file has 2048
                        // pages.
                        stream.Position = random.NextInt64(size / 4096L) * 4096L;
                        stream.ReadExactly(page);
                        latencies.Add(Stopwatch.GetElapsedTime(start).TotalMilliseconds);
                    }
                    // The IOPS figure covers the whole loop, including seeks and timestamp calls.
                    report.random_read_iops = 4096d / timer.Elapsed.TotalSeconds;
                    latencies.Sort();
                    // Nearest-rank 99th percentile: ceil(4096*0.99)=4056, so sorted index 4055 is
                    // reported.
                    report.random_read_p99_ms = latencies[(int)Math.Ceiling(latencies.Count * 0.99) - 1];
                }

                report.stop_reason = report.verification_errors == 0L ? "completed" : "correctness_error";
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Only caller cancellation becomes a report; other exceptions propagate after
                // cleanup.
                report.stop_reason = "cancelled";
            }
            finally
            {
                // Runs on success, cancellation and failure. The folder is deleted
                // non-recursively, which succeeds once test.bin is gone.
                if (File.Exists(file))
                {
                    File.Delete(file);
                }
                Directory.Delete(directory);
            }
            return report;
        }

        /// <summary>
        /// Both runs need the temp drive to have 1 GiB plus 8 MiB free, or Execute throws before
        /// writing.
        /// </summary>
        public static void SelfTest()
        {
            string folder = Path.Combine(Path.GetTempPath(), "renretra-storage-qa-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            try
            {
                StorageReport report = Execute(folder, 8, new Progress<string>(), CancellationToken.None);
                if (report.stop_reason != "completed" || report.verification_errors != 0L || report.sequential_read_mbps <= 0d || report.random_read_iops <= 0d)
                {
                    throw new Exception("File I/O validation failed");
                }

                using (var cancelled = new CancellationTokenSource())
                {
                    cancelled.Cancel();
                    if (Execute(folder, 8, new Progress<string>(), cancelled.Token).stop_reason != "cancelled")
                    {
                        throw new Exception("Storage cancellation failed");
                    }
                    // Confirms that the cancelled run removed its own subfolder as well as the
                    // file.
                    if (Directory.EnumerateFileSystemEntries(folder).Any())
                    {
                        throw new Exception("Storage test did not remove its own temporary file");
                    }
                    File.WriteAllText("storage-qa.json", JsonSerializer.Serialize(report));
                }
            }
            finally
            {
                // Recursive delete cleans up even if a check above threw.
                Directory.Delete(folder, true);
            }
        }
    }
}
