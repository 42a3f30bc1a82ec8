/*
 * Keeps the display and system from idle sleep while enabled. On Windows it sets thread execution
 * flags; elsewhere it runs a helper process that holds a sleep block until killed. Set ignores
 * repeated calls with the same value, and Dispose turns the block off.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace MineLin.Desktop;

internal sealed class DisplayAwake : IDisposable
{
    private bool active;
    private Process? helper;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint state);

    public void Set(bool enabled)
    {
        if (active == enabled) return;
        active = enabled;
        if (OperatingSystem.IsWindows())
        {
            const uint continuous = 0x80000000;
            // ES_CONTINUOUS combined with system-required and display-required. ES_CONTINUOUS
            // alone clears them, and the flags belong to the calling thread.
            SetThreadExecutionState(enabled ? continuous | 0x00000001 | 0x00000002 : continuous);
            return;
        }
        if (!enabled)
        {
            if (helper is not null) { try { if (!helper.HasExited) helper.Kill(true); } catch (InvalidOperationException) { } helper.Dispose(); helper = null; }
            return;
        }
        var command = OperatingSystem.IsMacOS() ? "/usr/bin/caffeinate" : "/usr/bin/systemd-inhibit";
        if (!File.Exists(command)) return;
        var info = new ProcessStartInfo(command) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardError = true, RedirectStandardOutput = true };
        foreach (var argument in OperatingSystem.IsMacOS() ? new[] { "-di" } : new[] { "--what=idle:sleep", "--mode=block", "--why=Odtwarzanie MineLin", "sleep", "infinity" }) info.ArgumentList.Add(argument);
        // Both pipes are drained in the background so the helper cannot stall on a full buffer,
        // and a failed start is ignored.
        try { helper = Process.Start(info); if (helper is not null) { _ = helper.StandardError.ReadToEndAsync(); _ = helper.StandardOutput.ReadToEndAsync(); } }
        catch (System.ComponentModel.Win32Exception) { }
    }

    public void Dispose() => Set(false);
}
