/*
 * Code-behind for the wizard tab where the user picks the data folder. The Browse button opens a
 * folder picker that starts at the model's current folder when it exists. The chosen path is
 * written back to the wizard model that all tabs share.
 */
using System;
using System.IO;
using System.Windows;
using Octopus.Tools.Shared.Shell;
using Octopus.Tools.Util;
using Brush = System.Windows.Media.Brush;
using Color = System.Windows.Media.Color;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views
{
    public partial class HomeTab : TabView
    {
        readonly OctopusSetupWizardModel model;

        public HomeTab(OctopusSetupWizardModel model)
        {
            InitializeComponent();
            DataContext = this.model = model;
        }

        void BrowseButtonClicked(object sender, RoutedEventArgs e)
        {
            DoBrowse(
                s =>
                {
                    model.HomeDirectory = s;
                });
        }

        void DoBrowse(Action<string> store)
        {
            // The process working directory is captured here so it can be put back after a chosen
            // path has been stored.
            var currentDirectory = Environment.CurrentDirectory;
            var dialog = new System.Windows.Forms.FolderBrowserDialog();
            dialog.ShowNewFolderButton = true;
            dialog.Description = "Choose where you would like Octopus data to be saved.";
            // If the folder exists, the dialog opens on it. A null, empty or missing path makes
            // the dialog start at My Computer instead.
            if (Directory.Exists(model.HomeDirectory))
            {
                dialog.SelectedPath = model.HomeDirectory;
            }
            else
            {
                dialog.RootFolder = Environment.SpecialFolder.MyComputer;
            }

            var result = dialog.ShowDialog();
            // On Cancel nothing is stored and the model keeps its previous folder.
            if (result == System.Windows.Forms.DialogResult.Cancel)
                return;

            store(dialog.SelectedPath);
            Environment.CurrentDirectory = currentDirectory;
        }
    }
}
