/*
 * Code-behind for the wizard tab where the Octopus home directory is chosen. The tab binds to the
 * shared setup model, and its Browse button writes the chosen folder back to model.HomeDirectory.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Forms;
using Octopus.Tools.Shared.Shell;
using Application = System.Windows.Forms.Application;
using TextBox = System.Windows.Controls.TextBox;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views
{
    public partial class StorageTab : TabView
    {
        OctopusSetupWizardModel model;

        public StorageTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();
            this.DataContext = this.model = model;
        }

        void BrowseButtonClicked(object sender, RoutedEventArgs e)
        {
            DoBrowse(s => model.HomeDirectory = s);
        }

        /// <summary>
        /// Opens the folder dialog at the current home directory when that folder exists, and at
        /// the My Computer root otherwise. A chosen path is passed to the store callback, after
        /// which the working directory captured at the start is set back, so the process directory
        /// matches what it was before the dialog.
        /// </summary>
        void DoBrowse(Action<string> store)
        {
            var originalWorkingDir = Environment.CurrentDirectory;

            var dialog = new FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;
            dialog.Description = "Choose where you would like Octopus data to be saved.";
            if (Directory.Exists(model.HomeDirectory))
            {
                dialog.SelectedPath = model.HomeDirectory;
            }
            else
            {
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
            }

            var result = dialog.ShowDialog();
            if (result == DialogResult.Cancel)
                return;

            store(dialog.SelectedPath);

            Environment.CurrentDirectory = originalWorkingDir;
        }
    }
}
