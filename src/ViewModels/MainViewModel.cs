/*
 * Backs the main window: it lists signing certificates, picks input and output XML paths, chooses
 * a signature level and runs the signing service, and it edits the TSA profiles that XAdES-T
 * signing needs. TSA state has two layers: the selected profile (_selectedTsaProfile) and the edit
 * fields (_tsaName, _tsaUrl, _tsaUsername, _tsaPassword). Selecting a profile copies it into the
 * edit fields, and signing reads the edit fields, so unsaved edits are used. The view supplies
 * SyncPasswordBox after construction because the password box cannot bind, so the view model
 * pushes passwords through that callback. The profile list is rebuilt from TsaProfileService after
 * each save or delete.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Input;
using Microsoft.Win32;
using XmlSigner.Models;
using XmlSigner.Services;

namespace XmlSigner.ViewModels;

public class MainViewModel : BaseViewModel
{
    private readonly XmlSigningService _signingService = new();
    private readonly TsaProfileService _tsaService = new();
    private readonly ObservableCollection<CertificateItem> _allCertificates = new();
    private string _searchText = "";
    private string _inputFilePath = "";
    private string _outputFilePath = "";
    private CertificateItem? _selectedCertificate;
    private string? _signStatus;
    private bool _signSuccess;
    private bool _isSigning;
    private SignatureLevel _signatureLevel = SignatureLevel.XadesBes;
    private TsaProfile? _selectedTsaProfile;
    private string _tsaName = "";
    private string _tsaUrl = "";
    private string _tsaUsername = "";
    private string _tsaPassword = "";

    public ValidationViewModel Validation { get; } = new();
    public ObservableCollection<TsaProfile> TsaProfiles { get; } = new();

    /// <summary>Postavlja PasswordBox pri odabiru profila (passwordbox ne podržava binding).</summary>
    public Action<string>? SyncPasswordBox { get; set; }

    public TsaProfile? SelectedTsaProfile
    {
        get => _selectedTsaProfile;
        set
        {
            // Nothing is reloaded when Set reports false or the new value is null, so a cleared
            // selection keeps the current edit fields.
            if (!Set(ref _selectedTsaProfile, value) || value == null) return;
            _tsaName = value.Name;
            _tsaUrl = value.Url;
            _tsaUsername = value.Username ?? "";
            // Fields are written directly so that each notification is raised once, below; a
            // missing username or password becomes an empty string.
            _tsaPassword = value.Password ?? "";
            OnPropertyChanged(nameof(TsaName));
            OnPropertyChanged(nameof(TsaUrl));
            OnPropertyChanged(nameof(TsaUsername));
            // TsaPassword raises no change here because the password box is updated through the
            // callback instead.
            SyncPasswordBox?.Invoke(_tsaPassword);
            // Each successful selection is recorded, which lets the constructor restore it on the
            // next start.
            _tsaService.LastUsedProfileName = value.Name;
            OnPropertyChanged(nameof(CanDeleteTsaProfile));
        }
    }

    public string TsaName
    {
        get => _tsaName;
        // Raising CanSaveTsaProfile keeps the save command's enabled state in step with each
        // keystroke.
        set { Set(ref _tsaName, value); OnPropertyChanged(nameof(CanSaveTsaProfile)); }
    }
    public string TsaUrl
    {
        get => _tsaUrl;
        set { Set(ref _tsaUrl, value); OnPropertyChanged(nameof(CanSaveTsaProfile)); }
    }
    public string TsaUsername { get => _tsaUsername; set => Set(ref _tsaUsername, value); }
    public string TsaPassword { get => _tsaPassword; set => Set(ref _tsaPassword, value); }
    /// <summary>
    /// Only a selected profile that is not built in can be deleted; with no selection this is
    /// false.
    /// </summary>
    public bool CanDeleteTsaProfile => _selectedTsaProfile is { IsBuiltIn: false };
    public bool CanSaveTsaProfile => !string.IsNullOrWhiteSpace(TsaName) && !string.IsNullOrWhiteSpace(TsaUrl);

    public ValidationViewModel ValidationVm { get; } = new();

    public MainViewModel()
    {
        LoadCertificatesCommand  = new RelayCommand(LoadCertificates);
        BrowseInputCommand       = new RelayCommand(BrowseInput);
        BrowseOutputCommand      = new RelayCommand(BrowseOutput);
        SignCommand              = new RelayCommand(Sign, CanSign);
        SaveTsaProfileCommand    = new RelayCommand(SaveTsaProfile, () => CanSaveTsaProfile);
        DeleteTsaProfileCommand  = new RelayCommand(DeleteTsaProfile, () => CanDeleteTsaProfile);
        NewTsaProfileCommand     = new RelayCommand(NewTsaProfile);

        LoadCertificates();
        RefreshTsaProfiles();

        // Odaberi posljednji korišteni profil (inače prvi u popisu).
        var lastName = _tsaService.LastUsedProfileName;
        // When no profile has the stored name, the first profile is chosen, or none if the list is
        // empty. SyncPasswordBox is still null here, so the window pushes this password itself
        // after construction.
        SelectedTsaProfile = TsaProfiles.FirstOrDefault(p => p.Name == lastName) ?? TsaProfiles.FirstOrDefault();
    }

    /// <summary>
    /// Rebuilds the list and re-points the selection at the entry with the same name, or at null if
    /// none matches. It writes the field directly, so no change is raised and the edit fields are
    /// not reloaded.
    /// </summary>
    private void RefreshTsaProfiles()
    {
        var currentName = _selectedTsaProfile?.Name;
        TsaProfiles.Clear();
        foreach (var p in _tsaService.GetAllProfiles())
            TsaProfiles.Add(p);

        if (currentName != null)
            _selectedTsaProfile = TsaProfiles.FirstOrDefault(p => p.Name == currentName);
    }

    /// <summary>
    /// Built-in names are checked case-insensitively against the trimmed name, so "  Foo " is
    /// compared as "Foo".
    /// </summary>
    private void SaveTsaProfile()
    {
        // Provjeri koliziju s ugrađenim profilima prije pohrane
        if (TsaProfileService.BuiltInProfiles.Any(p => p.Name.Equals(TsaName.Trim(), StringComparison.OrdinalIgnoreCase)))
        {
            System.Windows.MessageBox.Show(
                $"Naziv \"{TsaName.Trim()}\" je rezerviran za ugrađeni profil.\nPromijenite naziv da biste sačuvali vlastiti profil.",
                "Naziv zauzet",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
            return;
        }

        // Whitespace-only credentials count as absent. When credentials are present, the dialog
        // adds the plain-text warning and uses the warning icon instead of the question icon.
        var hasCredentials = !string.IsNullOrWhiteSpace(TsaUsername) || !string.IsNullOrWhiteSpace(TsaPassword);
        var settingsPath   = Path.Combine(AppContext.BaseDirectory, "settings.json");

        var sb = new System.Text.StringBuilder();
        sb.AppendLine($"Profil \"{TsaName.Trim()}\" bit će pohranjen u datoteku:");
        sb.AppendLine(settingsPath);

        if (hasCredentials)
        {
            sb.AppendLine();
            sb.AppendLine("⚠  Korisničko ime i lozinka bit će snimljeni kao");
            sb.AppendLine("    nešifrirani tekst unutar te datoteke.");
        }

        sb.AppendLine();
        sb.Append("Želite li nastaviti s pohranom?");

        var confirm = System.Windows.MessageBox.Show(
            sb.ToString(),
            "Pohrana TSA profila",
            System.Windows.MessageBoxButton.YesNo,
            hasCredentials ? System.Windows.MessageBoxImage.Warning : System.Windows.MessageBoxImage.Question);

        // Any answer other than Yes, including closing the dialog, cancels without saving.
        if (confirm != System.Windows.MessageBoxResult.Yes) return;

        // The name and URL are trimmed, but the username and password are stored as typed;
        // whitespace-only values are stored as null.
        var profile = new TsaProfile
        {
            Name     = TsaName.Trim(),
            Url      = TsaUrl.Trim(),
            Username = string.IsNullOrWhiteSpace(TsaUsername) ? null : TsaUsername,
            Password = string.IsNullOrWhiteSpace(TsaPassword) ? null : TsaPassword,
        };
        // A failed write is reported, but the method carries on and refreshes the list from the
        // service.
        if (!_tsaService.SaveUserProfile(profile))
            System.Windows.MessageBox.Show(
                $"Profil nije moguće zapisati u datoteku:\n{settingsPath}\n\nVrijedi samo do zatvaranja programa.",
                "Pohrana TSA profila",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        RefreshTsaProfiles();
        // Lookup uses the trimmed name, matching what was saved; the field is cleared first, since
        // the refresh already holds the saved profile there, so setting the property reloads the
        // fields with the stored values.
        _selectedTsaProfile = null;
        SelectedTsaProfile = TsaProfiles.FirstOrDefault(p => p.Name == profile.Name);
        // Raised again because the setter returns early without notifying when no saved profile is
        // found.
        OnPropertyChanged(nameof(CanDeleteTsaProfile));
    }

    private void DeleteTsaProfile()
    {
        // Built-in profiles and an empty selection leave the method at once.
        if (_selectedTsaProfile is not { IsBuiltIn: false }) return;
        var name = _selectedTsaProfile.Name;
        var confirm = System.Windows.MessageBox.Show(
            $"Obrisati profil \"{name}\"?",
            "Potvrda brisanja",
            System.Windows.MessageBoxButton.YesNo,
            System.Windows.MessageBoxImage.Question);
        if (confirm != System.Windows.MessageBoxResult.Yes) return;
        // A failed write is reported, and the list is still refreshed from the service afterwards.
        if (!_tsaService.DeleteUserProfile(name))
            System.Windows.MessageBox.Show(
                $"Brisanje nije moguće zapisati u datoteku settings.json.\nProfil \"{name}\" vratit će se pri idućem pokretanju.",
                "Brisanje TSA profila",
                System.Windows.MessageBoxButton.OK,
                System.Windows.MessageBoxImage.Warning);
        RefreshTsaProfiles();
        // Falls back to the first remaining profile; if the list is empty, the setter ignores the
        // null and the edit fields keep their old values.
        SelectedTsaProfile = TsaProfiles.FirstOrDefault();
        OnPropertyChanged(nameof(CanDeleteTsaProfile));
    }

    private void NewTsaProfile()
    {
        // The field is cleared directly, and the change is then raised by hand. This deselects the
        // profile in the view without going through the setter, which ignores null.
        _selectedTsaProfile = null;
        OnPropertyChanged(nameof(SelectedTsaProfile));
        OnPropertyChanged(nameof(CanDeleteTsaProfile));
        // The fields are set through their properties so that CanSaveTsaProfile is notified; the
        // placeholder name makes the new profile savable once a URL is entered.
        TsaName     = "Novi TSA profil";
        TsaUrl      = "";
        TsaUsername = "";
        TsaPassword = "";
        // The password box is cleared explicitly because setting TsaPassword does not reach it.
        SyncPasswordBox?.Invoke("");
    }

    /// <summary>
    /// Recomputed on each read; SearchText's setter raises the change. The match is a
    /// case-insensitive substring test on display name, issuer or thumbprint, so "ab12" matches a
    /// thumbprint containing "AB12".
    /// </summary>
    public System.Collections.Generic.IEnumerable<CertificateItem> FilteredCertificates =>
        string.IsNullOrWhiteSpace(SearchText)
            ? _allCertificates
            : _allCertificates.Where(c =>
                c.DisplayName.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                c.Issuer.Contains(SearchText, StringComparison.OrdinalIgnoreCase) ||
                c.Thumbprint.Contains(SearchText, StringComparison.OrdinalIgnoreCase));

    public CertificateItem? SelectedCertificate
    {
        get => _selectedCertificate;
        set => Set(ref _selectedCertificate, value);
    }

    public string SearchText
    {
        get => _searchText;
        set { Set(ref _searchText, value); OnPropertyChanged(nameof(FilteredCertificates)); }
    }

    public string InputFilePath
    {
        get => _inputFilePath;
        set => Set(ref _inputFilePath, value);
    }

    public string OutputFilePath
    {
        get => _outputFilePath;
        set => Set(ref _outputFilePath, value);
    }

    public string? SignStatus
    {
        get => _signStatus;
        set => Set(ref _signStatus, value);
    }

    public bool SignSuccess
    {
        get => _signSuccess;
        set => Set(ref _signSuccess, value);
    }

    public int CertificateCount => _allCertificates.Count;

    // ---- Signature level ----

    public bool IsSignatureXmlDsig
    {
        get => _signatureLevel == SignatureLevel.XmlDsig;
        // A radio button also sends false when it is unchecked, so only true changes the level;
        // otherwise the group could clear it.
        set { if (value) SetSignatureLevel(SignatureLevel.XmlDsig); }
    }

    public bool IsSignatureXadesBes
    {
        get => _signatureLevel == SignatureLevel.XadesBes;
        set { if (value) SetSignatureLevel(SignatureLevel.XadesBes); }
    }

    public bool IsSignatureXadesT
    {
        get => _signatureLevel == SignatureLevel.XadesT;
        set { if (value) SetSignatureLevel(SignatureLevel.XadesT); }
    }

    public bool ShowTsaConfig => _signatureLevel == SignatureLevel.XadesT;

    /// <summary>
    /// Every dependent property is raised, so all three radio buttons, the TSA panel and the label
    /// refresh together.
    /// </summary>
    private void SetSignatureLevel(SignatureLevel level)
    {
        _signatureLevel = level;
        OnPropertyChanged(nameof(IsSignatureXmlDsig));
        OnPropertyChanged(nameof(IsSignatureXadesBes));
        OnPropertyChanged(nameof(IsSignatureXadesT));
        OnPropertyChanged(nameof(ShowTsaConfig));
        OnPropertyChanged(nameof(SignatureLevelLabel));
    }

    /// <summary>Kratka oznaka razine potpisa.</summary>
    public string SignatureLevelLabel => _signatureLevel switch
    {
        SignatureLevel.XmlDsig   => "XMLDSig",
        SignatureLevel.XadesBes  => "XAdES-BES",
        SignatureLevel.XadesT    => "XAdES-T",
        _                        => "",
    };

    private bool _isSignatureConfigExpanded = false;
    public bool IsSignatureConfigExpanded
    {
        get => _isSignatureConfigExpanded;
        set
        {
            Set(ref _isSignatureConfigExpanded, value);
            OnPropertyChanged(nameof(SignatureConfigChevron));
        }
    }

    /// <summary>
    /// Shows an up arrow when the section is expanded and a down arrow when it is collapsed.
    /// </summary>
    public string SignatureConfigChevron => _isSignatureConfigExpanded ? "▲" : "▼";

    // ---- Commands ----

    public ICommand LoadCertificatesCommand { get; }
    public ICommand BrowseInputCommand { get; }
    public ICommand BrowseOutputCommand { get; }
    public ICommand SignCommand { get; }
    public ICommand SaveTsaProfileCommand { get; }
    public ICommand DeleteTsaProfileCommand { get; }
    public ICommand NewTsaProfileCommand { get; }

    // ---- Methods ----

    private void LoadCertificates()
    {
        // Clears the whole list first, so repeated loads do not pile up duplicates.
        _allCertificates.Clear();
        var locations = new[] { StoreLocation.CurrentUser, StoreLocation.LocalMachine };
        foreach (var location in locations)
        {
            try
            {
                // A certificate present in both stores is listed twice, once for each location.
                using var store = new X509Store(StoreName.My, location);
                store.Open(OpenFlags.ReadOnly);
                foreach (var cert in store.Certificates)
                {
                    // Only certificates with a private key are kept, since signing needs one.
                    if (cert.HasPrivateKey)
                    {
                        // A store that cannot be opened is skipped by the catch, so a failure on
                        // LocalMachine still leaves the CurrentUser entries.
                        _allCertificates.Add(new CertificateItem(cert, location));
                    }
                }
            }
            catch
            {
                // Skip inaccessible stores
            }
        }

        // Raised by hand because the view model does not watch the collection for these computed
        // properties.
        OnPropertyChanged(nameof(FilteredCertificates));
        OnPropertyChanged(nameof(CertificateCount));
    }

    private void BrowseInput()
    {
        var dlg = new OpenFileDialog
        {
            Title = "Odaberi XML datoteku za potpisivanje",
            Filter = "XML datoteke (*.xml)|*.xml|Sve datoteke (*.*)|*.*"
        };
        if (dlg.ShowDialog() == true)
        {
            // Choosing a file always replaces the output path, even one the user set earlier.
            InputFilePath = dlg.FileName;
            // Auto suggest output path
            var dir = Path.GetDirectoryName(dlg.FileName) ?? "";
            var name = Path.GetFileNameWithoutExtension(dlg.FileName);
            var ext = Path.GetExtension(dlg.FileName);
            // For example, C:\data\invoice.xml becomes C:\data\invoice_signed.xml, and the
            // original extension is kept.
            OutputFilePath = Path.Combine(dir, $"{name}_signed{ext}");
        }
    }

    private void BrowseOutput()
    {
        // The dialog starts from the current output path's folder and file name when one is set.
        var dlg = new SaveFileDialog
        {
            Title = "Odaberi lokaciju za potpisanu XML datoteku",
            Filter = "XML datoteke (*.xml)|*.xml|Sve datoteke (*.*)|*.*",
            FileName = Path.GetFileName(OutputFilePath),
            InitialDirectory = !string.IsNullOrWhiteSpace(OutputFilePath)
                ? Path.GetDirectoryName(OutputFilePath) ?? ""
                : ""
        };
        if (dlg.ShowDialog() == true)
        {
            OutputFilePath = dlg.FileName;
        }
    }

    /// <summary>
    /// The file's existence is checked on every requery, so the command turns off if the input file
    /// disappears.
    /// </summary>
    private bool CanSign() =>
        !_isSigning &&
        SelectedCertificate != null &&
        !string.IsNullOrWhiteSpace(InputFilePath) &&
        File.Exists(InputFilePath) &&
        !string.IsNullOrWhiteSpace(OutputFilePath);

    private async void Sign()
    {
        SignStatus = null;
        // _isSigning is a plain field, so the requery below is needed to disable the Sign command
        // while the await runs.
        _isSigning = true;
        System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        try
        {
            // Both XAdES levels add the qualifying properties; the certificate is in KeyInfo at
            // every level.
            bool useXades = _signatureLevel != SignatureLevel.XmlDsig;
            TsaProfile? tsaProfile = null;

            // Only XAdES-T needs a timestamp; at the other levels tsaProfile stays null.
            if (_signatureLevel == SignatureLevel.XadesT)
            {
                // A missing URL is thrown as an exception and shown as the error status by the
                // catch, not as a separate dialog.
                if (string.IsNullOrWhiteSpace(TsaUrl))
                    throw new InvalidOperationException("URL TSA servera je obavezan za XAdES-T.");

                // The profile is built from the current edit fields, not the saved profile, so
                // unsaved changes are used. Only the URL is trimmed.
                tsaProfile = new TsaProfile
                {
                    Name     = TsaName,
                    Url      = TsaUrl.Trim(),
                    Username = string.IsNullOrWhiteSpace(TsaUsername) ? null : TsaUsername,
                    Password = string.IsNullOrWhiteSpace(TsaPassword) ? null : TsaPassword,
                };
                SignStatus = $"Dohvat vremenskog žiga od {TsaName}...";
            }

            await _signingService.SignXmlFile(InputFilePath, OutputFilePath, SelectedCertificate!.Certificate,
                                              useXades, tsaProfile);
            // The success text names the level that was in effect when the label is read.
            SignStatus = $"XML uspješno potpisan ({SignatureLevelLabel}) i sačuvan:\n{OutputFilePath}";
            SignSuccess = true;
        }
        catch (Exception ex)
        {
            // Every failure, including the URL check above, ends up as a status message, and the
            // failure flag drives its styling.
            SignStatus = $"Greška pri potpisivanju: {ex.Message}";
            SignSuccess = false;
        }
        finally
        {
            // Runs on success and failure alike, so the Sign command is always enabled again.
            _isSigning = false;
            System.Windows.Input.CommandManager.InvalidateRequerySuggested();
        }
    }
}
