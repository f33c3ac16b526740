using System.Collections.Generic;

namespace Octopus.Tools.PreReq
{
    /// <summary>
    /// One check of the machine, with the message shown while it runs.
    /// </summary>
    public interface IPrerequisite
    {
        string StatusMessage { get; }
        PrerequisiteCheckResult Check();
    }

    /// <summary>
    /// The checks one kind of installation needs, in the order they run.
    /// </summary>
    public interface IPrerequisiteProfile
    {
        IEnumerable<IPrerequisite> Prerequisites { get; }
    }

    public enum DismFeatureState
    {
        Unknown,
        Enabled,
        Disabled,
        EnablePending,
        DisablePending,
        DisabledWithPayloadRemoved
    }

    /// <summary>
    /// Runs a program and answers all it wrote.
    /// </summary>
    public static class SilentProcessRunner
    {
        public static string ExecuteCommand(string executable, string arguments)
        {
            var output = new System.Text.StringBuilder();
            Octopus.Shared.Startup.SilentProcessRunner.ExecuteCommand(executable, arguments, null, line => output.AppendLine(line), line => output.AppendLine(line));
            return output.ToString();
        }
    }
}
