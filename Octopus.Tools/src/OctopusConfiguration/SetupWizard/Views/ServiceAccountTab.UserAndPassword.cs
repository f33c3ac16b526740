/*
 * The service account tab's user picker and password check. It lets the user pick a Windows user
 * with the directory object picker and stores the result in the model. It also compares the two
 * password boxes and shows or clears the mismatch message.
 */
using System;
using System.Linq;
using System.Windows;
using Octopus.Tools.Shared.Dialogs;
using Tulpep.ActiveDirectoryObjectPicker;
using ObjectType = Tulpep.ActiveDirectoryObjectPicker.ObjectTypes;
using Location = Tulpep.ActiveDirectoryObjectPicker.Locations;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard.Views
{
    public partial class ServiceAccountTab
    {
        void SelectUser(object sender, RoutedEventArgs e)
        {
            try
            {
                var connectedToDomain = ActiveDirectory.IsMachineConnectedToDomain();
                // On a domain-joined machine the picker starts in the global catalog, otherwise on
                // the local computer. All locations stay allowed either way.
                var objectPickerDialog = new DirectoryObjectPickerDialog
                {
                    AllowedObjectTypes = ObjectType.Users,
                    DefaultObjectTypes = ObjectType.Users,
                    AllowedLocations = Location.All,
                    DefaultLocations = connectedToDomain ? Location.GlobalCatalog : Location.LocalComputer,
                };

                if (objectPickerDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    var selectedUser = objectPickerDialog.SelectedObject;
                    // The name that GetDomainName derives from the selected object's directory
                    // path becomes the model's custom service user.
                    model.CustomServiceAccountUser = ActiveDirectory.GetDomainName(selectedUser.Path);
                }
            }
            catch (Exception ex)
            {
                // Any failure, including errors from the domain check or the picker, is shown in
                // an error dialog instead of escaping the click handler.
                ErrorDialog.ShowDialog("Select-User Error", ex, true);
            }
        }

        bool ConfirmPasswords()
        {
            // The ordinal comparison makes the match exact and case-sensitive, and two empty boxes
            // count as a match.
            if (!ConfirmPasswordBox.Password.Equals(PasswordBox.Password, StringComparison.Ordinal))
            {
                ConfirmPasswordErrorMessage.HasError = true;
                ConfirmPasswordErrorMessage.Error = "Passwords do not match";
                return false;
            }

            ConfirmPasswordErrorMessage.HasError = false;
            ConfirmPasswordErrorMessage.Error = null;
            return true;
        }
    }
}
