/*
 * Reports GPU memory for all adapters by summing Windows performance counters from the "GPU
 * Adapter Memory" category. The constructor picks the dedicated, shared and total counters from
 * every instance present at that moment. GetValue adds up each group into one VramUsage, and
 * Dispose releases every counter.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Belsarel.VI.Core.Diagnosis.Vram
{
    public class GpuAdapterMemory : IDisposable
    {
        const string DedicatedCounter = "Dedicated Usage";
        readonly PerformanceCounter[] dedicated;
        const string SharedCounter = "Shared Usage";
        readonly PerformanceCounter[] shared;
        const string TotalCounter = "Total Committed";
        readonly PerformanceCounter[] total;

        //全局的，无论是GPU显存。。。
        public GpuAdapterMemory()
        {
            // Instances that appear after construction are never added to the arrays.
            var category = new PerformanceCounterCategory("GPU Adapter Memory");
            var counters = category.GetInstanceNames().SelectMany(category.GetCounters).ToArray();
            dedicated = counters.Where(x => x.CounterName == DedicatedCounter).ToArray();
            shared = counters.Where(x => x.CounterName == SharedCounter).ToArray();
            total = counters.Where(x => x.CounterName == TotalCounter).ToArray();
            //第一个很多0。现在这个方法会立即定义第一个为非0
            GetValue();
        }

        /// <summary>
        /// Sums every instance, e.g. two adapters at 1.5e9 and 0.5e9 dedicated bytes give
        /// DedicatedBytes 2e9.
        /// </summary>
        public VramUsage GetValue()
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

        /// <summary>
        /// After this, GetValue would read disposed counters.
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
