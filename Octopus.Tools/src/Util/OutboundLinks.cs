namespace Octopus.Tools.Util
{
    /// <summary>
    /// The vendor's web pages the tools link to.
    /// </summary>
    public static class OutboundLinks
    {
        public const string HowDoIGetALicense = "http://docs.vendor.example/HowDoIGetALicense";
        public const string HowDoIUpgradeMyLicense = "http://docs.vendor.example/HowDoIUpgradeMyLicense";
        public const string TrialLicense = "http://vendor.example/trial";
    }
}
