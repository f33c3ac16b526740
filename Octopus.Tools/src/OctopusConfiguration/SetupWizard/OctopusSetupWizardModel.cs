/*
 * Holds the setup wizard's answers and checks the license page. The constructor fills in defaults
 * and builds the validator last. Four properties notify bindings when they change, and the rest
 * are plain auto-properties. RequestTrialKey posts the trial name, organization and e-mail to the
 * trial address. On success it stores the reply as LicenseKey; on failure it records the error,
 * which the "License" rule set then reports. The error stays set, even after a later successful
 * request, until ResetLastTrialRequest clears it.
 */
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Text;
using FluentValidation;
using Octopus.Client.Model;
using Octopus.Tools.Infrastructure;
using Octopus.Tools.Util;

namespace Octopus.Tools.OctopusConfiguration.SetupWizard
{
    /// <summary>
    /// What the setup wizard's pages collect, for the installer.
    /// </summary>
    public class OctopusSetupWizardModel : ViewModel
    {
        string homeDirectory;
        AuthenticationMode authenticationMode = AuthenticationMode.UsernamePassword;
        bool useCustomServiceAccount;
        string customServiceAccountUser;
        /// <summary>
        /// Null means there is no trial failure to report. Only RequestTrialKey's catch sets it,
        /// and only ResetLastTrialRequest clears it.
        /// </summary>
        string lastTrialRequestError;

        /// <summary>
        /// The home directory defaults to an "Octopus" folder under the machine-wide application
        /// data folder, which is typically C:\ProgramData\Octopus. The port is kept as text, "80".
        /// </summary>
        public OctopusSetupWizardModel(string instanceName)
        {
            InstanceName = instanceName;
            HomeDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Octopus");
            WebPort = "80";
            CheckForUpdates = true;
            IncludeUsageStatistics = true;
            AdministratorUsername = "admin";
            Validator = CreateValidator();
        }

        public string InstanceName { get; set; }

        public string HomeDirectory
        {
            get { return homeDirectory; }
            set
            {
                // An assignment of the same value raises no change event; the other notifying
                // setters work the same way.
                if (value == homeDirectory) return;
                homeDirectory = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// The port is not checked here; GetFullListenUri uses it exactly as typed.
        /// </summary>
        public string WebPort { get; set; }
        public bool CheckForUpdates { get; set; }
        public bool IncludeUsageStatistics { get; set; }
        public string MasterKey { get; set; }

        public AuthenticationMode AuthenticationMode
        {
            get { return authenticationMode; }
            set
            {
                if (value == authenticationMode) return;
                authenticationMode = value;
                OnPropertyChanged();
            }
        }

        /// <summary>
        /// Set for a node that joins a database already set up, whose administrator exists.
        /// </summary>
        public bool UsingExistingOctopusSchema { get; set; }
        public bool CreateNewAdministrator { get; set; }
        public string AdministratorUsername { get; set; }
        public string AdministratorPassword { get; set; }
        public string AdministratorPasswordAgain { get; set; }

        public bool UseCustomServiceAccount
        {
            get { return useCustomServiceAccount; }
            set
            {
                if (value == useCustomServiceAccount) return;
                useCustomServiceAccount = value;
                OnPropertyChanged();
            }
        }

        public string CustomServiceAccountUser
        {
            get { return customServiceAccountUser; }
            set
            {
                if (value == customServiceAccountUser) return;
                customServiceAccountUser = value;
                OnPropertyChanged();
            }
        }

        public string CustomServiceAccountPassword { get; set; }

        public string LicenseKey { get; set; }
        public bool IsFreeLicense { get; set; }
        public string TrialFullName { get; set; }
        public string TrialOrganization { get; set; }
        public string TrialEmail { get; set; }

        public string GetFullListenUri()
        {
            return "http://localhost:" + WebPort + "/";
        }

        /// <summary>
        /// Call this before a retry; otherwise the LicenseKey rule keeps failing with the old
        /// message.
        /// </summary>
        public void ResetLastTrialRequest()
        {
            lastTrialRequestError = null;
        }

        /// <summary>
        /// Asks the vendor's licensing site for a trial key for the trial details; a refusal or
        /// a failure to reach it is kept as the error the "License" rules report.
        /// </summary>
        public bool RequestTrialKey()
        {
            try
            {
                using (var client = new WebClient())
                {
                    // UploadValues sends the three fields as a form-encoded POST.
                    var response = client.UploadValues(OutboundLinks.TrialLicense, new NameValueCollection
                    {
                        { "FullName", TrialFullName },
                        { "Organization", TrialOrganization },
                        { "EmailAddress", TrialEmail }
                    });
                    // The whole reply body, decoded as UTF-8 and untrimmed, becomes the license
                    // key.
                    LicenseKey = Encoding.UTF8.GetString(response);
                    return true;
                }
            }
            catch (Exception ex)
            {
                // Any exception lands here, including the WebException that WebClient throws for
                // an error status. LicenseKey keeps its earlier value.
                lastTrialRequestError = "The trial key could not be requested: " + ex.Message;
                return false;
            }
        }

        IValidator CreateValidator()
        {
            var validator = new InlineValidator<OctopusSetupWizardModel>();
            // These rules run only when validation asks for the "License" rule set.
            validator.RuleSet("License", () =>
            {
                validator.RuleFor(m => m.TrialFullName).NotEmpty().WithMessage("Please enter your name");
                validator.RuleFor(m => m.TrialOrganization).NotEmpty().WithMessage("Please enter your organization");
                validator.RuleFor(m => m.TrialEmail).EmailAddress().NotEmpty().WithMessage("Please enter a valid e-mail address");
                // The check ignores the key itself and fails while a trial error is stored, using
                // that error's text as the message.
                validator.RuleFor(m => m.LicenseKey).Must((m, key) => m.lastTrialRequestError == null).WithMessage(m => m.lastTrialRequestError);
            });
            return validator;
        }
    }
}
