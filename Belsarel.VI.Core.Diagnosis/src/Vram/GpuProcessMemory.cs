/*
 * Tracks one process's GPU memory by summing "GPU Process Memory" counters whose instance name
 * carries its pid. Counters are chosen in PerformanceCounterInitialize and read in GetValue, and
 * both hold lock(this), so a rebuild never overlaps a read. When a read fails, it logs the error,
 * returns a default VramUsage and starts a background rebuild.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using Belsarel.VI.Core.Logging;

namespace Belsarel.VI.Core.Diagnosis.Vram
{
    public class GpuProcessMemory : IDisposable
    {
        private readonly int pid;
        const string DedicatedCounter = "Dedicated Usage";
        /// <summary>
        /// Start as empty arrays, so GetValue sums to zero and Dispose does nothing if
        /// initialization fails.
        /// </summary>
        PerformanceCounter[] dedicated=new PerformanceCounter[0];
        const string SharedCounter = "Shared Usage";
        PerformanceCounter[] shared= new PerformanceCounter[0];
        const string TotalCounter = "Total Committed";
        PerformanceCounter[] total = new PerformanceCounter[0];


        //性能监视器会有遗漏，所以需要定时刷新一次
        public GpuProcessMemory(int pid)
        {
            this.pid = pid;
            PerformanceCounterInitialize();
            GetValue();
        }

        void PerformanceCounterInitialize()
        {
            try
            {
                lock (this)
                {
                    // Counters are fetched before the old ones are disposed, so a failed lookup
                    // leaves the previous arrays in use.
                    var counters = GetProcessCounters(pid);
                    Dispose();
                    dedicated = counters.Where(x => x.CounterName == DedicatedCounter).ToArray();
                    shared = counters.Where(x => x.CounterName == SharedCounter).ToArray();
                    total = counters.Where(x => x.CounterName == TotalCounter).ToArray();
                }
            }
            catch (Exception e)
            {
                LogManager.Logger.Error($"Init VramInformation for Process {pid} Failed.", e, false);
            }
        }

        static PerformanceCounter[] GetProcessCounters(int pid)
        {
            var category = new PerformanceCounterCategory("GPU Process Memory");
            var counters = category.GetInstanceNames().SelectMany(category.GetCounters).ToArray();
            // Matches names with more than two '_' parts whose second part is the pid, e.g.
            // "a_1234_b" for pid 1234.
            return counters.Where(x => x.InstanceName.Split('_') is var split
                                       && split.Length > 2
                                       && int.TryParse(split[1], out var val) && val == pid).ToArray();
        }

        public VramUsage GetValue()
        {
            try
            {
                lock (this)
                {
                    float dValue = 0;
                    foreach (var c in dedicated)
                    {
                        dValue += c.NextValue();
                    }
                    float sValue = 0;
                    foreach (var c in shared)
                    {
                        sValue += c.NextValue();
                    }
                    float tValue = 0;
                    foreach (var c in total)
                    {
                        tValue += c.NextValue();
                    }
                    return new VramUsage { DedicatedBytes = dValue, SharedBytes = sValue, TotalBytes = tValue };

                }
            }
            catch (Exception e)
            {
                LogManager.Logger.Error($"VramInformation for Process {pid} Failed.", e, false);
                //通常是进程被kill之后可能立即引发错误
                //立即开始另一个异步线程重新读取刷新一下
                _ = Task.Run(PerformanceCounterInitialize);
                return new VramUsage();
            }


        }

        /// <summary>
        /// Also called inside PerformanceCounterInitialize under the lock to release the counters
        /// being replaced.
        /// </summary>
        public void Dispose()
        {
            foreach (var c in dedicated)
            {
                c.Dispose();
            }
            foreach (var c in shared)
            {
                c.Dispose();
            }
            foreach (var c in total)
            {
                c.Dispose();
            }
        }


    }
}
