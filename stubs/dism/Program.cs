// Stand-in for dism.exe on a machine without Windows: "/online /get-features /format:table" lists
// the optional features it knows with their states, and "/online /enable-feature /featurename:NAME"
// (or /disable-feature) records a feature's new state. States are kept under one registry key.
using System;
using System.Linq;
using Microsoft.Win32;

/// <summary>
/// Nothing is installed or removed: enable and disable only write Enabled or Disabled under the
/// registry key, accepting any feature name, and /format is ignored, so the list is always this
/// table.
/// </summary>
static class Program
{
    const string FeaturesKey = @"SOFTWARE\Microsoft\Windows\CurrentVersion\OptionalFeatures";

    static int Main(string[] args)
    {
        Console.WriteLine("Deployment Image Servicing and Management tool (stand-in)");
        Console.WriteLine();
        var options = args.Select(a => a.ToLowerInvariant()).ToList();
        var names = args.Where(a => a.StartsWith("/featurename:", StringComparison.OrdinalIgnoreCase)).Select(a => a.Substring("/featurename:".Length)).ToList();
        if (!options.Contains("/online"))
        {
            Console.WriteLine("Error: 87\r\n\r\nOnly /online is supported.");
            return 87;
        }
        using (var key = Registry.LocalMachine.CreateSubKey(FeaturesKey))
        {
            if (options.Contains("/get-features"))
            {
                Console.WriteLine("------------------------------------------- | --------");
                Console.WriteLine("Feature Name                                | State");
                Console.WriteLine("------------------------------------------- | --------");
                foreach (var name in key.GetValueNames().OrderBy(n => n))
                    Console.WriteLine(name.PadRight(43) + " | " + key.GetValue(name));
            }
            else if ((options.Contains("/enable-feature") || options.Contains("/disable-feature")) && names.Count > 0)
            {
                foreach (var name in names)
                    key.SetValue(name, options.Contains("/enable-feature") ? "Enabled" : "Disabled");
                key.Flush();
            }
            else
            {
                Console.WriteLine("Error: 87\r\n\r\nUsage: dism.exe /online /get-features /format:table | /enable-feature /featurename:NAME");
                return 87;
            }
        }
        Console.WriteLine();
        Console.WriteLine("The operation completed successfully.");
        return 0;
    }
}
