/*
 * Reports memory figures, a machine UUID and a short hardware summary. Each public entry checks
 * IsUnix to choose a path. On Windows it uses WMI queries and the wmic command, and on macOS or
 * Linux it parses the output of "free -m". GetDeviceId and GetHardwareInformation throw
 * NotImplementedException on the Unix path. Both memory paths report megabytes.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Management;
using System.Net.NetworkInformation;
using System.Linq;
using System.Globalization;

namespace Belsarel.VI.Core.Diagnosis
{
    public static class SystemInformation
    {
        public static MemoryMetrics GetMemoryMetrics()
        {
            if (IsUnix())
            {
                return UnixGetMemoryMetrics();
            }
            else
            {
                return WindowsGetMemoryMetrics();
            }
        }

        /// <summary>
        /// Returns the UUID property of the first Win32_ComputerSystemProduct object; First throws
        /// if that property is absent.
        /// </summary>
        public static string GetDeviceId()
        {
            if (IsUnix())
            {
                throw new NotImplementedException();
            }
            else
            {
                using ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystemProduct");
                foreach (ManagementObject waveInDevice in searcher.Get())
                {
                    return (string)waveInDevice.Properties.Cast<PropertyData>().First(x => x.Name == "UUID").Value;
                }
            }
            // Reached only when the WMI query returns no objects.
            throw new ApplicationException("怎么可能找不到啊");
        }

        public static string GetHardwareInformation()
        {
            if (IsUnix())
            {
                throw new NotImplementedException();
            }
            else
            {
                string information = "";
                using (var searcher = new ManagementObjectSearcher("Select * from Win32_VideoController"))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // Only the first video controller is reported, because of the break.
                        information += "System GPU: " + queryObj["Name"].ToString() + "\r\n";
                        break;
                    }
                }

                using (var searcher = new ManagementObjectSearcher("select * from Win32_OperatingSystem"))
                {
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        // TotalVisibleMemorySize is in kilobytes; integer division rounds down,
                        // e.g. 16,658,248 KB -> 16,267 -> 15 GB.
                        information += "System Memory: " + (Convert.ToInt64(queryObj["TotalVisibleMemorySize"]) / 1024 / 1024).ToString() + "GB" + "\r\n";
                        break;
                    }
                }

                using (var searcher = new ManagementObjectSearcher("select * from Win32_Processor"))
                {
                    List<string> cpuNames = new List<string>();
                    // Every processor is listed, joined by commas; this last line has no trailing
                    // line break.
                    foreach (ManagementObject queryObj in searcher.Get())
                    {
                        cpuNames.Add(queryObj["Name"].ToString());
                    }
                    information += "System Processor: " + string.Join(",", cpuNames);
                }
                return information;
            }
        }



        /// <summary>
        /// Any platform other than macOS or Linux takes the Windows path.
        /// </summary>
        public static bool IsUnix() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        private static MemoryMetrics WindowsGetMemoryMetrics()
        {
            var output = "";
            ProcessStartInfo start = new ProcessStartInfo();
            start.FileName = "wmic";
            start.Arguments = "OS get FreePhysicalMemory,TotalVisibleMemorySize /Value";
            start.CreateNoWindow = true;
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
            }
            // The parsing that follows expects FreePhysicalMemory on the first line and
            // TotalVisibleMemorySize on the second.
            var lines = output.Trim().Replace("\r", "").Split('\n'); //输出最规范无脑的条目
            var freeMemoryParts = lines[0].Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);
            var totalMemoryParts = lines[1].Split(new[] { '=' }, StringSplitOptions.RemoveEmptyEntries);

            var result = new MemoryMetrics();

            // Kilobytes divided by 1024 and rounded to megabytes, e.g. 8,388,608 -> 8192; parsed
            // with the current culture.
            result.Total = Math.Round(double.Parse(totalMemoryParts[1], CultureInfo.CurrentCulture) / 1024, 0);
            result.Free = Math.Round(double.Parse(freeMemoryParts[1], CultureInfo.CurrentCulture) / 1024, 0);
            // Used is derived here rather than read from the output.
            result.Used = result.Total - result.Free;

            return result;
        }

        private static MemoryMetrics UnixGetMemoryMetrics()
        {
            var output = "";
            ProcessStartInfo start = new ProcessStartInfo("free -m");
            // Runs free through /usr/bin/env so it is found on PATH; the constructor argument is
            // replaced by these two settings.
            start.FileName = "/usr/bin/env";
            start.Arguments = "free -m";
            start.RedirectStandardOutput = true;

            using (Process process = Process.Start(start))
            {
                output = process.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
            }

            var lines = output.Split('\n');
            // The second line is the memory row; after splitting on spaces and tabs, index 0 is
            // its label and 1, 2 and 3 are total, used and free, e.g. "Mem: 7972 2100 3500" gives
            // 7972/2100/3500.
            var memory = lines[1].Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);

            var result = new MemoryMetrics
            {
                Total = double.Parse(memory[1], CultureInfo.CurrentCulture),
                Used = double.Parse(memory[2], CultureInfo.CurrentCulture),
                Free = double.Parse(memory[3], CultureInfo.CurrentCulture)
            };
            return result;
        }
    }
}
