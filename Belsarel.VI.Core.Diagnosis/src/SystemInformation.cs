/*
 * Reports memory, a firmware serial number and a short hardware summary, choosing the data source
 * by platform. GetMemoryMetrics asks IsUnix which reader to use: on Windows it runs wmic, on
 * Linux/macOS it runs `free -m` through bash, and either way it parses the text output into a
 * MemoryMetrics in megabytes. The device ID and hardware summary come from WMI queries and work
 * only on Windows; on Linux/macOS they throw PlatformNotSupportedException. Nothing is cached or
 * shared, so every call starts a new process or query.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;

namespace Belsarel.VI.Core.Diagnosis {
    /// <summary>
    /// Both readers fill these in megabytes. Used is computed as Total minus Free on Windows, but
    /// read directly from `free` on Linux/macOS.
    /// </summary>
    public class MemoryMetrics {
        public double Total { get; set; }
        public double Used { get; set; }
        public double Free { get; set; }
    }

    public static class SystemInformation {
        public static MemoryMetrics GetMemoryMetrics() {
            if (IsUnix()) {
                return GetUnixMemoryMetrics();
            } else {
                return GetWindowsMemoryMetrics();
            }
        }

        public static string GetDeviceId() {
            if (IsUnix()) {
                throw new PlatformNotSupportedException();
            } else {
                using (ManagementObjectSearcher deviceIdSearcher = new ManagementObjectSearcher("SELECT * FROM Win32_BIOS")) {
                    // Only the first BIOS instance is read. If the query returns none, the loop
                    // never runs and control falls through to the ApplicationException.
                    foreach (ManagementObject deviceIdObject in deviceIdSearcher.Get()) {
                        // First throws if the instance has no SerialNumber property. If the value
                        // itself is null, the cast below returns null.
                        PropertyData SerialNumberData = deviceIdObject.Properties.OfType<PropertyData>().First(property => property.Name == "SerialNumber");
                        string deviceId = (string)SerialNumberData.Value;
                        return deviceId;
                    }
                }
            }

            // fallback
            throw new ApplicationException("Could not fetch device ID");
        }

        public static string GetHardwareInformation() {
            if (IsUnix()) {
                throw new PlatformNotSupportedException();
            }

            // The result has the form "<computer model> <N>GB <disk model>", with each part taken
            // from the first instance its query returns.
            string hardwareInformation = "";

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem")) {
                foreach (ManagementObject obj in searcher.Get()) {
                    hardwareInformation += obj["Model"].ToString() + " ";
                    break;
                }
            }

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_PhysicalMemory")) {
                foreach (ManagementObject obj in searcher.Get()) {
                    // Only the first memory module is counted, not the total. Bytes are divided
                    // down to whole gigabytes with integer truncation: 8589934592 gives 8, and a
                    // 512 MB module gives 0.
                    hardwareInformation += (Convert.ToInt64(obj["Capacity"]) / 1024 / 1024 / 1024).ToString() + "GB ";
                    break;
                }
            }

            using (ManagementObjectSearcher searcher = new ManagementObjectSearcher("SELECT * FROM Win32_DiskDrive")) {
                foreach (ManagementObject obj in searcher.Get()) {
                    hardwareInformation += obj["Model"].ToString();
                    break;
                }
            }

            return hardwareInformation;
        }

        /// <summary>
        /// Any platform other than macOS or Linux is treated as Windows.
        /// </summary>
        public static bool IsUnix() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) || RuntimeInformation.IsOSPlatform(OSPlatform.Linux);

        static MemoryMetrics GetWindowsMemoryMetrics() {
            string output = "";

            Process process = new Process() {
                StartInfo = new ProcessStartInfo {
                    FileName = "wmic",
                    Arguments = "OS get FreePhysicalMemory,TotalVisibleMemorySize /Value",
                    CreateNoWindow = true,
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };

            process.Start();

            using (process) {
                // ReadToEnd blocks until wmic closes its output.
                output = process.StandardOutput.ReadToEnd();
            }

            // Trim removes the blank lines around the /Value output. Parsing then expects the
            // FreePhysicalMemory=... line first and TotalVisibleMemorySize=... second.
            string[] outputLines = output.Trim().Replace("\r", "").Split('\n');
            string[] freeMemoryParts = outputLines[0].Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);
            string[] totalMemoryParts = outputLines[1].Split(new[] { "=" }, StringSplitOptions.RemoveEmptyEntries);

            var metrics = new MemoryMetrics();
            // wmic reports kilobytes, so dividing by 1024 and rounding gives megabytes: 16663000
            // becomes 16272.46, which rounds to 16272.
            metrics.Total = Math.Round(double.Parse(totalMemoryParts[1], CultureInfo.CurrentCulture) / 1024, 0);
            metrics.Free = Math.Round(double.Parse(freeMemoryParts[1], CultureInfo.CurrentCulture) / 1024, 0);
            metrics.Used = metrics.Total - metrics.Free;

            return metrics;
        }

        static MemoryMetrics GetUnixMemoryMetrics() {
            string output = "";

            // The "free -m" given to the constructor is replaced by the FileName and Arguments set
            // here, so bash runs the command.
            using (var process = Process.Start(new ProcessStartInfo("free -m") {
                FileName = "/bin/bash",
                Arguments = "-c \"free -m\"",
                RedirectStandardOutput = true
            })) {
                output = process.StandardOutput.ReadToEnd();
                Console.WriteLine(output);
            }

            string[] lines = output.Split('\n');
            // The second line is the "Mem:" row. After splitting on spaces, "Mem: 7976 2310 4120"
            // gives Total 7976, Used 2310 and Free 4120.
            string[] memory = lines[1].Split(new[] { " " }, StringSplitOptions.RemoveEmptyEntries);

            return new MemoryMetrics {
                Total = double.Parse(memory[1], CultureInfo.CurrentCulture),
                Used = double.Parse(memory[2], CultureInfo.CurrentCulture),
                Free = double.Parse(memory[3], CultureInfo.CurrentCulture)
            };
        }
    }
}
