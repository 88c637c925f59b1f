/*
 * Drives the signature-validation screen. Browse stores a chosen file path and clears any earlier
 * result. Validate runs the validation service, publishes its result, and then, if enabled, starts
 * online revocation checks for each signer certificate and each timestamp certificate at the same
 * time. Those checks run chain building on the thread pool and write their outcome back into the
 * SignatureValidationDetail items that are already shown. The certificate commands export a
 * certificate to a temporary .cer file and open it with the shell's associated viewer.
 */
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using Microsoft.Win32;
using XmlSigner.Models;
using XmlSigner.Services;

namespace XmlSigner.ViewModels
{
    public class ValidationViewModel : BaseViewModel
    {
        private readonly XmlValidationService _service = new();

        private string _filePath = "";
        private ValidationResultItem? _result;
        /// <summary>
        /// Revocation checking is on by default for each new view model.
        /// </summary>
        private bool _checkRevocation = true;

        public ValidationViewModel()
        {
            BrowseCommand            = new RelayCommand(Browse);
            ValidateCommand          = new RelayCommand(Validate, CanValidate);
            ShowCertificateCommand   = new RelayCommand<SignatureValidationDetail>(ShowCertificate);
            ShowTsaCertificateCommand = new RelayCommand<SignatureValidationDetail>(ShowTsaCertificate);
        }

        public string FilePath
        {
            get => _filePath;
            set => Set(ref _filePath, value);
        }

        public ValidationResultItem? Result
        {
            get => _result;
            set => Set(ref _result, value);
        }

        /// <summary>
        /// When true, after local validation we also check the embedded certificate for
        /// revocation via CRL / OCSP (requires internet access).
        /// </summary>
        public bool CheckRevocation
        {
            get => _checkRevocation;
            set => Set(ref _checkRevocation, value);
        }

        public ICommand BrowseCommand { get; }
        public ICommand ValidateCommand { get; }
        public ICommand ShowCertificateCommand { get; }
        public ICommand ShowTsaCertificateCommand { get; }

        // ── Command handlers ─────────────────────────────────────────────────

        private void Browse()
        {
            var dlg = new OpenFileDialog
            {
                Title  = "Odaberi potpisanu XML datoteku",
                Filter = "XML datoteke (*.xml)|*.xml|Sve datoteke (*.*)|*.*"
            };

            if (dlg.ShowDialog() != true) return;

            FilePath = dlg.FileName;
            // Clears the result because it described the previously selected file.
            Result   = null;
        }

        /// <summary>
        /// The file's existence is checked again on every evaluation, so a file deleted after
        /// browsing disables validation.
        /// </summary>
        private bool CanValidate() => !string.IsNullOrWhiteSpace(FilePath) && File.Exists(FilePath);

        private async void Validate()
        {
            // Clears the old result first so nothing stale stays visible while the service runs.
            Result = null;

            // The service runs synchronously on the calling thread. Result is set before the
            // revocation checks so they update items that are already bound.
            var result = _service.Validate(FilePath);
            Result = result;

            // Revocation check is opt-in — only runs if the user enabled the checkbox.
            if (!CheckRevocation || result.Signatures.Count == 0) return;

            var tasks = new System.Collections.Generic.List<System.Threading.Tasks.Task>();

            foreach (var sig in result.Signatures)
            {
                // Signer and timestamp checks for the same signature run concurrently with each
                // other and with the checks for every other signature.
                if (sig.EmbeddedCertificate != null)
                    tasks.Add(CheckRevocationForSignature(sig));

                if (sig.TimestampCertificate != null)
                    tasks.Add(CheckTsaRevocationForSignature(sig));
            }

            // Neither check method lets exceptions escape, because each records failures in its
            // own status text, so WhenAll completes once every check has finished.
            await System.Threading.Tasks.Task.WhenAll(tasks);
        }

