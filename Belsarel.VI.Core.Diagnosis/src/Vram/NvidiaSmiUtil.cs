using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;

namespace Belsarel.VI.Core.Diagnosis.Vram
{
    /// <summary>
    /// Provides basic access to the nvidia-smi command
    /// </summary>
    public static class NvidiaSmiUtil
    {
        // Path to nvidia-smi.exe
        private const string NvidiaSmi = "nvidia-smi";

        // Runs nvidia-smi with attributes index, gpu_name, driver_version, total VRAM and gpu_uuid
        public static List<GpuInformation> GetGpuInformations()
        {
            var results = new List<GpuInformation>();

            try
            {
                // nvidia-smi.exe is in C:\Windows\System32, so we don't need to specify a path.
                var processInfo = new ProcessStartInfo
                {
                    FileName = NvidiaSmi,
                    Arguments = "--query-gpu=index,name,driver_version,memory.total,gpu_uuid --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var process = new Process();
                process.StartInfo = processInfo;

                if (process.Start())
                {
                    process.WaitForExit();

                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        var values = line.Trim().Split(',').Select(value => value.Trim()).ToArray();
                        var information = new GpuInformation()
                        {
                            Index = int.Parse(values[0]),
                            Name = values[1],
                            DriverVersion = values[2],
                            TotalMemoryGb = double.Parse(values[3]) / 1024,
                            UUID = values[4],
                        };

                        results.Add(information);
                    }
                }
            }
            catch
            {
                // Could not run nvidia-smi
            }

            return results;
        }

        // Runs nvidia-smi to query the used memory of each GPU and returns it in GB, ordered by GPU index
        public static double[] GetUsedMemory()
        {
            try
            {
                // nvidia-smi.exe is in C:\Windows\System32, so we don't need to specify a path.
                var processInfo = new ProcessStartInfo
                {
                    FileName = NvidiaSmi,
                    Arguments = "--query-gpu=index,memory.used --format=csv,noheader,nounits",
                    RedirectStandardOutput = true,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };

                using var process = new Process();
                process.StartInfo = processInfo;
                if (process.Start())
                {
                    process.WaitForExit();

                    var values = new List<(int gpu_index, double memory_used)>();
                    string line;
                    while ((line = process.StandardOutput.ReadLine()) != null)
                    {
                        var value = line.Trim().Split(',');                        
                        values.Add((int.Parse(value[0]), double.Parse(value[1]) / 1024));
                    }
                    
                    if (values.Count > 0)
                    {
                        return Enumerable.Range(0, values.Count).Select(index => values.FirstOrDefault(i => i.gpu_index == index).memory_used).ToArray();
                    }
                }
            }
            catch
            {
                // Could not run nvidia-smi;
            }

            return new double[0];
        }
    }
}
