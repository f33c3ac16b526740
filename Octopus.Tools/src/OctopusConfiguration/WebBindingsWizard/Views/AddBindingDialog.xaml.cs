/*
 * Collects a listening address and, for HTTPS, a machine certificate, then hands both back to the
 * caller. The static ShowDialog creates the window, and the constructor binds a nested
 * AddBindingModel as DataContext so the form fields write straight into the model's setters. The
 * certificate links either pick a certificate from the LocalMachine WebHosting and My stores or
 * create a self-signed one and install it in My. The Add button checks the "Binding" rules and
 * closes with a true result only when the model reports it is valid, and ShowDialog then builds
 * the Uri from that model.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Windows;
using System.Windows.Controls;
using FluentValidation;
using Octopus.Shared.Security;
using Octopus.Tools.Infrastructure;

namespace Octopus.Tools.OctopusConfiguration.WebBindingsWizard.Views
{
    public partial class AddBindingDialog : Window
    {
        readonly AddBindingModel model;

        public AddBindingDialog()
        {
            InitializeComponent();
            // The XAML bindings resolve against this model, and the field keeps the same instance
            // for the event handlers and for ShowDialog.
            DataContext = model = new AddBindingModel();
            // These strings must match the "https" literal that IsSsl compares against.
            schemeCombo.ItemsSource = new[] { "http", "https" };
            Loaded += AddBindingDialogLoaded;
        }

        void AddBindingDialogLoaded(object sender, RoutedEventArgs e)
        {
            schemeCombo.Focus();
        }

        public static bool ShowDialog(Window owner, out Uri uri, out CertificateReference certificate)
        {
            var dialog = new AddBindingDialog {Owner = owner};
            var result = dialog.ShowDialog();
            uri = null;
            certificate = null;
            if (result.HasValue && result.Value)
            {
                // A true result comes only from AddClicked after validation, which includes the
                // rule that this same string parses as an absolute URI.
                uri = new Uri(dialog.model.GetFullListenUri());
                if (dialog.model.IsSsl)
                {
                    certificate = dialog.model.Certificate;
                }
            }
            // A null dialog result counts as a cancel.
            return result.HasValue ? result.Value : false;
        }

        void GenerateNewCertificate(object sender, RoutedEventArgs e)
        {
            var subject = CertificateNameDialog.ShowDialog(Window.GetWindow(this));

            // An empty or whitespace subject means the naming dialog was abandoned, so nothing is
            // generated and any current certificate is kept.
            if(string.IsNullOrWhiteSpace(subject))
                return;

            var certificateGenerator = new CertificateGenerator();

            var buffer = certificateGenerator.GenerateNew("CN=" + subject).Export(X509ContentType.Pfx);

            ///
            /// When we create a certificate, it has a key container set up which is inaccessible to anyone. This
            /// will cause problems when the application pool identity attempts to load it - they need to have
            /// a MachineKeyContainer which can be accessed, not a UserKeyContainer.
            /// 
            /// To accomplish this, we export the certificate we just created and import it again with a
            /// machine key set, marked as exportable and persisted.
            /// 
            var tempFile = Path.Combine(Path.GetTempPath(), "Octo-" + Guid.NewGuid());
            // The temp file is deleted in the finally block even if the import throws, so the
            // exported key material does not stay on disk.
            X509Certificate2 cert;
            try
            {
                File.WriteAllBytes(tempFile, buffer);

                cert = new X509Certificate2(tempFile, (string) null,
                    X509KeyStorageFlags.MachineKeySet | X509KeyStorageFlags.Exportable |
                    X509KeyStorageFlags.PersistKeySet);
            }
            finally
            {
                File.Delete(tempFile);
            }

            // It is installed in LocalMachine My, which matches the "My" store name recorded in
            // the reference below.
            var store = new X509Store(StoreName.My, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadWrite);
            store.Add(cert);
            store.Close();

            model.Certificate = new CertificateReference(cert, "My");
        }

        void SelectExistingCertificate(object sender, RoutedEventArgs e)
        {
            var webhostingCertificates = GetCertificates("WebHosting");
            var myCertificates = GetCertificates("My");
            // Only certificates that have private keys reach the picker; one present in both
            // stores is listed twice.
            var candidates = new X509Certificate2Collection();
            candidates.AddRange(webhostingCertificates);
            candidates.AddRange(myCertificates);
            var selected = X509Certificate2UI.SelectFromCollection(candidates, "Select a certificate", "Choose the HTTPS certificate you wish to use from the list below. If the certificate you want isn't listed, import it to the Web Hosting or Personal certificate stores in the Local Computer store. The certificate must have a private key associated with it.", X509SelectionFlag.SingleSelection, new System.Windows.Interop.WindowInteropHelper(this).Handle);
            if (selected.Count > 0)
            {
                // Because WebHosting is checked first, a certificate found in both stores is
                // recorded under WebHosting.
                var storeName = (webhostingCertificates.Contains(selected[0]) ? "WebHosting" : "My");
                model.Certificate = new CertificateReference(selected[0], storeName);
            }
        }

        /// <summary>
        /// Opens the store read-only and keeps only certificates with a private key, since a
        /// binding cannot use one without it.
        /// </summary>
        static X509Certificate2Collection GetCertificates(string storeName)
        {
            var store = new X509Store(storeName, StoreLocation.LocalMachine);
            store.Open(OpenFlags.ReadOnly);
            var certificates = new X509Certificate2Collection();
            foreach (var cert in store.Certificates)
            {
                if (cert.HasPrivateKey) certificates.Add(cert);
            }
            store.Close();
            return certificates;
        }

        void AddClicked(object sender, RoutedEventArgs e)
        {
            // The name must match the rule set declared in CreateValidator for those rules to be
            // the ones applied.
            model.PushRuleSet("Binding");
            model.Validate();
            if (model.IsValid)
            {
                DialogResult = true;
                this.Close();
            }
        }

        void CancelClicked(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            this.Close();
        }

        public class AddBindingModel : ViewModel
        {
            string scheme;
            string host;
            string port;
            string virtualDirectory;
            CertificateReference certificate;

            public AddBindingModel()
            {
                Scheme = "http";
                Port = "80";
                Host = "localhost";
                VirtualDirectory = "/";
                Validator = CreateValidator();
            }

            public bool IsSsl
            {
                get { return Scheme == "https"; }
            }

            public string Scheme
            {
                get { return scheme; }
                set
                {
                    if (value == scheme) return;
                    scheme = value;
                    // A null property name tells WPF that every property changed, so all bindings
                    // refresh, IsSsl included, and the certificate panel shows or hides.
                    OnPropertyChanged(null);
                    OnPropertyChanged("IsSsl");
                    // Only an untouched default port is moved: going from http/80 to https gives
                    // 443, while 8080 is kept, and switching back to http never restores 80.
                    if (Port == "80" && IsSsl)
                    {
                        Port = "443";
                    }
                }
            }

            public string Host
            {
                get { return host; }
                set
                {
                    if (value == host) return;
                    host = value;
                    OnPropertyChanged(null);
                }
            }

            public string Port
            {
                get { return port; }
                set
                {
                    if (value == port) return;
                    port = value;
                    OnPropertyChanged(null);
                }
            }

            public string VirtualDirectory
            {
                get { return virtualDirectory; }
                set
                {
                    if (value == virtualDirectory) return;
                    virtualDirectory = value;
                    OnPropertyChanged(null);
                }
            }

            public CertificateReference Certificate
            {
                get { return certificate; }
                set
                {
                    // Equals rather than == lets a reference that reports itself equal skip the
                    // notification.
                    if (Equals(value, certificate)) return;
                    certificate = value;
                    OnPropertyChanged(null);
                    OnPropertyChanged("CertificateSummary");
                }
            }

            public string CertificateSummary
            {
                get
                {
                    // This text appears in the HTTPS panel; a null certificate shows the
                    // placeholder.
                    return certificate != null ? certificate.SubjectName + " (store: " + certificate.StoreName + ")" : "No certificate selected";
                }
            }

            public string GetFullListenUri()
            {
                return Scheme + "://" + Host + ":" + Port + VirtualDirectory;
            }

            /// <summary>
            /// The argument is ignored and the whole assembled URI is parsed, so a bad host or port
            /// also fails this rule even though it is attached to VirtualDirectory.
            /// </summary>
            bool BeAValidUri(string arg)
            {
                Uri _;
                return Uri.TryCreate(GetFullListenUri(), UriKind.Absolute, out _);
            }

            IValidator CreateValidator()
            {
                var validator = new InlineValidator<AddBindingModel>();

                validator.RuleSet("Binding", () =>
                {
                    // Only digits are checked here, not the range, so "99999" passes this rule.
                    validator.RuleFor(m => m.Port).Matches(@"^[0-9]+$").WithMessage("Please enter a valid TCP port number");
                    validator.RuleFor(m => m.VirtualDirectory).NotEmpty().WithMessage("Please enter a virtual directory, or '/'");
                    validator.RuleFor(m => m.VirtualDirectory).Must(BeAValidUri).WithMessage("The URI would not be valid");
                    // The When condition covers only this rule; an HTTP binding may still hold a
                    // certificate, but ShowDialog discards it.
                    validator.RuleFor(m => m.Certificate).NotNull().When(s => s.IsSsl).WithMessage("Please select or generate a certificate for HTTPS bindings");
                });
                return validator;
            }
        }

    }
}