        private static async System.Threading.Tasks.Task CheckRevocationForSignature(SignatureValidationDetail sig)
        {
            // The checking flag is raised before any work starts. The finally block clears it and
            // marks a result as present, even after an exception.
            sig.IsCheckingRevocation = true;
            try
            {
                var cert = sig.EmbeddedCertificate!;
                // Chain building can block on network fetches for up to the 15-second retrieval
                // timeout, so it runs on the thread pool.
                var (valid, message) = await System.Threading.Tasks.Task.Run(() => DoRevocationCheck(cert));

                sig.IsRevocationValid   = valid;
                // When the chain fails without status text (message is null), a generic failure
                // text is shown instead.
                sig.RevocationStatusText = valid
                    ? "Certifikat nije opozvan — CRL/OCSP provjera uspješna."
                    : message ?? "Provjera opoziva nije uspjela.";
            }
            catch (System.Exception ex)
            {
                sig.IsRevocationValid    = false;
                sig.RevocationStatusText = "Greška pri provjeri opoziva: " + ex.Message;
            }
            finally
            {
                sig.IsCheckingRevocation = false;
                sig.HasRevocationResult  = true;
            }
        }

        private static async System.Threading.Tasks.Task CheckTsaRevocationForSignature(SignatureValidationDetail sig)
        {
            // Same flag handling as the signer check, but using the TSA-specific properties.
            sig.IsTsaCheckingRevocation = true;
            try
            {
                var cert = sig.TimestampCertificate!;
                var (valid, message) = await System.Threading.Tasks.Task.Run(() => DoRevocationCheck(cert));

                sig.IsTsaRevocationValid   = valid;
                sig.TsaRevocationStatusText = valid
                    ? "TSA certifikat nije opozvan — CRL/OCSP provjera uspješna."
                    : message ?? "Provjera opoziva TSA certifikata nije uspjela.";
            }
            catch (System.Exception ex)
            {
                sig.IsTsaRevocationValid    = false;
                sig.TsaRevocationStatusText = "Greška pri provjeri opoziva TSA: " + ex.Message;
            }
            finally
            {
                sig.IsTsaCheckingRevocation = false;
                sig.TsaHasRevocationResult  = true;
            }
        }

        /// <summary>
        /// Returns false for any chain problem, not only revocation, for example an untrusted root
        /// or an expired certificate in the chain.
        /// </summary>
        private static (bool valid, string? message) DoRevocationCheck(X509Certificate2 cert)
        {
            using var chain = new X509Chain();
            chain.ChainPolicy.RevocationMode    = X509RevocationMode.Online;
            // Revocation is checked for every certificate in the chain, not just the end
            // certificate.
            chain.ChainPolicy.RevocationFlag    = X509RevocationFlag.EntireChain;
            chain.ChainPolicy.UrlRetrievalTimeout = System.TimeSpan.FromSeconds(15);
            // Uses the current time, not the signing time, so a certificate that has expired since
            // signing fails this check.
            chain.ChainPolicy.VerificationTime  = System.DateTime.Now;

            bool valid = chain.Build(cert);
            // Joins non-empty status texts with "; ". For example, statuses "A " and "" become
            // "A". No text at all gives null, and the caller then falls back to its default
            // message.
            string? message = string.Join("; ",
                chain.ChainStatus
                     .Select(s => s.StatusInformation.Trim())
                     .Where(s => !string.IsNullOrEmpty(s)));

            return (valid, string.IsNullOrEmpty(message) ? null : message);
        }

        private static void ShowCertificate(SignatureValidationDetail? sig)
        {
            var cert = sig?.EmbeddedCertificate;
            if (cert == null) return;
            OpenCertificateFile(cert);
        }

        private static void ShowTsaCertificate(SignatureValidationDetail? sig)
        {
            var cert = sig?.TimestampCertificate;
            if (cert == null) return;
            OpenCertificateFile(cert);
        }

        private static void OpenCertificateFile(X509Certificate2 cert)
        {
            try
            {
                // The thumbprint-based name means opening the same certificate again overwrites
                // the same temporary file.
                var tmp = Path.Combine(Path.GetTempPath(), "cert_" + cert.Thumbprint + ".cer");
                File.WriteAllBytes(tmp, cert.Export(X509ContentType.Cert));
                // UseShellExecute is needed to open a .cer file with its associated viewer instead
                // of trying to run it as an executable.
                Process.Start(new ProcessStartInfo(tmp) { UseShellExecute = true });
            }
            catch (System.Exception ex)
            {
                // Export, file-write and launch errors are shown to the user rather than thrown
                // from the command.
                System.Windows.MessageBox.Show(
                    "Nije moguće prikazati certifikat: " + ex.Message,
                    "Greška", System.Windows.MessageBoxButton.OK,
                    System.Windows.MessageBoxImage.Error);
            }
        }

    }
}
