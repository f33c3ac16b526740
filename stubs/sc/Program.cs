// Stand-in for sc.exe on a machine without Windows services: create, config, delete, start, stop and
// query, answering in sc.exe's words and exit codes. A service's program (its binpath) is started
// with Mono in the background; its output goes to a log file in the temporary folder. As a Windows
// service reports RUNNING once it has started, the service is START_PENDING until its program has
// written that it is running (a line with "running" in it).
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Microsoft.Win32;

/// <summary>
/// A service's state lives only in its Services registry key and the ProcessId stored there, with
/// no service control manager involved, so stop kills the process and waits for it to exit before
/// printing STOPPED, whereas sc.exe returns at once, usually with STOP_PENDING.
/// </summary>
static class Program
{
    const int ServiceDoesNotExist = 1060, ServiceExists = 1073, NotRunning = 1062, AlreadyRunning = 1056, CannotAcceptControl = 1061;

    static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("Usage: sc.exe create|config|delete|start|stop|query NAME [option= value ...]");
            return 1;
        }
        var command = args[0].ToLowerInvariant();
        var name = args[1];
        var keyName = @"SYSTEM\CurrentControlSet\Services\" + name;
        using (var key = Registry.LocalMachine.OpenSubKey(keyName, true))
        {
            if (command == "create")
            {
                if (key != null) return Fail(command, ServiceExists, "The specified service already exists.");
                using (var created = Registry.LocalMachine.CreateSubKey(keyName)) Configure(created, args);
                Console.WriteLine("[SC] CreateService SUCCESS");
                return 0;
            }
            if (key == null) return Fail(command, ServiceDoesNotExist, "The specified service does not exist as an installed service.");
            var running = IsRunning(key);
            var state = !running ? "STOPPED" : HasStarted(name) ? "RUNNING" : "START_PENDING";
            switch (command)
            {
                case "config":
                    Configure(key, args);
                    Console.WriteLine("[SC] ChangeServiceConfig SUCCESS");
                    return 0;
                case "delete":
                    // sc.exe only marks a running service for deletion and leaves it running,
                    // while here its process is killed and awaited first.
                    if (running) Stop(key);
                    key.Close();
                    Registry.LocalMachine.DeleteSubKeyTree(keyName);
                    Console.WriteLine("[SC] DeleteService SUCCESS");
                    return 0;
                case "start":
                    if (running) return Fail(command, AlreadyRunning, "An instance of the service is already running.");
                    Start(key, name);
                    return Query(name, "START_PENDING");
                case "stop":
                    if (!running) return Fail(command, NotRunning, "The service has not been started.");
                    if (state != "RUNNING") return Fail(command, CannotAcceptControl, "The service cannot accept control messages at this time.");
                    Stop(key);
                    return Query(name, "STOPPED");
                case "query":
                    return Query(name, state);
            }
        }
        Console.WriteLine("[SC] Unknown command: " + command);
        return 1;
    }

    static int Fail(string command, int code, string message)
    {
        Console.WriteLine("[SC] " + command + " FAILED " + code + ":");
        Console.WriteLine();
        Console.WriteLine(message);
        return code;
    }

    static int Query(string name, string state)
    {
        Console.WriteLine();
        Console.WriteLine("SERVICE_NAME: " + name);
        Console.WriteLine("        TYPE               : 10  WIN32_OWN_PROCESS");
        // Only TYPE and STATE are printed, whereas sc.exe also lists the exit codes, checkpoint
        // and wait hint.
        Console.WriteLine("        STATE              : " + (state == "RUNNING" ? 4 : state == "STOPPED" ? 1 : 2) + "  " + state);
        return 0;
    }

    /// <summary>
    /// Options come as pairs, "binpath=" then its value.
    /// </summary>
    static void Configure(RegistryKey key, string[] args)
    {
        for (var i = 2; i + 1 < args.Length; i += 2)
        {
            var option = args[i].TrimEnd('=').ToLowerInvariant();
            key.SetValue(option == "binpath" ? "ImagePath" : option == "displayname" ? "DisplayName" : option, args[i + 1]);
        }
        key.Flush();
    }

    static bool IsRunning(RegistryKey key)
    {
        var processId = key.GetValue("ProcessId") as string;
        return processId != null && IsAlive(processId);
    }

    /// <summary>
    /// A process that has ended but was not yet reaped stays in /proc with the state Z.
    /// </summary>
    static bool IsAlive(string processId)
    {
        var stat = "/proc/" + processId + "/stat";
        if (!File.Exists(stat)) return false;
        var text = File.ReadAllText(stat);
        return text.Substring(text.LastIndexOf(')') + 2, 1) != "Z";
    }

    static string LogFile(string name)
    {
        return Path.Combine(Path.GetTempPath(), "sc-" + name + ".log");
    }

    static bool HasStarted(string name)
    {
        return File.Exists(LogFile(name)) && File.ReadAllText(LogFile(name)).IndexOf("running", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    static void Start(RegistryKey key, string name)
    {
        File.Delete(LogFile(name));
        var shell = new ProcessStartInfo("/bin/sh", "-c \"eval exec mono \\\"$SERVICE_COMMAND\\\" > \\\"$SERVICE_LOG\\\" 2>&1 < /dev/null & echo $!\"")
        {
            UseShellExecute = false,
            RedirectStandardOutput = true
        };
        shell.EnvironmentVariables["SERVICE_COMMAND"] = (string)key.GetValue("ImagePath");
        shell.EnvironmentVariables["SERVICE_LOG"] = LogFile(name);
        using (var process = Process.Start(shell))
        {
            key.SetValue("ProcessId", process.StandardOutput.ReadLine().Trim());
            process.WaitForExit();
        }
        key.Flush();
    }

    static void Stop(RegistryKey key)
    {
        var processId = (string)key.GetValue("ProcessId");
        Process.Start("kill", processId).WaitForExit();
        while (IsAlive(processId)) Thread.Sleep(100);
    }
}
