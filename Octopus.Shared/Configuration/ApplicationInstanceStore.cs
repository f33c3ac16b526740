using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Octopus.Shared.Configuration
{
    public enum ApplicationName
    {
        OctopusServer,
        Octopus = OctopusServer
    }

    public class ApplicationInstanceRecord
    {
        public ApplicationInstanceRecord(string instanceName, ApplicationName applicationName, string configurationFilePath)
        {
            InstanceName = instanceName;
            ApplicationName = applicationName;
            ConfigurationFilePath = configurationFilePath;
        }

        public string InstanceName { get; private set; }
        public ApplicationName ApplicationName { get; private set; }
        public string ConfigurationFilePath { get; private set; }
    }

    public interface IApplicationInstanceStore
    {
        ApplicationInstanceRecord GetInstance(ApplicationName name, string instanceName);
        IList<ApplicationInstanceRecord> ListInstances(ApplicationName name);
        void SaveInstance(ApplicationInstanceRecord instanceRecord);
        void DeleteInstance(ApplicationInstanceRecord instanceRecord);
    }

    /// <summary>
    /// Keeps each instance's settings file path in the machine's registry, under
    /// Software\Octopus\{application}\{instance}.
    /// </summary>
    public class ApplicationInstanceStore : IApplicationInstanceStore
    {
        const string KeyName = @"Software\Octopus";
        const string ConfigurationFilePathValue = "ConfigurationFilePath";

        public ApplicationInstanceRecord GetInstance(ApplicationName name, string instanceName)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyName + @"\" + name + @"\" + instanceName))
            {
                var path = key == null ? null : key.GetValue(ConfigurationFilePathValue) as string;
                return path == null ? null : new ApplicationInstanceRecord(instanceName, name, path);
            }
        }

        public IList<ApplicationInstanceRecord> ListInstances(ApplicationName name)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyName + @"\" + name))
            {
                if (key == null) return new List<ApplicationInstanceRecord>();
                return key.GetSubKeyNames().Select(instanceName => GetInstance(name, instanceName)).Where(i => i != null).ToList();
            }
        }

        public void SaveInstance(ApplicationInstanceRecord instanceRecord)
        {
            using (var key = Registry.LocalMachine.CreateSubKey(KeyName + @"\" + instanceRecord.ApplicationName + @"\" + instanceRecord.InstanceName))
            {
                key.SetValue(ConfigurationFilePathValue, instanceRecord.ConfigurationFilePath);
                // Mono keeps its registry in files that it writes later unless flushed.
                key.Flush();
            }
        }

        public void DeleteInstance(ApplicationInstanceRecord instanceRecord)
        {
            using (var key = Registry.LocalMachine.OpenSubKey(KeyName + @"\" + instanceRecord.ApplicationName, true))
            {
                if (key != null) key.DeleteSubKeyTree(instanceRecord.InstanceName, false);
            }
        }
    }
}
