/*
 * Decides whether the current network connection is metered. A "networkType" preference of "free"
 * or "metered" overrides detection; otherwise the OS is asked and the answer is cached for 30
 * seconds. Callers that arrive while a check is running share that one detection task. Windows
 * uses a COM cost manager on a thread-pool thread, and Linux parses nmcli output; anything
 * undetectable yields Unknown.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.Versioning;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MineLin.Core;

namespace MineLin.Desktop
{
    public sealed class NetworkPolicy(AppPreferences preferences)
    {
        NetworkCost cached = NetworkCost.Unknown;
        long checkedAt;
        Task<NetworkCost>? pending;

        public async Task<NetworkCost> Cost()
        {
            var policy = preferences.String("networkType", "auto");
            if (policy == "free") return NetworkCost.Unmetered;
            if (policy == "metered") return NetworkCost.Metered;
            // checkedAt of zero means no check has finished yet, so the first call always runs
            // detection.
            if (Environment.TickCount64 - checkedAt < 30_000 && checkedAt > 0) return cached;
            // Clearing pending in finally, even when detection throws, lets the next call after
            // expiry start a fresh detection.
            pending ??= Detect();
            try
            {
                cached = await pending;
                checkedAt = Environment.TickCount64;
                return cached;
            }
            finally { pending = null; }
        }

        async Task<NetworkCost> Detect()
        {
            if (OperatingSystem.IsWindows()) return await Task.Run(Windows);
            if (OperatingSystem.IsLinux() && File.Exists("/usr/bin/nmcli"))
            {
                var startInfo = new ProcessStartInfo("/usr/bin/nmcli")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    RedirectStandardError = true,
                    CreateNoWindow = true
                };
                foreach (var argument in new[] { "-t", "-f", "GENERAL.STATE,GENERAL.METERED", "device", "show" })
                    startInfo.ArgumentList.Add(argument);
                // Forces untranslated nmcli output, so the "100 (connected)" and ":yes" matches
                // below do not depend on locale.
                startInfo.Environment["LC_ALL"] = "C";
                try
                {
                    using var process = Process.Start(startInfo);
                    if (process is null) return NetworkCost.Unknown;
                    // Both streams are drained before waiting, so a full pipe cannot stall the
                    // child process.
                    var output = process.StandardOutput.ReadToEndAsync();
                    var errors = process.StandardError.ReadToEndAsync();
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    // After three seconds the process is killed and the result is Unknown.
                    try { await process.WaitForExitAsync(timeout.Token); }
                    catch (OperationCanceledException) { process.Kill(); return NetworkCost.Unknown; }
                    await errors;
                    // Splits the output into one block per device at blank lines, keeps connected
                    // devices, and takes each one's METERED line, or "" if it has none.
                    var devices = (await output).Split("\n\n").Where(s => s.Contains("100 (connected)")).Select(s => s.Split('\n').FirstOrDefault(x => x.StartsWith("GENERAL.METERED:")) ?? "").ToArray();
                    if (devices.Any(s => s.EndsWith(":yes") || s.EndsWith(":yes (guessed)"))) return NetworkCost.Metered;
                    // Unmetered requires every connected device to say "no"; an empty list or a
                    // device with no METERED line gives Unknown.
                    if (devices.Length > 0 && devices.All(s => s.EndsWith(":no") || s.EndsWith(":no (guessed)"))) return NetworkCost.Unmetered;
                }
                catch (Exception ex) when (ex is Win32Exception or IOException) { }
            }
            return NetworkCost.Unknown;
        }

        [SupportedOSPlatform("windows")]
        static NetworkCost Windows()
        {
            object? manager = null;
            try
            {
                manager = Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("DCB00C01-570F-4A9B-8D69-199FDBA5723B"))!);
                if (manager is not INetworkCostManager costManager) return NetworkCost.Unknown;
                costManager.GetCost(out var cost, 0);
                return Classify(cost);
            }
            catch (System.Runtime.InteropServices.COMException) { return NetworkCost.Unknown; }
            finally { if (manager is not null) System.Runtime.InteropServices.Marshal.FinalReleaseComObject(manager); }
        }

        /// <summary>
        /// Example: flags 1 gives 1 &amp; 0x40006 = 0 with the low bit set, so Unmetered; flags 2
        /// gives 2, so Metered; flags 0 gives Unknown.
        /// </summary>
        public static NetworkCost Classify(uint flags) =>
            (flags & 0x40006) switch
            {
                0 => (flags & 1) == 0 ? NetworkCost.Unknown : NetworkCost.Unmetered,
                _ => NetworkCost.Metered
            };

        [System.Runtime.InteropServices.ComImport]
        [System.Runtime.InteropServices.Guid("DCB00008-570F-4A9B-8D69-199FDBA5723B")]
        [System.Runtime.InteropServices.InterfaceType(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIUnknown)]
        interface INetworkCostManager { void GetCost(out uint cost, nint destination); }
    }
}
