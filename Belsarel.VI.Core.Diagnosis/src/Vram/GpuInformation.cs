/*
 * Plain data about one GPU: its name, driver version, memory in gigabytes, UUID, and separate
 * index values.
 */
using System;
using Belsarel.VI.Core.Logging;

namespace Belsarel.VI.Core.Diagnosis.Vram
{
    public class GpuInformation
    {
        /// <summary>
        /// 用不上
        /// </summary>
        public int Index { get; set; }
        public string Name { get; set; } = string.Empty;
        public string DriverVersion { get; set; } = string.Empty;
        public double TotalMemoryGb { get; set; }
        //后来发现CUDA和LUIOD/OT的编码不一样。所以要加几个属性。
        public string UUID { get; set; } = string.Empty;

        //cuda的
        public int CudaIndex { get; set; }
    }
}
