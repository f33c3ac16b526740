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
    }
}
