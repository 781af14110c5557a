/*
 * Collects a hardware summary for display and can set a per-user GPU preference for the game's
 * Java executables. GetHardwareInfo fills a result whose defaults remain wherever a probe fails.
 * The CPU and GPU names come from the registry, with WMI as a fallback, and total memory comes
 * from the Windows memory status call. A recommended memory size is chosen from that total. Every
 * probe swallows its own errors, so the method always returns a result.
 */
using Microsoft.Win32;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Management;
using System.Runtime.InteropServices;

namespace DrataVan
{
    /// <summary>
    /// RecommendedRamGb's default is always replaced by the calculation in GetHardwareInfo; the
    /// other defaults stay when their probe fails.
    /// </summary>
    public class HardwareInfoResult
    {
        [JsonProperty("cpuName")]
        public string CpuName { get; set; } = "Bilinmiyor";

        [JsonProperty("gpuName")]
        public string GpuName { get; set; } = "Bilinmiyor";

        [JsonProperty("totalRamGb")]
        public double TotalRamGb { get; set; } = 8.0;

        [JsonProperty("recommendedRamGb")]
        public int RecommendedRamGb { get; set; } = 6;

        [JsonProperty("javaRuntime")]
        public string JavaRuntime { get; set; } = "Java 21";

        [JsonProperty("osName")]
        public string OsName { get; set; } = "Windows";

        [JsonProperty("isDedicatedGpuForced")]
        public bool IsDedicatedGpuForced { get; set; } = false;
    }

    public static class HardwareOptimizer
    {
        /// <summary>
        /// Declared as a class so it is passed by reference and filled in place; dwLength must hold
        /// the structure's size before the call, which the field initializer provides.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Auto)]
        private class MEMORYSTATUSEX
        {
            public uint dwLength = (uint)Marshal.SizeOf(typeof(MEMORYSTATUSEX));
            public uint dwMemoryLoad = 0;
            public ulong ullTotalPhys = 0;
            public ulong ullAvailPhys = 0;
            public ulong ullTotalPageFile = 0;
            public ulong ullAvailPageFile = 0;
            public ulong ullTotalVirtual = 0;
            public ulong ullAvailVirtual = 0;
            public ulong ullAvailExtendedVirtual = 0;
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern bool GlobalMemoryStatusEx([In, Out] MEMORYSTATUSEX lpBuffer);

        public static HardwareInfoResult GetHardwareInfo(string? javaPath = null)
        {
            var info = new HardwareInfoResult();

            // 1. Read CPU Name via Registry first (instant)
            try
            {
                // Reads the name of processor entry 0; a missing key or value leaves the default
                // name for the WMI fallback to detect.
                using (var cpuKey = Registry.LocalMachine.OpenSubKey(@"HARDWARE\DESCRIPTION\System\CentralProcessor\0"))
                {
                    var rawName = cpuKey?.GetValue("ProcessorNameString")?.ToString()?.Trim();
                    if (!string.IsNullOrEmpty(rawName)) info.CpuName = rawName;
                }
            }
            catch { }

            // Fallback CPU Name via WMI (if registry fails)
            if (info.CpuName == "Bilinmiyor")
            {
                try
                {
                    // Runs only while the name still equals the default text, and takes the first
                    // non-empty name that WMI returns.
                    using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_Processor"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            var raw = obj["Name"]?.ToString()?.Trim();
                            if (!string.IsNullOrEmpty(raw))
                            {
                                info.CpuName = raw;
                                break;
                            }
                        }
                    }
                }
                catch { }
            }

            // GPU via Registry first (instant)
            var gpuNames = new List<string>();
            try
            {
                using (var key = Registry.LocalMachine.OpenSubKey(@"SYSTEM\CurrentControlSet\Control\Class\{4d36e968-e325-11ce-bfc1-08002be10318}"))
                {
                    if (key != null)
                    {
                        foreach (var subKeyName in key.GetSubKeyNames())
                        {
                            // Only subkeys whose names start with 00, such as 0000 or 0001, are
                            // read as adapter entries; all other subkeys are skipped.
                            if (subKeyName.StartsWith("00"))
                            {
                                using (var subKey = key.OpenSubKey(subKeyName))
                                {
                                    var desc = subKey?.GetValue("DriverDesc")?.ToString();
                                    // The Virtual and Miracast filters are case-sensitive
                                    // substring checks, applied the same way in the WMI fallback.
                                    if (!string.IsNullOrEmpty(desc) && !desc.Contains("Virtual") && !desc.Contains("Miracast"))
                                    {
                                        gpuNames.Add(desc);
                                    }
                                }
                            }
                        }
                    }
                }
            }
            catch { }

            if (gpuNames.Count == 0)
            {
                // Fallback to WMI if registry returned nothing
                try
                {
                    using (var searcher = new ManagementObjectSearcher("SELECT Name FROM Win32_VideoController"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            var name = obj["Name"]?.ToString();
                            if (!string.IsNullOrEmpty(name) && !name.Contains("Virtual") && !name.Contains("Miracast"))
                            {
                                gpuNames.Add(name);
                            }
                        }
                    }
                }
                catch { }
            }

