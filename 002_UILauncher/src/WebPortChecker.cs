/*
 * Checks whether a TCP port has a listener and whether the process owning it looks like the
 * backend. IsPortInUse asks the OS for active TCP listeners. IsPortUsedByBackEnd uses
 * GetPidsUsingPort, which parses `netstat -ano` output into owning PIDs, and then looks at each
 * process's name.
 */
using System.Diagnostics;
using System.Net.NetworkInformation;

public static class WebPortChecker
{
    public static bool IsPortInUse(int port)
    {
        var listeners = IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpListeners();
        return listeners.Any(p => p.Port == port);
    }
    public static List<int> GetPidsUsingPort(int port)
    {
        var psi = new ProcessStartInfo
        {
            FileName = "netstat",
            Arguments = "-ano",
            RedirectStandardOutput = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };

        var pids = new List<int>();

        using var p = Process.Start(psi);
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();

        foreach (var line in output.Split('\n'))
        {
            var parts = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length < 5) continue;

            string local = parts[1];
            // The leading colon stops port 5000 from matching a local address ending in ":15000".
            // Every row on that local port counts, whatever its state, so one PID can appear
            // several times until Distinct removes the repeats.
            if (local.EndsWith($":{port}") && int.TryParse(parts[^1], out int pid))
            {
                pids.Add(pid);
            }
        }
        return pids.Distinct().ToList();
    }
    public static bool IsPortUsedByBackEnd(int port)
    {
        var pids = GetPidsUsingPort(port);
        foreach (var pid in pids)
        {
            try
            {
                // A PID whose process has exited or cannot be opened throws, and the empty catch
                // skips it.
                var process = Process.GetProcessById(pid);
                if (process.ProcessName.Contains("BackEnd", StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            catch
            {
            }
        }
        return false;
    }
}
