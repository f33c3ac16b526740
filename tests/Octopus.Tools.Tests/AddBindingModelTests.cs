/*
 * Checks the add-binding dialog's model: the listen URI it builds from scheme, port and virtual
 * directory, and the messages its Binding rule set reports. Validate is called after each change,
 * before IsValid or the per-field indexer is read.
 */
using Octopus.Shared.Security;
using Octopus.Tools.OctopusConfiguration.WebBindingsWizard.Views;
using Xunit;

namespace Octopus.Tools.Tests
{
    public class AddBindingModelTests
    {
        [Fact]
        public void ABindingStartsAtHttpOnPort80AndHttpsMovesOnlyThatPort()
        {
            var model = new AddBindingDialog.AddBindingModel();
            Assert.Equal("http://localhost:80/", model.GetFullListenUri());

            model.Scheme = "https";
            Assert.True(model.IsSsl);
            Assert.Equal("https://localhost:443/", model.GetFullListenUri());

            model.Port = "8443";
            model.Scheme = "http";
            model.Scheme = "https";
            Assert.Equal("8443", model.Port);
        }

        [Fact]
        public void TheBindingRulesNeedADigitPortAVirtualDirectoryAValidUriAndACertificateForHttps()
        {
            var model = new AddBindingDialog.AddBindingModel();
            // The Binding rules are pushed before the first Validate, and with its defaults the
            // model passes them.
            model.PushRuleSet("Binding");
            model.Validate();
            Assert.True(model.IsValid);

            // "80a" fails the port rule. The empty virtual directory fails both its own rule and
            // the whole-URI check, so its entry holds several messages, hence Contains.
            model.Port = "80a";
            model.VirtualDirectory = "";
            model.Validate();
            Assert.False(model.IsValid);
            Assert.Equal("Please enter a valid TCP port number", model["Port"]);
            Assert.Contains("Please enter a virtual directory, or '/'", model["VirtualDirectory"]);
            Assert.Contains("The URI would not be valid", model["VirtualDirectory"]);

            model.Port = "443";
            model.VirtualDirectory = "/octopus";
            model.Scheme = "https";
            model.Validate();
            Assert.Equal("Please select or generate a certificate for HTTPS bindings", model["Certificate"]);

            // A freshly generated certificate in the My store satisfies the HTTPS rule. The
            // virtual directory is appended without a trailing slash.
            model.Certificate = new CertificateReference(new CertificateGenerator().GenerateNew("CN=octopus"), "My");
            model.Validate();
            Assert.True(model.IsValid);
            Assert.Equal("https://localhost:443/octopus", model.GetFullListenUri());
        }
    }
}
