/*
 * Checks that the instance selection model keeps a chosen instance across refreshes while the
 * store holds it, and falls back to another choice once it is deleted, raising SelectionChanged.
 */
using System;
using System.Linq;
using Octopus.Shared.Configuration;
using Octopus.Tools.Shared.Shell;
using Xunit;

namespace Octopus.Tools.Tests
{
    public class InstanceSelectionTests
    {
        [Fact]
        public void TheSelectionKeepsAnInstalledInstanceAndLeavesOneThatWasDeleted()
        {
            var store = new ApplicationInstanceStore();
            var record = new ApplicationInstanceRecord("select-" + Guid.NewGuid().ToString("N"), ApplicationName.OctopusServer, "/tmp/OctopusServer.config");
            store.SaveInstance(record);
            var selection = new InstanceSelectionModel(store);
            string changedTo = null;
            // Captures the selection each time the event fires, so the test can check that the
            // fallback raised it.
            selection.SelectionChanged += () => changedTo = selection.SelectedInstance;
            try
            {
                selection.Refresh();
                Assert.Contains(selection.Instances, i => i.InstanceName == record.InstanceName);
                selection.SelectedInstance = record.InstanceName;
                selection.Refresh();
                Assert.Equal(record.InstanceName, selection.SelectedInstance);
            }
            finally
            {
                // Deleting in finally keeps the machine-wide store clean even if an assert above
                // fails.
                store.DeleteInstance(record);
            }

            selection.Refresh();
            Assert.NotEqual(record.InstanceName, selection.SelectedInstance);
            // After deletion the selection becomes the first remaining instance name. With no
            // instances left, it becomes DefaultInstanceName.
            Assert.Equal(selection.Instances.Select(i => i.InstanceName).FirstOrDefault() ?? InstanceSelectionModel.DefaultInstanceName, selection.SelectedInstance);
            Assert.Equal(selection.SelectedInstance, changedTo);
        }
    }
}
