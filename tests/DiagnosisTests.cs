/*
 * Checks the diagnosis helpers on a Unix host: memory metrics, the Profiler's static switches and
 * its CSV dump, GPU details read through NvidiaSmiUtil, GPU memory counters, and field-by-field
 * VramUsage addition. Tests that change process-wide state (Profiler flags, Console.Error,
 * environment variables) restore it in finally blocks.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Belsarel.VI.Core.Diagnosis;
using Belsarel.VI.Core.Diagnosis.Vram;
using Xunit;

namespace Security.Tests
{
    public class DiagnosisTests
    {
        [Fact]
        public void GetMemoryMetricsReadsFreeOnLinux()
        {
            // This test passes only on a Unix host.
            Assert.True(SystemInformation.IsUnix());

            var metrics = SystemInformation.GetMemoryMetrics();

            Assert.True(metrics.Used > 0 && metrics.Free > 0);
            // Total may exceed used plus free, which leaves room for memory counted as neither.
            Assert.True(metrics.Total >= metrics.Used + metrics.Free);
        }

        [Fact]
        public async Task ProfilerRecordsOnlyWhileValidAndDumpsAlignedColumns()
        {
            var directory = Path.Combine(Path.GetTempPath(), "profiler-" + Guid.NewGuid());
            // Profiler is static, so data from earlier runs is cleared first.
            Profiler.Reset();
            Profiler.Start(ProfilerKeys.Predict());
            Profiler.End(ProfilerKeys.Predict());
            Profiler.Optional("memory", 1);

            // With IsValid false, every call above was ignored: GenerateID gives an empty string
            // and nothing was recorded.
            Assert.Equal(string.Empty, Profiler.GenerateID(ProfilerKeys.Predict()));
            Assert.Empty(Profiler.GetProfileData());

            Profiler.IsValid = true;
            Profiler.IsValidOptional = true;
            try
            {
                var id = Profiler.GenerateID(ProfilerKeys.Predict());
                Profiler.Start(id);
                Profiler.End(id);
                // Ending a key that was never started adds no entry, since the keys checked below
                // are just the id and memory.
                Profiler.End("never started");
                Profiler.Optional("memory", 2048);
                await Profiler.DumpAsync(directory);

                Assert.StartsWith("PREDICT" + Profiler.Separator, id);
                // Keys come back in the order they were recorded.
                Assert.Equal(new[] { id, "memory" }, Profiler.GetProfileData().Keys);
                var lines = File.ReadAllLines(Directory.GetFiles(directory, "*.csv")[0]);
                // The first line lists the columns, each followed by a comma. The timing row
                // starts with the key name and holds 2048 in a middle column, and the optional
                // value gets a row of its own.
                Assert.Equal("ID,TimeMs,memory,PREDICT,", lines[0]);
                Assert.StartsWith("PREDICT,", lines[1]);
                Assert.Contains(",2048,", lines[1]);
                Assert.Equal("memory,2048", lines[2]);

                // Reset empties the data even while recording is on.
                Profiler.Reset();

                Assert.Empty(Profiler.GetProfileData());
            }
            finally
            {
                Profiler.IsValid = false;
                Profiler.IsValidOptional = false;
            }
        }

        [Fact]
        public void NvidiaSmiUtilReadsTheToolAndGivesNothingWithoutIt()
        {
            var table = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv");
            // Rows are out of index order, and memory is given in MB.
            File.WriteAllText(table, "index,name,driver_version,memory.total,memory.used,gpu_uuid\n"
                + "1,Second GPU,550.1,4096,512,GPU-b\n0,First GPU,550.1,8192,2048,GPU-a\n");
            Environment.SetEnvironmentVariable("NVIDIA_SMI_CSV", table);
            var path = Environment.GetEnvironmentVariable("PATH");
            try
            {
                var gpus = NvidiaSmiUtil.GetGpuInformations();

                Assert.Equal(2, gpus.Count);
                // GetGpuInformations keeps file order (index 1 first) and turns 4096 MB into 4.0
                // GB.
                Assert.Equal((1, "Second GPU", "550.1", 4.0, "GPU-b"), (gpus[0].Index, gpus[0].Name, gpus[0].DriverVersion, gpus[0].TotalMemoryGb, gpus[0].UUID));
                // 2.0 (2048 MB, index 0) comes before 0.5 (512 MB, index 1), unlike the file
                // order.
                Assert.Equal(new[] { 2.0, 0.5 }, NvidiaSmiUtil.GetUsedMemory());

                // With PATH pointing only at the temp folder, both calls give empty results even
                // though NVIDIA_SMI_CSV is still set.
                Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());

                Assert.Empty(NvidiaSmiUtil.GetGpuInformations());
                Assert.Empty(NvidiaSmiUtil.GetUsedMemory());
            }
            finally
            {
                Environment.SetEnvironmentVariable("PATH", path);
                Environment.SetEnvironmentVariable("NVIDIA_SMI_CSV", null);
            }
        }

        [Fact]
        public void GpuMemoryCountersNeedWindows()
        {
            var error = Console.Error;
            var log = new StringWriter();
            // Console.Error is captured so the logged message can be checked.
            Console.SetError(log);
            try
            {
                var usage = new GpuProcessMemory(Process.GetCurrentProcess().Id).GetValue();

                // On this host the process counter reads as all zeros and logs a message instead
                // of throwing, while GpuAdapterMemory's constructor throws.
                Assert.Equal((0f, 0f, 0f), (usage.DedicatedBytes, usage.SharedBytes, usage.TotalBytes));
                Assert.Contains("Init VramInformation for Process", log.ToString());
            }
            finally
            {
                Console.SetError(error);
            }
            Assert.Throws<PlatformNotSupportedException>(() => new GpuAdapterMemory());
        }

        [Fact]
        public void VramUsagesAddUpFieldByField()
        {
            var sum = new VramUsage { DedicatedBytes = 1, SharedBytes = 2, TotalBytes = 3 }
                + new VramUsage { DedicatedBytes = 10, SharedBytes = 20, TotalBytes = 30 };

            // The fields add pairwise: 1+10, 2+20 and 3+30.
            Assert.Equal((11f, 22f, 33f), (sum.DedicatedBytes, sum.SharedBytes, sum.TotalBytes));
        }
    }
}