            // The first name, in registry or WMI order, that contains any vendor keyword (ignoring
            // case) wins; if none matches, the first listed adapter is used, and with no adapters
            // the default name stays.
            if (gpuNames.Count > 0)
            {
                // Prioritize NVIDIA / AMD / RTX / GTX
                var preferred = gpuNames.Find(g => 
                    g.IndexOf("NVIDIA", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    g.IndexOf("Radeon", StringComparison.OrdinalIgnoreCase) >= 0 || 
                    g.IndexOf("GeForce", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    g.IndexOf("RTX", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    g.IndexOf("GTX", StringComparison.OrdinalIgnoreCase) >= 0);

                info.GpuName = preferred ?? gpuNames[0];
            }

            // 2. Read Total RAM
            try
            {
                var memStatus = new MEMORYSTATUSEX();
                // A failed call or a zero total leaves the 8.0 GB default, which the bands below
                // turn into a recommendation of 4.
                if (GlobalMemoryStatusEx(memStatus) && memStatus.ullTotalPhys > 0)
                {
                    // Bytes are converted with 1024-based units and rounded to one decimal:
                    // 17,044,615,168 bytes becomes 15.9, which falls in the up-to-16.5 band and
                    // recommends 6; 4.0 gives 3 and 32 gives 8.
                    double totalMb = memStatus.ullTotalPhys / (1024.0 * 1024.0);
                    // Gigabytes rounded to one decimal place
                    info.TotalRamGb = Math.Round(totalMb / 1024.0, 1);
                }
            }
            catch
            {
                // Ignore
            }

            // 3. Calculate recommended RAM
            if (info.TotalRamGb <= 4.5) info.RecommendedRamGb = 3;
            else if (info.TotalRamGb <= 8.5) info.RecommendedRamGb = 4;
            else if (info.TotalRamGb <= 16.5) info.RecommendedRamGb = 6;
            else info.RecommendedRamGb = 8;

            // 4. OS Info
            info.OsName = $"{Environment.OSVersion} ({(Environment.Is64BitOperatingSystem ? "64-bit" : "32-bit")})";

            // 5. Java Runtime Version check
            if (!string.IsNullOrEmpty(javaPath) && File.Exists(javaPath))
            {
                try
                {
                    // ProductVersion comes from the executable's version resource; an empty value
                    // falls back to the plain Java 21 label and an exception to a longer label,
                    // while a null or missing path keeps the default.
                    var versionInfo = FileVersionInfo.GetVersionInfo(javaPath);
                    info.JavaRuntime = !string.IsNullOrEmpty(versionInfo.ProductVersion) 
                        ? $"Java {versionInfo.ProductVersion}" 
                        : "Java 21";
                }
                catch
                {
                    info.JavaRuntime = "Java 21 (Temurin / Adoptium)";
                }
            }

            return info;
        }

        /// <summary>
        /// Total physical memory in GB, rounded as GetHardwareInfo rounds it; 0 when the memory
        /// status call fails, which callers take as unknown.
        /// </summary>
        public static double GetTotalPhysicalMemoryGb()
        {
            try
            {
                var memStatus = new MEMORYSTATUSEX();
                if (GlobalMemoryStatusEx(memStatus) && memStatus.ullTotalPhys > 0)
                {
                    return Math.Round(memStatus.ullTotalPhys / (1024.0 * 1024.0 * 1024.0), 1);
                }
            }
            catch
            {
                // Ignore
            }
            return 0;
        }

        /// <summary>
        /// Returns false for an empty or missing path or on any registry error, and true whenever
        /// the key could be opened, even if both values already held the preference.
        /// </summary>
        public static bool ForceDedicatedGpu(string javawPath)
        {
            if (string.IsNullOrEmpty(javawPath) || !File.Exists(javawPath))
                return false;

            try
            {
                // CreateSubKey opens the per-user key or creates it if absent; values are named by
                // full executable path, so a Java install in another folder needs its own call.
                using (var key = Registry.CurrentUser.CreateSubKey(@"Software\Microsoft\DirectX\UserGpuPreferences"))
                {
                    if (key != null)
                    {
                        bool changed = false;

                        // 1. Force for javaw.exe
                        var currentValue = key.GetValue(javawPath)?.ToString();
                        // Writes only when the stored string differs, so repeated calls leave the
                        // registry untouched and log nothing.
                        if (!string.Equals(currentValue, "GpuPreference=2;", StringComparison.Ordinal))
                        {
                            key.SetValue(javawPath, "GpuPreference=2;", RegistryValueKind.String);
                            changed = true;
                        }

                        // 2. Force for java.exe in the same folder as well
                        var javaExePath = Path.Combine(Path.GetDirectoryName(javawPath) ?? "", "java.exe");
                        // The java.exe next to javaw.exe gets the same preference only if that
                        // file exists.
                        if (File.Exists(javaExePath))
                        {
                            var javaCurrentValue = key.GetValue(javaExePath)?.ToString();
                            if (!string.Equals(javaCurrentValue, "GpuPreference=2;", StringComparison.Ordinal))
                            {
                                key.SetValue(javaExePath, "GpuPreference=2;", RegistryValueKind.String);
                                changed = true;
                            }
                        }
                        
                        if (changed)
                        {
                            Console.WriteLine("[HardwareOptimizer] Dedicated GPU forced for: " + javawPath);
                        }
                        return true;
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("[HardwareOptimizer] Failed to set GPU preference registry: " + ex.Message);
            }
            return false;
        }
    }
}
