/*
 * Checks which prerequisites the server, tentacle and Windows-authentication profiles contain and
 * what their checks report. The PowerShell check reads a key under HKLM, which the test deletes
 * and recreates. The Windows feature check is driven by running dism.exe, which the constructor
 * makes resolve from the test folder on PATH.
 */
using System.Linq;
using Microsoft.Win32;
using Octopus.Tools.PreReq;
using Xunit;

namespace Octopus.Tools.Tests
{
    public class PrerequisiteTests
    {
        public PrerequisiteTests()
        {
            Machine.UseStandIns();
        }

        [Fact]
        public void TheServerNeedsWindows2008AndPowerShellWhichTheRegistryRecords()
        {
            var checks = new OctopusServerPrerequisiteProfile().Prerequisites.ToList();
            Assert.IsType<Windows2008AndAbovePrerequisite>(checks[0]);
            var powerShell = Assert.IsType<PowerShellPrerequisite>(checks[1]);
            Assert.IsType<PowerShellPrerequisite>(Assert.Single(new TentaclePrerequisiteProfile().Prerequisites));

            // Passing false means no exception is thrown if the key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Microsoft\PowerShell\1", false);
            var missing = powerShell.Check();
            Assert.False(missing.Success);
            Assert.Equal("Windows PowerShell 2.0 or above is required, and it does not appear to be installed.", missing.Message);

            // Writing Install = 1 under the key is what makes the check pass.
            using (var key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\PowerShell\1"))
                key.SetValue("Install", 1);
            Assert.True(powerShell.Check().Success);
        }

        [Fact]
        public void AMissingWindowsFeatureFailsWithTheDismCommandThatEnablesIt()
        {
            // Disabling the feature first makes the check below fail.
            SilentProcessRunner.ExecuteCommand("dism.exe", "/online /disable-feature /featurename:IIS-WindowsAuthentication");
            var check = Assert.Single(new WindowsAuthenticationPrerequisiteProfile().Prerequisites);

            var result = check.Check();
            Assert.False(result.Success);
            Assert.Equal("The following Windows features are not enabled: IIS-WindowsAuthentication. Please enable them by running the following command from an elevated command prompt:", result.Message);
            Assert.Equal("dism.exe /online /enable-feature /featurename:IIS-WindowsAuthentication", result.CommandLineSolution);

            // Splitting at the first space gives the program name and the rest as its arguments.
            // Running it enables the feature, so the next check succeeds.
            var solution = result.CommandLineSolution.Split(new[] { ' ' }, 2);
            SilentProcessRunner.ExecuteCommand(solution[0], solution[1]);
            Assert.True(check.Check().Success);
        }

        [Fact]
        public void WithoutAspNetRegIisTheAspNetCheckFails()
        {
            // The check fails when aspnet_regiis.exe cannot be located.
            var result = new AspNetPrerequisite().Check();
            Assert.False(result.Success);
            Assert.Equal("Could not locate aspnet_regiis.exe", result.Message);
        }
    }
}
