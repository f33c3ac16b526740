namespace Octopus.Platform.Deployment.Packages
{
    /// <summary>
    /// The package version a release selected for one step.
    /// </summary>
    public class PackageStepVersion
    {
        public string StepName { get; set; }
        public string Version { get; set; }
    }
}
