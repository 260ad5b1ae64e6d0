/*
 * Runs the issuer's main window. The constructor loads the persisted LocalAppState, and a restored
 * server backup can later replace it. Handlers edit the company settings, customers, services and
 * notes through six Grid views and write each change back through the store; SaveState also starts
 * a background upload of a state snapshot. Tasks started at launch check the licence and the
 * fiscal rules version, load the official service catalog and look for an application update, and
 * on a handled failure they only write a status message. Notes are built from the selected
 * customer and service and priced through FiscalPreviewService, then kept as drafts or written out
 * as DPS XML, which advances the next DPS number. Emission stops when the licence is suspended and
 * becomes a Pix charge request once payment is required.
 */
using System.Text.Json;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Globalization;
using Microsoft.Win32;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Xml.Linq;
using System.Linq;
using System.Threading;
using GaldeTia.Nfse.Fiscal;
namespace GaldeTia.Nfse.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// One store instance serves loading, saving, backups and document files, and its RootPath and
    /// FiscalRulesPath also decide where update files and downloaded rules go.
    /// </summary>
    private readonly LocalStateStore _store = new();
    private readonly FiscalPreviewService _fiscal = new();
    /// <summary>
    /// Built with null; every call below passes the base URL from
    /// _state.Company.ControlPlaneBaseUrl explicitly.
    /// </summary>
    private readonly ControlPlaneClient _controlPlane = new(null);
    private readonly CertificateSecretStore _certificateSecrets = new();
    private readonly OfficialNfseCatalogClient _officialCatalogClient = new();
    private readonly CompanyRegistryClient _companyRegistryClient = new();
    private readonly AppUpdateClient _appUpdateClient = new();
    private readonly NfsePortalClient _nfsePortalClient = new();
    /// <summary>
    /// Allows one snapshot upload at a time, so saves made in quick succession upload one after
    /// another instead of overlapping.
    /// </summary>
    private readonly SemaphoreSlim _cloudSyncGate = new(1, 1);
    /// <summary>
    /// The whole in-memory state. Handlers change it in place and then save it, and
    /// OfferCloudImportOrUploadAsync can replace it with a restored instance, so a reference kept
    /// elsewhere would go on pointing at the old object.
    /// </summary>
    private LocalAppState _state;
    /// <summary>
    /// Result of the last certificate validation, null until the user validates. SaveSettings_Click
    /// copies its thumbprint and expiry into the company, and VerifyLatestPortalDpsAsync only runs
    /// when it reports IsValid.
    /// </summary>
    private CertificateInspectionResult _certificateInspection;
    /// <summary>
    /// The service whose card was clicked for editing, or null when the Services form adds a new
    /// record; AddService_Click updates this object in place instead of adding a new one.
    /// </summary>
    private ServiceRecord _editingService;
    /// <summary>
    /// Official code fields for the company's default service. Catalog selection and PopulateForm
    /// fill them, and ReadForm copies them into CompanySettings, so the default survives a save
    /// even when the catalog never loaded.
    /// </summary>
    private string _pendingOfficialServiceCode = string.Empty;
    private string _pendingOfficialServiceItem = string.Empty;
    private string _pendingOfficialServiceSubitem = string.Empty;
    private string _pendingOfficialServiceBreakdown = string.Empty;
    /// <summary>
    /// The same official code fields for the Services tab's combo box, seeded from the company
    /// default in the constructor and cleared by CancelServiceEdit.
    /// </summary>
    private string _pendingServiceOfficialCode = string.Empty;
    private string _pendingServiceOfficialItem = string.Empty;
    private string _pendingServiceOfficialSubitem = string.Empty;
    private string _pendingServiceOfficialBreakdown = string.Empty;
    /// <summary>
    /// Set while a registry lookup is awaiting, so a second trigger (button, Enter or lost focus)
    /// during that wait returns at once.
    /// </summary>
    private bool _companyLookupInProgress;
    private bool _customerLookupInProgress;
    /// <summary>
    /// Re-entry guard for ApplyDocumentMask: assigning the masked text raises TextChanged again,
    /// and this flag makes that nested call return at once.
    /// </summary>
    private bool _formattingDocument;
    /// <summary>
    /// Digits of the last CNPJ that a lookup filled in; a lost-focus lookup skips that same CNPJ,
    /// while the button or Enter repeats it.
    /// </summary>
    private string _lastCompanyLookupCnpj = string.Empty;
    private string _lastCustomerLookupCnpj = string.Empty;
    /// <summary>
    /// False while the constructor runs. ShowView and the sidebar handlers do nothing until it is
    /// set, because Checked events can fire before all views and state are ready.
    /// </summary>
    private bool _navigationReady;
    /// <summary>
    /// True while SyncNavItem checks a sidebar button from code, so that button's Checked handler
    /// does not navigate a second time.
    /// </summary>
    private bool _syncingNavigation;

    public MainWindow()
    {
        InitializeComponent();
        DesktopShortcutService.Ensure(AppContext.BaseDirectory);
        // Loading comes before any control is filled, because PopulateForm, RefreshAll and the
        // background tasks all read _state.
        _state = _store.Load();
        // A blank backup folder becomes the default folder, so the settings form and the backup
        // step always have a path.
        if (string.IsNullOrWhiteSpace(_state.Company.BackupFolder))
        {
            _state.Company.BackupFolder = CompanySettings.DefaultBackupFolder;
        }
        if (string.IsNullOrWhiteSpace(_state.Company.ControlPlaneBaseUrl))
        {
            _state.Company.ControlPlaneBaseUrl = CompanySettings.DefaultControlPlaneBaseUrl;
        }
        // The monthly price is reset to 9.90 on every start, whatever was saved; EmitNote_Click
        // only uses it when the licence has no positive PlanPrice.
        _state.Company.MonthlyPlanPrice = 9.90m;
        // Long pt-BR date (weekday, day, month name and year) shown in upper case above the
        // dashboard title.
        CurrentDateText.Text = DateTime.Now.ToString("dddd, dd 'DE' MMMM 'DE' yyyy", new CultureInfo("pt-BR")).ToUpperInvariant();
        VersionText.Text = "Versão " + AppUpdateClient.CurrentVersion;
        CompetencePicker.SelectedDate = DateTime.Today;
        // The certificate password comes from the secret store, not from the saved state, and is
        // written back there by SaveSettings_Click.
        CertificatePasswordBox.Password = _certificateSecrets.Load();
        PopulateForm(_state.Company);
        // Seeds the Services tab's pending code from the company default, so that once the catalog
        // arrives LoadOfficialServiceCatalogAsync preselects that service in both combo boxes.
        _pendingServiceOfficialCode = _state.Company.DefaultServiceCode;
        _pendingServiceOfficialItem = _state.Company.DefaultServiceItem;
        _pendingServiceOfficialSubitem = _state.Company.DefaultServiceSubitem;
        _pendingServiceOfficialBreakdown = _state.Company.DefaultServiceBreakdown;
        // Runs after PopulateForm because the A3 list is filtered by the document now in the CNPJ
        // or accountant text box.
        RefreshA3Certificates();
        ApplyCompanySummary(_state.Company);
        RefreshAll();
        // These three tasks are not awaited. They resume on the UI thread, and each catches its
        // own network and parse failures, so the window opens and stays usable offline.
        _ = SyncControlPlaneAsync();
        _ = LoadOfficialServiceCatalogAsync(false);
        _ = CheckForApplicationUpdateAsync();
        // Set only after the setup above, so the Checked event raised for the dashboard button
        // while the XAML loads, and any earlier ShowView call, is ignored.
        _navigationReady = true;
        // Without a CNPJ and legal name the settings view opens first; this works because
        // _navigationReady is already true here.
        if (string.IsNullOrWhiteSpace(_state.Company.Cnpj) || string.IsNullOrWhiteSpace(_state.Company.LegalName))
        {
            ShowSettings();
            SettingsStatusText.Text = "Complete o cadastro da empresa para começar.";
        }
    }

    /// <summary>
    /// Makes sure a licence key exists, copies the server's licence status into _state.License,
    /// then downloads the fiscal rules file when the server reports another version. Non-positive
    /// server values fall back to local defaults: a reply with FreeMonthlyLimit 0, PlanPrice 0 and
    /// PlanDurationDays 0 yields a limit of 5, a price of 9.90 and 31 days.
    /// </summary>
    private async Task SyncControlPlaneAsync()
    {
        if (string.IsNullOrWhiteSpace(_state.Company.ControlPlaneBaseUrl)) return;
        try
        {
            // The machine name is the device id, the same value the snapshot calls send.
            var deviceId = Environment.MachineName;
            await EnsureLicenseKeyAsync(deviceId);
            var status = await _controlPlane.CheckLicenseAsync(
                _state.Company.ControlPlaneBaseUrl,
                new LicenseCheckRequest(_state.Company.Cnpj, _state.License.LicenseKey, deviceId, AppUpdateClient.CurrentVersion));
            // A null reply leaves the stored licence fields as they were, and the rules check
            // below still runs.
            if (status is not null)
            {
                _state.License.PaidPlanActive = status.Active;
                _state.License.PlanName = status.PlanName;
                _state.License.PlanCode = status.PlanCode;
                _state.License.PlanDescription = status.PlanDescription;
                _state.License.PlanPrice = status.PlanPrice > 0 ? status.PlanPrice : 9.90m;
                _state.License.PlanDurationDays = status.PlanDurationDays > 0 ? status.PlanDurationDays : 31;
                _state.License.ValidUntil = status.ValidUntil;
                // A blank status is derived from Active: "active" when true, "free" when false; a
                // non-blank status from the server is kept as given.
                _state.License.Status = string.IsNullOrWhiteSpace(status.Status) ? (status.Active ? "active" : "free") : status.Status;
                _state.License.Message = status.Message;
                _state.License.LastCheckedAt = DateTime.Now;
                _state.FreeMonthlyLimit = status.FreeMonthlyLimit > 0 ? status.FreeMonthlyLimit : 5;
                _store.Save(_state);
                // Dispatcher.Invoke redraws the dashboard counters and plan texts on the UI thread
                // from the licence values just saved.
                Dispatcher.Invoke(RefreshAll);
            }

            var manifest = await _controlPlane.CheckRulesAsync(_state.Company.ControlPlaneBaseUrl, _state.FiscalRulesVersion);
            // Compared without regard to case. A different version is first downloaded to
            // FiscalRulesPath and only then recorded, so a failed download leaves the old version
            // number in the state.
            if (manifest is not null && !string.Equals(manifest.Version, _state.FiscalRulesVersion, StringComparison.OrdinalIgnoreCase))
            {
                await _controlPlane.DownloadRulesAsync(manifest, _store.FiscalRulesPath);
                _state.FiscalRulesVersion = manifest.Version;
                _state.FiscalRulesSource = manifest.SourceRelease;
                _state.FiscalRulesUpdatedAt = DateTime.Now;
                _store.Save(_state);
                Dispatcher.Invoke(() => StatusText.Text = $"Regras fiscais atualizadas para {manifest.Version}.");
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException or System.Data.DataException)
        {
            // Only the listed exception types are handled; any of them, from either request, ends
            // the sync with this message and keeps whatever was saved before it.
            Dispatcher.Invoke(() => StatusText.Text = "Sem conexão com o servidor de licença; os dados locais continuam disponíveis.");
        }
    }

    /// <summary>
    /// Provisions a key only when a CNPJ exists and either there is no key yet or the key belongs
    /// to another CNPJ. SaveSettings_Click clears the key when the CNPJ changes, which is what
    /// sends that case here.
    /// </summary>
    private async Task EnsureLicenseKeyAsync(string deviceId)
    {
        if (string.IsNullOrWhiteSpace(_state.Company.Cnpj)) return;
        if (!string.IsNullOrWhiteSpace(_state.License.LicenseKey) &&
            string.Equals(_state.License.Cnpj, _state.Company.Cnpj, StringComparison.Ordinal)) return;
        var provisioned = await _controlPlane.ProvisionLicenseAsync(
            _state.Company.ControlPlaneBaseUrl,
            new LicenseProvisionRequest(_state.Company.Cnpj, deviceId, AppUpdateClient.CurrentVersion));
        // A null reply or blank key leaves the licence untouched, so the next call tries to
        // provision again.
        if (provisioned is null || string.IsNullOrWhiteSpace(provisioned.LicenseKey)) return;
        _state.License.LicenseKey = provisioned.LicenseKey;
        _state.License.Cnpj = _state.Company.Cnpj;
        // The new key is saved before the UI is touched, so it is stored even if the window's
        // update fails.
        _store.Save(_state);
        Dispatcher.Invoke(() =>
        {
            LicenseKeyTextBox.Text = provisioned.LicenseKey;
            StatusText.Text = "Chave da licença criada automaticamente.";
        });
    }

    /// <summary>
    /// The local save is done first and the upload is only started, so a slow or failing server
    /// never delays or undoes the local write.
    /// </summary>
    private void SaveState()
    {
        _store.Save(_state);
        _ = SyncClientSnapshotAsync();
    }

    /// <summary>
    /// Uploads the current state under the CNPJ and licence key; without either it returns at once
    /// and uploads nothing.
    /// </summary>
    private async Task SyncClientSnapshotAsync()
    {
        if (string.IsNullOrWhiteSpace(_state.Company.Cnpj) || string.IsNullOrWhiteSpace(_state.License.LicenseKey)) return;
        // The wait is outside the try, so Release in finally runs only after the gate was actually
        // taken.
        await _cloudSyncGate.WaitAsync();
        try
        {
            // The snapshot is built after the gate is taken, so each upload carries the state as
            // it is at that moment, including changes made while it waited.
            await _controlPlane.SaveClientSnapshotAsync(
                _state.Company.ControlPlaneBaseUrl,
                _state.Company.Cnpj,
                _state.License.LicenseKey,
                Environment.MachineName,
                AppUpdateClient.CurrentVersion,
                CloudStateSnapshot.Create(_state));
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException)
        {
            // Mantém a nota local como fonte emitente; a próxima alteração tentará sincronizar novamente.
        }
        finally
        {
            _cloudSyncGate.Release();
        }
    }

    /// <summary>
    /// After settings are saved, either offers to import the server backup for this CNPJ or uploads
    /// the local state. Import is offered only for a new or changed company; every other path,
    /// including a No answer or a null Restore result, ends in an upload.
    /// </summary>
    private async Task OfferCloudImportOrUploadAsync(bool offerImport)
    {
        if (string.IsNullOrWhiteSpace(_state.Company.Cnpj) || string.IsNullOrWhiteSpace(_state.License.LicenseKey)) return;
        try
        {
            var snapshot = await _controlPlane.GetClientSnapshotAsync(
                _state.Company.ControlPlaneBaseUrl,
                _state.Company.Cnpj,
                _state.License.LicenseKey,
                Environment.MachineName,
                AppUpdateClient.CurrentVersion);
            // All three conditions must hold: the caller asked for the offer, the server says
            // Found, and it returned a non-null state.
            if (offerImport && snapshot?.Found == true && snapshot.State is { } cloudState)
            {
                var answer = MessageBox.Show(
                    $"Encontramos um backup deste CNPJ no servidor, atualizado em {snapshot.UpdatedAt?.ToLocalTime():dd/MM/yyyy HH:mm}. Deseja importar os clientes, serviços, notas e configurações agora?",
                    "Backup encontrado",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);
                if (answer == MessageBoxResult.Yes)
                {
                    // The current state is passed in as well, so Restore can keep local parts such
                    // as the certificate, as the status message below states.
                    var restored = CloudStateSnapshot.Restore(cloudState, _state);
                    if (restored is not null)
                    {
                        // The form is filled first, so RefreshA3Certificates filters by the
                        // restored CNPJ, and the summary and lists are then redrawn from the new
                        // state.
                        _state = restored;
                        PopulateForm(_state.Company);
                        RefreshA3Certificates();
                        ApplyCompanySummary(_state.Company);
                        RefreshAll();
                        // The imported state is saved locally, and the return skips the upload
                        // below, so the backup just read is not sent straight back.
                        _store.Save(_state);
                        SettingsStatusText.Text = "Dados importados do backup do servidor. O certificado local foi preservado.";
                        StatusText.Text = "Backup do servidor importado com sucesso.";
                        return;
                    }
                }
            }
            // Reached when no import happened; the local state becomes the server's copy.
            await SyncClientSnapshotAsync();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException)
        {
            // A failure in either the read or the upload only changes the status line; local data
            // is not touched.
            StatusText.Text = "Servidor de backup indisponível; os dados locais continuam disponíveis.";
        }
    }

    /// <summary>
    /// Looks for a newer build and skips any version recorded as suppressed in the Updates folder.
    /// It downloads and verifies the update package, starts the updater and closes the application
    /// so the updater can replace the files.
    /// </summary>
    private async Task CheckForApplicationUpdateAsync()
    {
        try
        {
            var manifest = await _appUpdateClient.CheckAsync(_state.Company.ControlPlaneBaseUrl);
            if (manifest is null) return;
            var updatesDirectory = System.IO.Path.Combine(_store.RootPath, "Updates");
            // A version whose earlier update was recorded as failed is not downloaded again.
            if (AppUpdateClient.IsUpdateSuppressed(updatesDirectory, manifest.ApplicationVersion)) return;
            StatusText.Text = $"Atualização {manifest.ApplicationVersion} encontrada. Baixando...";
            var zipPath = await _appUpdateClient.DownloadAndVerifyAsync(_state.Company.ControlPlaneBaseUrl, manifest, updatesDirectory);
            // One failure file per version, for example update-failed-<version>.txt, handed to the
            // updater; IsUpdateSuppressed reads the same Updates folder.
            var failureFile = System.IO.Path.Combine(updatesDirectory, $"update-failed-{manifest.ApplicationVersion}.txt");
            // When the updater cannot be started the app keeps running on the current version with
            // a status message.
            if (!_appUpdateClient.StartUpdater(zipPath, AppContext.BaseDirectory, manifest.ApplicationVersion, failureFile))
            {
                StatusText.Text = "Atualização baixada, mas o atualizador não está instalado nesta cópia.";
                return;
            }
            // The shutdown comes only after the updater has started, so the running files are
            // released for it.
            Application.Current.Shutdown();
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException or System.Data.DataException)
        {
            // The exception type name is shown so different failures can be told apart in the
            // status line.
            StatusText.Text = $"Atualização indisponível ({ex.GetType().Name}). O aplicativo continuará na versão atual.";
        }
    }

    private void Dashboard_Click(object sender, RoutedEventArgs e) => ShowView(DashboardView);
    /// <summary>
    /// Each sidebar handler does nothing while the window is still loading or while SyncNavItem is
    /// checking the button itself; without the second guard a view change would run its handler
    /// twice.
    /// </summary>
    private void NavDashboard_Checked(object sender, RoutedEventArgs e)
    {
        if (!_navigationReady || _syncingNavigation) return;
        ShowView(DashboardView);
    }
    private void NavNovaNota_Checked(object sender, RoutedEventArgs e)
    {
        if (_navigationReady && !_syncingNavigation) NewNote_Click(sender, e);
    }
    private void NavNotas_Checked(object sender, RoutedEventArgs e)
    {
        if (_navigationReady && !_syncingNavigation) Notes_Click(sender, e);
    }
    private void NavClientes_Checked(object sender, RoutedEventArgs e)
    {
        if (_navigationReady && !_syncingNavigation) Customers_Click(sender, e);
    }
    private void NavServicos_Checked(object sender, RoutedEventArgs e)
    {
        if (_navigationReady && !_syncingNavigation) Services_Click(sender, e);
    }
    private void NavConfiguracoes_Checked(object sender, RoutedEventArgs e)
    {
        if (_navigationReady && !_syncingNavigation) ShowSettings();
    }

    /// <summary>
    /// Opens the new-note view unless the licence is suspended, in which case the dashboard with
    /// the suspension panel is shown instead.
    /// </summary>
    private void NewNote_Click(object sender, RoutedEventArgs e)
    {
        if (_state.License.IsSuspended)
        {
            RefreshAll();
            ShowView(DashboardView);
            StatusText.Text = "A licença está suspensa. Regularize o acesso para voltar a emitir.";
            return;
        }
        // The selectors are rebuilt on every visit, so customers and services added since the last
        // visit appear.
        PopulateNoteSelectors();
        CompetencePicker.SelectedDate = DateTime.Today;
        // When payment is required the message warns but the form still opens; EmitNote_Click is
        // where emission is actually blocked.
        NewNoteStatusText.Text = _state.RequiresPayment ? "A franquia gratuita foi utilizada. Consulte a liberação do plano para continuar." : "Confira a prévia antes de preparar a transmissão.";
        ShowView(NewNoteView);
        // The preview is computed after the selectors and date are set, so it reflects the
        // preselected service.
        UpdateFiscalPreview();
    }

    private void Notes_Click(object sender, RoutedEventArgs e)
    {
        RefreshNotesList();
        ShowView(NotesView);
    }

    private void Customers_Click(object sender, RoutedEventArgs e)
    {
        RefreshCustomersList();
        ShowView(CustomersView);
    }

    private void Services_Click(object sender, RoutedEventArgs e)
    {
        RefreshServicesList();
        ShowView(ServicesView);
    }

    private void Settings_Click(object sender, RoutedEventArgs e) => ShowSettings();

    /// <summary>
    /// Validates the form, replaces the company settings with the form values, and resets the
    /// licence when the CNPJ changed. It saves, ensures a licence key, offers a server import or
    /// uploads, starts a DPS number check and writes a local backup. A failed backup ends early
    /// with its message, skipping the summary refresh.
    /// </summary>
    private async void SaveSettings_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CnpjTextBox.Text) || string.IsNullOrWhiteSpace(LegalNameTextBox.Text))
        {
            SettingsStatusText.Text = "Informe o CNPJ e a razão social para continuar.";
            return;
        }
        // In accountant mode the accountant's document must contain at least one digit; the
        // certificate is later checked against that document instead of the company CNPJ.
        if (IsAccountantMode && string.IsNullOrWhiteSpace(NormalizeDocument(AccountantDocumentTextBox.Text)))
        {
            SettingsStatusText.Text = "Informe o CPF/CNPJ do contador ou procurador para usar a emissão por representação.";
            return;
        }
        // "New or changed" is true when no CNPJ was saved before or the normalized CNPJ differs;
        // only then is a server backup offered for import.
        var previousCnpj = _state.Company.Cnpj;
        var isNewOrChangedCompany = string.IsNullOrWhiteSpace(previousCnpj);
        _state.Company = ReadForm();
        isNewOrChangedCompany = isNewOrChangedCompany || !string.Equals(previousCnpj, _state.Company.Cnpj, StringComparison.Ordinal);
        // An unusable folder stops the save before anything is written, and the helper has already
        // shown the reason.
        if (!TryPrepareBackupFolder(_state.Company.BackupFolder)) return;
        // Runs before the save so the default service edited in the settings form is stored in the
        // same write.
        UpsertOfficialDefaultService(_state.Company);
        _certificateSecrets.Save(CertificatePasswordBox.Password);
        // Only a validation result sets the thumbprint and expiry; when the user has not validated
        // in this session, the settings read from the form carry none.
        if (_certificateInspection is not null)
        {
            _state.Company.CertificateThumbprint = _certificateInspection.Thumbprint;
            _state.Company.CertificateExpiresAt = _certificateInspection.NotAfter;
        }
        // A licence tied to another CNPJ is reset to the initial free plan with an empty key,
        // which makes EnsureLicenseKeyAsync provision a new key for the new CNPJ.
        if (!string.Equals(_state.License.Cnpj, _state.Company.Cnpj, StringComparison.Ordinal))
        {
            _state.License.LicenseKey = string.Empty;
            _state.License.Cnpj = _state.Company.Cnpj;
            _state.License.PaidPlanActive = false;
            _state.License.PlanName = "Plano inicial";
            _state.License.PlanCode = "plano-inicial";
            _state.License.PlanDescription = "5 NFS-e gratuitas por mês. Após o limite, a primeira liberação custa R$ 9,90.";
            _state.License.PlanPrice = 9.90m;
            _state.License.PlanDurationDays = 31;
        }
        // The rules version and source are set to fixed values on every save, whatever version
        // SyncControlPlaneAsync had downloaded.
        _state.FiscalRulesVersion = FiscalPreviewService.CurrentRulesVersion;
        _state.FiscalRulesSource = FiscalPreviewService.CurrentRulesSource;
        _state.FiscalRulesUpdatedAt = DateTime.Now;
        // Saved before the network call, so the settings are kept even if provisioning fails; the
        // second save keeps any key it adds.
        _store.Save(_state);
        try
        {
            await EnsureLicenseKeyAsync(Environment.MachineName);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            // Without the server the key stays empty and the next sync provisions it.
        }
        _store.Save(_state);
        // Awaited, so an import can replace _state before the backup below is written.
        await OfferCloudImportOrUploadAsync(isNewOrChangedCompany);
        // Not awaited; it may adjust NextDpsNumber later and saves again when it does.
        _ = VerifyLatestPortalDpsAsync();
        try
        {
            // The backup goes to the folder prepared above, or the default folder when the form
            // field was blank.
            _store.CreateBackup(_state, _state.Company.BackupFolder);
        }
        catch (IOException ex)
        {
            SettingsStatusText.Text = $"Configurações salvas, mas não foi possível criar o backup: {ex.Message}";
            return;
        }
        ApplyCompanySummary(_state.Company);
        RefreshAll();
        SettingsStatusText.Text = $"Dados salvos localmente às {DateTime.Now:HH:mm}.";
        StatusText.Text = "Cadastro da empresa salvo. O emissor está pronto para a próxima etapa.";
    }

    /// <summary>
    /// Asks the portal for the last DPS it holds and moves NextDpsNumber past it when the local
    /// counter is behind. With NextDpsNumber 10 and portal number 12 the counter becomes 13; with 9
    /// or 8 nothing changes, since 10 is already past them.
    /// </summary>
    private async Task VerifyLatestPortalDpsAsync()
    {
        try
        {
            // Runs only after a successful certificate validation in this session, since the
            // portal query uses that certificate and the password in the box.
            if (_certificateInspection?.IsValid != true) return;
            var status = await _nfsePortalClient.CheckDpsAsync(_state.Company, CertificatePasswordBox.Password);
            if (!status.Found || status.DpsNumber < _state.Company.NextDpsNumber - 1) return;
            if (_state.Company.NextDpsNumber <= status.DpsNumber)
            {
                _state.Company.NextDpsNumber = status.DpsNumber + 1;
                // SaveState also uploads the snapshot, so the corrected number reaches the server
                // copy.
                SaveState();
                // Dispatcher.Invoke brings the form field and message up to date on the UI thread.
                Dispatcher.Invoke(() =>
                {
                    NextDpsNumberTextBox.Text = _state.Company.NextDpsNumber.ToString();
                    SettingsStatusText.Text = $"Última DPS confirmada no Portal: {status.DpsNumber}. Próximo número ajustado automaticamente.";
                    SettingsStatusText.Foreground = (Brush)FindResource("Sucesso");
                });
            }
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or System.Security.Cryptography.CryptographicException or IOException)
        {
            Dispatcher.Invoke(() => SettingsStatusText.Text = "Não foi possível consultar a última DPS agora. A numeração local foi preservada.");
        }
    }

    /// <summary>
    /// Only fills the text box; the folder is used after the settings are saved.
    /// </summary>
    private void ChooseBackupFolder_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFolderDialog { Title = "Selecionar pasta para os backups", Multiselect = false };
        if (dialog.ShowDialog(this) == true)
        {
            BackupFolderTextBox.Text = dialog.FolderName;
            SettingsStatusText.Text = "Pasta de backup selecionada. Salve as configurações para confirmar.";
        }
    }

    /// <summary>
    /// A blank folder passes without a check; CreateDirectory does nothing when the folder already
    /// exists, so an existing folder also passes.
    /// </summary>
    private bool TryPrepareBackupFolder(string folder)
    {
        if (string.IsNullOrWhiteSpace(folder)) return true;
        try
        {
            Directory.CreateDirectory(folder);
            return true;
        }
        catch (Exception ex) when (ex is ArgumentException or IOException or UnauthorizedAccessException or NotSupportedException)
        {
            SettingsStatusText.Text = $"Não foi possível usar esta pasta de backup: {ex.Message}";
            return false;
        }
    }

    /// <summary>
    /// Finds the service with the default code, ignoring case, or creates it, copies the default
    /// fields into it and marks it as the only default. Its DefaultValue is left unchanged. A blank
    /// code returns early and leaves every flag as it was.
    /// </summary>
    private void UpsertOfficialDefaultService(CompanySettings settings)
    {
        if (string.IsNullOrWhiteSpace(settings.DefaultServiceCode)) return;
        var service = _state.Services.FirstOrDefault(item =>
            string.Equals(item.NationalTaxCode, settings.DefaultServiceCode, StringComparison.OrdinalIgnoreCase));
        if (service is null)
        {
            service = new ServiceRecord { NationalTaxCode = settings.DefaultServiceCode };
            _state.Services.Add(service);
        }
        service.NationalItem = settings.DefaultServiceItem;
        service.NationalSubitem = settings.DefaultServiceSubitem;
        service.NationalBreakdown = settings.DefaultServiceBreakdown;
        service.Description = settings.DefaultServiceDescription;
        service.IssRate = settings.IssRate;
        // Every flag is cleared before this one is set, so exactly one service is the default
        // afterwards.
        foreach (var item in _state.Services) item.IsDefault = false;
        service.IsDefault = true;
    }

    /// <summary>
    /// The button and Enter force a lookup even for the CNPJ already looked up; losing focus does
    /// not.
    /// </summary>
    private async void LookupCompany_Click(object sender, RoutedEventArgs e) => await LookupCompanyAsync(true);
    private async void CnpjTextBox_LostFocus(object sender, RoutedEventArgs e) => await LookupCompanyAsync(false);
    private async void CnpjTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await LookupCompanyAsync(true);
    }

    /// <summary>
    /// Looks up a 14-digit CNPJ in the company registry and fills the company fields. Masked input
    /// such as 12.345.678/0001-90 is reduced to digits first.
    /// </summary>
    private async Task LookupCompanyAsync(bool force)
    {
        var cnpj = new string(CnpjTextBox.Text.Where(char.IsDigit).ToArray());
        if (cnpj.Length != 14)
        {
            if (force) CompanyLookupStatusText.Text = "Informe um CNPJ com 14 dígitos.";
            return;
        }
        // Skips overlapping lookups, and skips a lost-focus lookup of the CNPJ that was last
        // filled in.
        if (_companyLookupInProgress || (!force && string.Equals(cnpj, _lastCompanyLookupCnpj, StringComparison.Ordinal))) return;
        try
        {
            _companyLookupInProgress = true;
            LookupCompanyButton.IsEnabled = false;
            CompanyLookupStatusText.Text = "Consultando dados cadastrais...";
            // A null result means not found; failures arrive as the exceptions caught below.
            var company = await _companyRegistryClient.LookupAsync(cnpj);
            if (company is null)
            {
                CompanyLookupStatusText.Text = "CNPJ não localizado na consulta cadastral.";
                return;
            }
            // Writing the formatted CNPJ raises TextChanged; ApplyDocumentMask finds it already
            // masked and leaves it alone.
            CnpjTextBox.Text = FormatCnpj(company.Cnpj);
            LegalNameTextBox.Text = company.LegalName;
            TradeNameTextBox.Text = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
            // Municipality and state are joined as "City - UF" when the state is present.
            MunicipalityTextBox.Text = string.IsNullOrWhiteSpace(company.State) ? company.Municipality : $"{company.Municipality} - {company.State}";
            MunicipalityIbgeCodeTextBox.Text = company.MunicipalityIbgeCode is int ibge ? ibge.ToString() : string.Empty;
            // Recorded only after a successful fill, so a failed or empty lookup is tried again on
            // the next lost focus.
            _lastCompanyLookupCnpj = cnpj;
            CompanyLookupStatusText.Text = "Dados cadastrais preenchidos. Confira antes de salvar.";
            SettingsStatusText.Text = $"Dados da empresa localizados para o CNPJ {FormatCnpj(company.Cnpj)}.";
            SettingsStatusText.Foreground = (Brush)FindResource("Sucesso");
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException or System.Data.DataException)
        {
            CompanyLookupStatusText.Text = "Não foi possível consultar agora. Verifique a conexão e tente novamente.";
        }
        finally
        {
            // The flag is cleared in finally, so the button works again after a failure; the early
            // returns above never set it.
            _companyLookupInProgress = false;
            LookupCompanyButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Both document boxes reformat as the user types, using the shared CPF/CNPJ mask.
    /// </summary>
    private void CnpjTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyDocumentMask(CnpjTextBox);
    private void CustomerDocumentTextBox_TextChanged(object sender, TextChangedEventArgs e) => ApplyDocumentMask(CustomerDocumentTextBox);
    private async void CustomerDocumentTextBox_LostFocus(object sender, RoutedEventArgs e) => await LookupCustomerAsync(false);
    private async void CustomerDocumentTextBox_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter) return;
        e.Handled = true;
        await LookupCustomerAsync(true);
    }

    /// <summary>
    /// Looks up the customer's CNPJ in the registry and fills the name and e-mail. An 11-digit CPF
    /// is not looked up; the user types the name.
    /// </summary>
    private async Task LookupCustomerAsync(bool force)
    {
        var cnpj = NormalizeDocument(CustomerDocumentTextBox.Text);
        if (cnpj.Length != 14)
        {
            // The message is shown only when forced, so tabbing out of a partial document stays
            // quiet.
            if (force) CustomerLookupStatusText.Text = cnpj.Length == 11 ? "CPF informado. Preencha o nome do tomador." : "Informe um CPF ou CNPJ válido.";
            return;
        }
        if (_customerLookupInProgress || (!force && string.Equals(cnpj, _lastCustomerLookupCnpj, StringComparison.Ordinal))) return;
        try
        {
            _customerLookupInProgress = true;
            CustomerLookupStatusText.Text = "Consultando dados cadastrais...";
            var company = await _companyRegistryClient.LookupAsync(cnpj);
            if (company is null)
            {
                CustomerLookupStatusText.Text = "CNPJ não localizado na consulta cadastral.";
                return;
            }
            CustomerDocumentTextBox.Text = FormatCpfCnpj(company.Cnpj);
            // The trade name is preferred for customers, while the company lookup fills the legal
            // name.
            CustomerNameTextBox.Text = string.IsNullOrWhiteSpace(company.TradeName) ? company.LegalName : company.TradeName;
            // A blank registry e-mail keeps whatever the user already typed.
            if (!string.IsNullOrWhiteSpace(company.Email)) CustomerEmailTextBox.Text = company.Email;
            // Set only after a successful fill, so a lost-focus lookup does not repeat this CNPJ.
            _lastCustomerLookupCnpj = cnpj;
            CustomerLookupStatusText.Text = "Dados do tomador preenchidos. Confira antes de adicionar.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException or System.Data.DataException)
        {
            CustomerLookupStatusText.Text = "Não foi possível consultar agora. Verifique a conexão e tente novamente.";
        }
        finally
        {
            _customerLookupInProgress = false;
        }
    }

    /// <summary>
    /// Appends a customer from the form with the document stored as digits only; the document may
    /// be empty, but the name is required.
    /// </summary>
    private void AddCustomer_Click(object sender, RoutedEventArgs e)
    {
        var name = CustomerNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(name))
        {
            StatusText.Text = "Informe o nome ou a razão social do cliente.";
            return;
        }
        _state.Customers.Add(new CustomerRecord
        {
            Document = NormalizeDocument(CustomerDocumentTextBox.Text),
            Name = name,
            Email = CustomerEmailTextBox.Text.Trim()
        });
        SaveState();
        CustomerDocumentTextBox.Clear();
        CustomerNameTextBox.Clear();
        CustomerEmailTextBox.Clear();
        CustomerLookupStatusText.Text = string.Empty;
        // Cleared so the next customer's lookup runs even if the same CNPJ is typed again.
        _lastCustomerLookupCnpj = string.Empty;
        RefreshCustomersList();
        StatusText.Text = "Cliente salvo localmente.";
    }

    /// <summary>
    /// Validates the chosen certificate against the company CNPJ, or the accountant's document in
    /// accountant mode, and keeps the result for saving.
    /// </summary>
    private void ValidateCertificate_Click(object sender, RoutedEventArgs e)
    {
        var documento = IsAccountantMode ? AccountantDocumentTextBox.Text : CnpjTextBox.Text;
        // A3 is inspected by the thumbprint stored in the selected item's Tag, which is null when
        // nothing is selected; A1 by file path and password.
        _certificateInspection = string.Equals(SelectedText(CertificateTypeComboBox, "A1 (.pfx)"), "A3 (repositório do Windows)", StringComparison.OrdinalIgnoreCase)
            ? CertificateInspector.InspectA3(documento, (A3CertificateComboBox.SelectedItem as ComboBoxItem)?.Tag as string)
            : CertificateInspector.InspectA1(CertificatePathTextBox.Text.Trim(), CertificatePasswordBox.Password, documento);
        SettingsStatusText.Text = _certificateInspection.Message;
        SettingsStatusText.Foreground = (Brush)(_certificateInspection.IsValid ? FindResource("Sucesso") : FindResource("Erro"));
    }

    /// <summary>
    /// Forces the catalog reload and shows its progress in the settings status line.
    /// </summary>
    private async void LoadOfficialServiceCatalog_Click(object sender, RoutedEventArgs e)
    {
        await LoadOfficialServiceCatalogAsync(true);
    }

    private async void LoadServiceCatalog_Click(object sender, RoutedEventArgs e)
    {
        await LoadOfficialServiceCatalogAsync(true);
        // Success is judged by whether the combo box has items afterwards; when nothing is
        // selected the first code is preselected.
        if (ServiceOfficialComboBox.Items.Count > 0)
        {
            ServiceCatalogStatusText.Text = $"{ServiceOfficialComboBox.Items.Count} códigos oficiais carregados do Portal NFS-e.";
            ServiceCatalogStatusText.Foreground = (Brush)FindResource("Sucesso");
            if (ServiceOfficialComboBox.SelectedIndex < 0) ServiceOfficialComboBox.SelectedIndex = 0;
        }
        else
        {
            ServiceCatalogStatusText.Text = "Não foi possível carregar o catálogo agora. Confira a conexão e tente novamente.";
            ServiceCatalogStatusText.Foreground = (Brush)FindResource("Erro");
        }
    }

    /// <summary>
    /// Loads the official service catalog and fills both catalog combo boxes, then reselects the
    /// pending codes. The constructor calls it quietly; the buttons call it with showStatus true.
    /// </summary>
    private async Task LoadOfficialServiceCatalogAsync(bool showStatus)
    {
        try
        {
            if (showStatus) SettingsStatusText.Text = "Consultando o catálogo oficial do Portal NFS-e...";
            // The button is disabled while loading and enabled again in finally, even after a
            // failure.
            LoadOfficialServiceCatalogButton.IsEnabled = false;
            var services = await _officialCatalogClient.LoadServiceCatalogAsync();
            // Clearing the items raises SelectionChanged with no selection, and the handlers
            // return early on that.
            OfficialServiceComboBox.Items.Clear();
            ServiceOfficialComboBox.Items.Clear();
            foreach (var service in services)
            {
                var item = new ComboBoxItem { Content = $"{service.Code} — {service.Description}", Tag = service };
                OfficialServiceComboBox.Items.Add(item);
                // A separate ComboBoxItem is created for the second box because a WPF element can
                // have only one parent; the option object in Tag is shared.
                ServiceOfficialComboBox.Items.Add(new ComboBoxItem { Content = item.Content, Tag = service });
            }
            // Reselecting raises SelectionChanged, which refills both description boxes from the
            // catalog text of the selected codes.
            SelectOfficialService(_pendingOfficialServiceCode);
            SelectServiceOfficial(_pendingServiceOfficialCode);
            if (showStatus) SettingsStatusText.Text = $"{services.Count} serviços oficiais carregados do Portal NFS-e.";
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException or InvalidDataException or System.Data.DataException)
        {
            if (showStatus) SettingsStatusText.Text = "Não foi possível consultar o catálogo oficial agora. Verifique a conexão e tente novamente.";
            ServiceCatalogStatusText.Text = $"Catálogo indisponível: {ex.Message}";
            ServiceCatalogStatusText.Foreground = (Brush)FindResource("Erro");
        }
        finally
        {
            LoadOfficialServiceCatalogButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Keeps the chosen catalog entry in the pending fields and puts its description in the default
    /// description box; nothing is saved until the settings are saved.
    /// </summary>
    private void OfficialServiceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // A null or foreign selection, such as after Items.Clear or SelectedIndex -1, is ignored.
        if (OfficialServiceComboBox.SelectedItem is not ComboBoxItem { Tag: OfficialServiceOption option }) return;
        _pendingOfficialServiceCode = option.Code;
        _pendingOfficialServiceItem = option.Item;
        _pendingOfficialServiceSubitem = option.Subitem;
        _pendingOfficialServiceBreakdown = option.NationalBreakdown;
        DefaultServiceDescriptionTextBox.Text = option.Description;
        OfficialServiceMetadataText.Text = $"Item {option.Item} · Subitem {option.Subitem} · Desdobro nacional {option.NationalBreakdown}";
    }

    /// <summary>
    /// Selects the first item whose code matches, ignoring case; with no match the selection stays
    /// as it was.
    /// </summary>
    private void SelectOfficialService(string code)
    {
        foreach (var item in OfficialServiceComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is OfficialServiceOption option && string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                OfficialServiceComboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Mirrors the settings handler for the Services tab: it refreshes the pending fields, the
    /// description and the item metadata shown under the box.
    /// </summary>
    private void ServiceOfficialComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ServiceOfficialComboBox.SelectedItem is not ComboBoxItem { Tag: OfficialServiceOption option }) return;
        _pendingServiceOfficialCode = option.Code;
        _pendingServiceOfficialItem = option.Item;
        _pendingServiceOfficialSubitem = option.Subitem;
        _pendingServiceOfficialBreakdown = option.NationalBreakdown;
        ServiceDescriptionTextBox.Text = option.Description;
        ServiceCatalogStatusText.Text = $"Item {option.Item} · Subitem {option.Subitem} · Desdobro nacional {option.NationalBreakdown}";
        ServiceCatalogStatusText.Foreground = (Brush)FindResource("TextoSuave");
    }

    private void SelectServiceOfficial(string code)
    {
        foreach (var item in ServiceOfficialComboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is OfficialServiceOption option && string.Equals(option.Code, code, StringComparison.OrdinalIgnoreCase))
            {
                ServiceOfficialComboBox.SelectedItem = item;
                return;
            }
        }
    }

    /// <summary>
    /// Only fills the path; the file is not read until the certificate is validated.
    /// </summary>
    private void ChooseCertificate_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Title = "Selecionar certificado digital A1",
            Filter = "Certificado digital (*.pfx;*.p12)|*.pfx;*.p12|Todos os arquivos (*.*)|*.*",
            CheckFileExists = true,
            Multiselect = false
        };

        if (dialog.ShowDialog(this) == true)
        {
            CertificatePathTextBox.Text = dialog.FileName;
            SettingsStatusText.Text = "Arquivo selecionado. Informe a senha e clique em Validar certificado.";
            SettingsStatusText.Foreground = (Brush)FindResource("Sucesso");
        }
    }

    /// <summary>
    /// Shows the A1 file and password panels or the A3 store panel, matched by the combo box text.
    /// </summary>
    private void CertificateTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The combo box raises this while the XAML loads, before the panels below it exist, so a
        // null panel means loading is still in progress.
        if (A1CertificatePanel is null) return;
        var a3 = string.Equals(SelectedText(CertificateTypeComboBox, "A1 (.pfx)"), "A3 (repositório do Windows)", StringComparison.OrdinalIgnoreCase);
        A1CertificatePanel.Visibility = a3 ? Visibility.Collapsed : Visibility.Visible;
        A1PasswordPanel.Visibility = a3 ? Visibility.Collapsed : Visibility.Visible;
        A3CertificatePanel.Visibility = a3 ? Visibility.Visible : Visibility.Collapsed;
        if (a3) RefreshA3Certificates();
    }

    private void RefreshA3Certificates_Click(object sender, RoutedEventArgs e) => RefreshA3Certificates();

    /// <summary>
    /// Lists Windows-store certificates for the current document, storing each thumbprint in Tag
    /// for ValidateCertificate_Click.
    /// </summary>
    private void RefreshA3Certificates()
    {
        // Null while the XAML is still loading, because a SelectionChanged raised during loading
        // can reach this path.
        if (A3CertificateComboBox is null) return;
        A3CertificateComboBox.Items.Clear();
        foreach (var certificate in CertificateInspector.ListA3(CertificateValidationDocument))
        {
            A3CertificateComboBox.Items.Add(new ComboBoxItem
            {
                Content = $"{certificate.Subject} · válido até {certificate.NotAfter:dd/MM/yyyy}",
                Tag = certificate.Thumbprint
            });
        }
        // The first certificate is preselected; the "none found" message is shown only when A3 is
        // the chosen type, so A1 users see nothing.
        if (A3CertificateComboBox.Items.Count > 0)
        {
            A3CertificateComboBox.SelectedIndex = 0;
            SettingsStatusText.Text = $"{A3CertificateComboBox.Items.Count} certificado(s) A3 encontrado(s) no Windows.";
        }
        else if (string.Equals(SelectedText(CertificateTypeComboBox, "A1 (.pfx)"), "A3 (repositório do Windows)", StringComparison.OrdinalIgnoreCase))
        {
            SettingsStatusText.Text = "Nenhum A3 com chave privada foi encontrado no repositório do Windows.";
        }
    }

    /// <summary>
    /// Adds a new service or saves the one being edited, taking code, item, subitem and breakdown
    /// from the selected catalog entry.
    /// </summary>
    private void AddService_Click(object sender, RoutedEventArgs e)
    {
        // A catalog code is required, so every saved service carries official code data.
        if (ServiceOfficialComboBox.SelectedItem is not ComboBoxItem { Tag: OfficialServiceOption official })
        {
            StatusText.Text = "Selecione um código oficial do Portal NFS-e antes de adicionar o serviço.";
            return;
        }
        var description = ServiceDescriptionTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(description))
        {
            StatusText.Text = "Informe a descrição do serviço.";
            return;
        }
        var isEditing = _editingService is not null;
        // A new service becomes the default only when it is the first; an edited one keeps its
        // flag.
        var service = _editingService ?? new ServiceRecord { IsDefault = _state.Services.Count == 0 };
        service.NationalTaxCode = official.Code;
        service.NationalItem = official.Item;
        service.NationalSubitem = official.Subitem;
        service.NationalBreakdown = official.NationalBreakdown;
        service.Description = description;
        // Unparsable or negative text becomes 0. An ISS rate of 0 makes the preview and
        // TryBuildNote use the company rate instead.
        service.DefaultValue = ParseDecimal(ServiceValueTextBox.Text);
        service.IssRate = ParseDecimal(ServiceIssRateTextBox.Text);
        // An edited service is already in the list, so only new records are appended.
        if (!isEditing) _state.Services.Add(service);
        SaveState();
        CancelServiceEdit();
        RefreshServicesList();
        StatusText.Text = isEditing ? "Serviço atualizado localmente." : "Serviço salvo localmente.";
    }

    /// <summary>
    /// Loads the service attached to the card's button into the form and switches it to edit mode.
    /// </summary>
    private void EditService_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not ServiceRecord service) return;
        _editingService = service;
        ServiceValueTextBox.Text = FormatPlainCurrency(service.DefaultValue);
        ServiceIssRateTextBox.Text = FormatRate(service.IssRate);
        // Selecting the code raises SelectionChanged, which overwrites the description with the
        // catalog text, so the service's own description is set after it.
        SelectServiceOfficial(service.NationalTaxCode);
        ServiceDescriptionTextBox.Text = service.Description;
        ServiceSaveButton.Content = "Salvar alterações";
        ServiceCancelButton.Visibility = Visibility.Visible;
        StatusText.Text = $"Editando o serviço “{service.Description}”.";
    }

    private void CancelServiceEdit_Click(object sender, RoutedEventArgs e) => CancelServiceEdit();

    /// <summary>
    /// Leaves edit mode and clears the form. SelectedIndex -1 raises SelectionChanged, which
    /// returns early, so the pending fields are cleared here instead.
    /// </summary>
    private void CancelServiceEdit()
    {
        _editingService = null;
        ServiceSaveButton.Content = "Adicionar";
        ServiceCancelButton.Visibility = Visibility.Collapsed;
        ServiceOfficialComboBox.SelectedIndex = -1;
        _pendingServiceOfficialCode = string.Empty;
        _pendingServiceOfficialItem = string.Empty;
        _pendingServiceOfficialSubitem = string.Empty;
        _pendingServiceOfficialBreakdown = string.Empty;
        ServiceCatalogStatusText.Text = "Consulte o catálogo para carregar os códigos oficiais.";
        ServiceCatalogStatusText.Foreground = (Brush)FindResource("TextoSuave");
        ServiceDescriptionTextBox.Clear();
        ServiceValueTextBox.Clear();
        ServiceIssRateTextBox.Clear();
    }

    /// <summary>
    /// Prefills value and description from the chosen service; the typed value and description are
    /// replaced on each change.
    /// </summary>
    private void ServiceComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (ServiceComboBox.SelectedItem is ComboBoxItem { Tag: ServiceRecord service })
        {
            // Formatted in the current culture, the same culture TryBuildNote parses with; in
            // pt-BR 150 becomes "150,00".
            NoteValueTextBox.Text = service.DefaultValue.ToString("0.00", CultureInfo.CurrentCulture);
            NoteDescriptionTextBox.Text = service.Description;
        }
        UpdateFiscalPreview();
    }

    /// <summary>
    /// Two overloads because text boxes and the date picker raise events with different argument
    /// types.
    /// </summary>
    private void NoteInput_Changed(object sender, TextChangedEventArgs e) => UpdateFiscalPreview();
    private void NoteInput_Changed(object sender, SelectionChangedEventArgs e) => UpdateFiscalPreview();

    /// <summary>
    /// Falls back to today when no date is chosen, which keeps the preview defined; TryBuildNote
    /// rejects an empty date on its own.
    /// </summary>
    private DateOnly GetCompetence()
    {
        return DateOnly.FromDateTime(CompetencePicker.SelectedDate ?? DateTime.Today);
    }

    /// <summary>
    /// Stores a draft note. NextDpsNumber is not advanced, so the draft carries the number the next
    /// emission will also use.
    /// </summary>
    private void SaveDraft_Click(object sender, RoutedEventArgs e)
    {
        if (!TryBuildNote(LocalNoteStatus.Draft, out var note, out var error))
        {
            NewNoteStatusText.Text = error;
            return;
        }
        _state.Notes.Add(note);
        SaveState();
        RefreshAll();
        NewNoteStatusText.Text = "Rascunho salvo no computador.";
        StatusText.Text = "Rascunho salvo. Você pode voltar a ele pela lista de notas.";
    }

    /// <summary>
    /// Checks suspension and payment first. When payment is required it requests a Pix charge
    /// instead of preparing a note; otherwise it builds the note, writes its DPS XML and advances
    /// the DPS counter.
    /// </summary>
    private async void EmitNote_Click(object sender, RoutedEventArgs e)
    {
        if (_state.License.IsSuspended)
        {
            NewNoteStatusText.Text = "Emissão bloqueada: a licença está suspensa pelo administrador.";
            ShowView(DashboardView);
            StatusText.Text = "A licença está suspensa. Regularize o acesso para voltar a emitir.";
            return;
        }
        // Every path through this block returns, so no note is built while payment is required.
        if (_state.RequiresPayment)
        {
            NewNoteStatusText.Text = "Limite de 5 notas gratuitas atingido. Configure a licença para liberar a próxima emissão.";
            if (string.IsNullOrWhiteSpace(_state.License.LicenseKey))
            {
                MessageBox.Show("Não foi possível gerar a chave automaticamente. Verifique a conexão com o servidor e tente novamente.", "Pagamento necessário", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // CNPJ, year and month plus a new GUID, so each click sends a distinct reference.
            var reference = $"{_state.Company.Cnpj}-{DateTime.Now:yyyyMM}-{Guid.NewGuid():N}";
            // The licence price wins when positive; otherwise the company's monthly price is
            // charged.
            var amount = _state.License.PlanPrice > 0 ? _state.License.PlanPrice : _state.Company.MonthlyPlanPrice;
            PixChargeResponse? charge = null;
            try
            {
                charge = await _controlPlane.CreatePixChargeAsync(_state.Company.ControlPlaneBaseUrl,
                    new PixChargeRequest(_state.Company.Cnpj, _state.License.LicenseKey, amount, reference));
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // Without the server no Pix is created; the message below still explains the limit.
            }
            if (charge is not null && !string.IsNullOrWhiteSpace(charge.PixCopyPaste))
            {
                // The copy-and-paste Pix code goes to the clipboard; without one only the
                // information message is shown.
                Clipboard.SetText(charge.PixCopyPaste);
                MessageBox.Show($"Pix criado e copiado para a área de transferência.\n\nReferência: {reference}\n\nDepois do pagamento, a Efí notificará o servidor e a licença será liberada automaticamente.", "Pix gerado", MessageBoxButton.OK, MessageBoxImage.Information);
                NewNoteStatusText.Text = "Pix criado. Aguardando confirmação automática da Efí.";
            }
            else
            {
                MessageBox.Show("Você atingiu as 5 NFS-e gratuitas deste mês. A próxima emissão será liberada automaticamente após a confirmação do Pix pelo servidor de licença.", "Liberação necessária", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            return;
        }
        // Built as PendingTransmission; the XML is written before the note is added so XmlPath is
        // stored with it.
        if (!TryBuildNote(LocalNoteStatus.PendingTransmission, out var note, out var error))
        {
            NewNoteStatusText.Text = error;
            return;
        }
        note.LastMessage = "DPS preparada localmente. A transmissão oficial depende de certificado válido e integração com a Sefin Nacional.";
        note.XmlPath = WriteDpsXml(note);
        _state.Notes.Add(note);
        // Advances from the number actually used: with NextDpsNumber 0 the note gets 1 and the
        // counter becomes 2; with 41 the note gets 41 and the counter 42.
        _state.Company.NextDpsNumber = note.DpsNumber + 1;
        SaveState();
        RefreshAll();
        NewNoteStatusText.Text = "DPS preparada e salva. Nenhuma autorização oficial foi simulada.";
        StatusText.Text = "DPS pendente de transmissão oficial; os dados ficaram preservados para continuar depois.";
    }

    /// <summary>
    /// Refills the new-note form from an existing note with today's competence; no note is stored
    /// until the user saves or emits.
    /// </summary>
    private void CloneNote_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: NoteRecord source }) return;
        // Customer and service are matched by document and code; a customer no longer listed
        // leaves the customer box empty.
        PopulateNoteSelectors(source.CustomerDocument, source.ServiceCode);
        NoteValueTextBox.Text = source.ServiceValue.ToString("0.00", CultureInfo.CurrentCulture);
        CompetencePicker.SelectedDate = DateTime.Today;
        NoteDescriptionTextBox.Text = source.ServiceDescription;
        NewNoteStatusText.Text = $"Nota {source.DpsNumber:000000} clonada como novo rascunho.";
        ShowView(NewNoteView);
        UpdateFiscalPreview();
    }

    /// <summary>
    /// Marks the note cancelled locally; a note already cancelled is ignored.
    /// </summary>
    private void CancelNote_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not Button { Tag: NoteRecord source } || source.Status is LocalNoteStatus.Cancelled) return;
        source.Status = LocalNoteStatus.Cancelled;
        source.LastMessage = "Cancelamento local registrado; evento oficial ainda depende da integração com a Sefin Nacional.";
        SaveState();
        RefreshAll();
        StatusText.Text = "Cancelamento local registrado.";
    }

    /// <summary>
    /// Refills the form from the saved company, so unsaved edits from an earlier visit are
    /// discarded.
    /// </summary>
    private void ShowSettings()
    {
        PopulateForm(_state.Company);
        ShowView(SettingsView);
    }

    /// <summary>
    /// Collapses all six views and shows one; calls before the window is ready, or with any view
    /// still null, are ignored.
    /// </summary>
    private void ShowView(Grid view)
    {
        if (!_navigationReady || view is null || DashboardView is null || NewNoteView is null || NotesView is null || CustomersView is null || ServicesView is null || SettingsView is null) return;
        DashboardView.Visibility = NewNoteView.Visibility = NotesView.Visibility = CustomersView.Visibility = ServicesView.Visibility = SettingsView.Visibility = Visibility.Collapsed;
        view.Visibility = Visibility.Visible;
        SyncNavItem(view);
    }

    /// <summary>
    /// Checks the sidebar button matching the view. Any view not listed, such as SettingsView, maps
    /// to the settings button.
    /// </summary>
    private void SyncNavItem(Grid view)
    {
        if (!_navigationReady || _syncingNavigation || NavDashboard is null || view is null) return;
        var nav = view == DashboardView ? NavDashboard
            : view == NewNoteView ? NavNovaNota
            : view == NotesView ? NavNotas
            : view == CustomersView ? NavClientes
            : view == ServicesView ? NavServicos
            : NavConfiguracoes;
        // The flag makes the Checked handler fired by this assignment return early, and finally
        // clears it even if a handler throws.
        _syncingNavigation = true;
        try { if (nav.IsChecked != true) nav.IsChecked = true; }
        finally { _syncingNavigation = false; }
    }

    /// <summary>
    /// Rebuilds both note combo boxes and optionally preselects a customer document and a service
    /// code.
    /// </summary>
    private void PopulateNoteSelectors(string customerDocument = null, string serviceCode = null)
    {
        CustomerComboBox.Items.Clear();
        foreach (var customer in _state.Customers.OrderBy(item => item.Name))
        {
            CustomerComboBox.Items.Add(new ComboBoxItem
            {
                Content = string.IsNullOrWhiteSpace(customer.Document) ? customer.Name : $"{customer.Name} · {customer.Document}",
                Tag = customer
            });
        }
        ServiceComboBox.Items.Clear();
        // Services are listed default first, then by description, so the fallback to index 0 below
        // picks the default service.
        foreach (var service in _state.Services.OrderByDescending(item => item.IsDefault).ThenBy(item => item.Description))
        {
            ServiceComboBox.Items.Add(new ComboBoxItem
            {
                Content = string.IsNullOrWhiteSpace(service.NationalTaxCode) ? service.Description : $"{service.Description} · {service.NationalTaxCode}",
                Tag = service
            });
        }
        // Documents are compared as digits, so a masked and an unmasked document still match.
        SelectComboByTag(CustomerComboBox, NormalizeDocument(customerDocument), (CustomerRecord item) => NormalizeDocument(item.Document));
        SelectComboByTag(ServiceComboBox, serviceCode, (ServiceRecord item) => item.NationalTaxCode);
        // Only the service gets a fallback selection; with no match the customer stays unselected
        // and TryBuildNote asks for one.
        if (ServiceComboBox.SelectedIndex < 0 && ServiceComboBox.Items.Count > 0) ServiceComboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Selects the first item whose tag of type T yields the value, ignoring case; a blank value
    /// leaves the selection as it is.
    /// </summary>
    private static void SelectComboByTag<T>(ComboBox comboBox, string value, Func<T, string> selector) where T : class
    {
        if (string.IsNullOrWhiteSpace(value)) return;
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (item.Tag is T typed && string.Equals(selector(typed), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
    }


    /// <summary>
    /// Recalculates the tax preview from the current value, competence and service, and shows IBS
    /// and CBS as one sum.
    /// </summary>
    private void UpdateFiscalPreview()
    {
        // The text boxes raise this while the XAML is still loading, before the preview text
        // blocks exist.
        if (PreviewBaseText is null) return;
        var value = ParseDecimal(NoteValueTextBox.Text);
        var competence = GetCompetence();
        var selectedService = GetSelectedService();
        // The service's ISS rate wins when positive; 0 falls back to the company rate.
        var issRate = selectedService is not null && selectedService.IssRate > 0 ? selectedService.IssRate : _state.Company.IssRate;
        var preview = _fiscal.Calculate(value, issRate, competence, _state.Company.SimpleNational, _state.Company.IbsRate, _state.Company.CbsRate);
        PreviewBaseText.Text = FormatCurrency(preview.ServiceValue);
        PreviewIssText.Text = FormatCurrency(preview.IssValue);
        PreviewIbsCbsText.Text = FormatCurrency(preview.IbsValue + preview.CbsValue);
        PreviewNetText.Text = FormatCurrency(preview.NetValue);
        FiscalRuleMessageText.Text = $"Regra {preview.RulesVersion}: {preview.RequirementMessage}";
    }

    /// <summary>
    /// Checks customer, service, value and date, prices the note with the same rate choice as the
    /// preview, and returns it with the next DPS number. On failure the note is an empty record and
    /// error holds the message.
    /// </summary>
    private bool TryBuildNote(LocalNoteStatus status, out NoteRecord note, out string error)
    {
        note = new NoteRecord();
        error = string.Empty;
        var customer = GetSelectedCustomer();
        if (customer is null)
        {
            error = "Cadastre e selecione um cliente antes de continuar.";
            return false;
        }
        var service = GetSelectedService();
        if (service is null)
        {
            error = "Cadastre e selecione um serviço antes de continuar.";
            return false;
        }
        // Parsed directly instead of through ParseDecimal, so text that does not parse and values
        // of zero or less are rejected instead of becoming 0.
        if (!decimal.TryParse(NoteValueTextBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out var value) || value <= 0)
        {
            error = "Informe um valor de serviço maior que zero.";
            return false;
        }
        if (!CompetencePicker.SelectedDate.HasValue)
        {
            error = "Informe a competência da nota.";
            return false;
        }

        var competence = GetCompetence();
        var preview = _fiscal.Calculate(value, service.IssRate > 0 ? service.IssRate : _state.Company.IssRate, competence, _state.Company.SimpleNational, _state.Company.IbsRate, _state.Company.CbsRate);
        // A counter of 0 or less is treated as 1; the series falls back to "1" when blank, and the
        // identifier joins CNPJ, series and number with pipes, for example "12345678000190|1|7".
        var number = _state.Company.NextDpsNumber <= 0 ? 1 : _state.Company.NextDpsNumber;
        var series = string.IsNullOrWhiteSpace(_state.Company.DpsSeries) ? "1" : _state.Company.DpsSeries;
        note = new NoteRecord
        {
            DpsSeries = series,
            DpsNumber = number,
            DpsIdentifier = $"{_state.Company.Cnpj}|{series}|{number}",
            CustomerName = customer.Name,
            CustomerDocument = customer.Document,
            ServiceCode = service.NationalTaxCode,
            ServiceDescription = string.IsNullOrWhiteSpace(NoteDescriptionTextBox.Text) ? service.Description : NoteDescriptionTextBox.Text.Trim(),
            ServiceValue = value,
            IssValue = preview.IssValue,
            IbsValue = preview.IbsValue,
            CbsValue = preview.CbsValue,
            NetValue = preview.NetValue,
            Competence = competence,
            Status = status,
            RulesVersion = preview.RulesVersion,
            CreatedAt = DateTime.Now
        };
        return true;
    }

    /// <summary>
    /// Writes the note as a DPS XML document and returns the path the store saved it under, which
    /// becomes note.XmlPath.
    /// </summary>
    private string WriteDpsXml(NoteRecord note)
    {
        // Amounts are written with the invariant culture as "0.00", so 1234.5 becomes 1234.50 with
        // a dot whatever the user's culture; competence is yyyy-MM-dd.
        var document = new XDocument(new XElement("DPS",
            new XAttribute("versaoRegras", note.RulesVersion),
            new XElement("Identificacao",
                new XElement("CNPJPrestador", _state.Company.Cnpj),
                new XElement("Serie", note.DpsSeries),
                new XElement("Numero", note.DpsNumber),
                new XElement("Competencia", note.Competence.ToString("yyyy-MM-dd"))),
            new XElement("Tomador",
                new XElement("Documento", note.CustomerDocument),
                new XElement("Nome", note.CustomerName)),
            new XElement("Servico",
                new XElement("CodigoTributacaoNacional", note.ServiceCode),
                new XElement("Descricao", note.ServiceDescription),
                new XElement("Valor", note.ServiceValue.ToString("0.00", CultureInfo.InvariantCulture))),
            new XElement("Tributos",
                new XElement("ISS", note.IssValue.ToString("0.00", CultureInfo.InvariantCulture)),
                new XElement("IBS", note.IbsValue.ToString("0.00", CultureInfo.InvariantCulture)),
                new XElement("CBS", note.CbsValue.ToString("0.00", CultureInfo.InvariantCulture)))));
        // The file name uses a six-digit padded number, so series 1 number 42 becomes
        // dps-1-000042.xml.
        return _store.SaveDocument(_state.Company.Cnpj, _state.Company.LegalName, note.Competence, $"dps-{note.DpsSeries}-{note.DpsNumber:000000}.xml", document.ToString());
    }

    /// <summary>
    /// Redraws the dashboard figures, licence panels and all lists from _state; handlers call it
    /// after changes that touch more than one view.
    /// </summary>
    private void RefreshAll()
    {
        ApplyCompanySummary(_state.Company);
        EnvironmentStatusText.Text = _state.Company.Environment;
        // Only Issued notes created this calendar month are counted; notes from EmitNote_Click are
        // PendingTransmission and are not counted.
        IssuedCountText.Text = _state.Notes.Count(note => note.CreatedAt.Year == DateTime.Now.Year
                                                         && note.CreatedAt.Month == DateTime.Now.Month
                                                         && note.Status == LocalNoteStatus.Issued).ToString();
        // Revenue counts both pending and issued notes of the month; drafts, rejected and
        // cancelled notes are left out.
        RevenueText.Text = FormatCurrency(_state.Notes.Where(note => note.CreatedAt.Year == DateTime.Now.Year
                                                                     && note.CreatedAt.Month == DateTime.Now.Month
                                                                     && note.Status is LocalNoteStatus.PendingTransmission or LocalNoteStatus.Issued).Sum(note => note.ServiceValue));
        // Never negative: a limit of 5 with 7 authorized shows 0 remaining.
        var remainingFree = Math.Max(0, _state.FreeMonthlyLimit - _state.AuthorizedThisMonth);
        FreeRemainingText.Text = _state.License.PaidPlanActive ? "∞" : remainingFree.ToString();
        FreeLimitText.Text = _state.License.PaidPlanActive ? "plano liberado" : $"de {_state.FreeMonthlyLimit} neste mês";
        UsageText.Text = _state.License.PaidPlanActive ? $"{_state.AuthorizedThisMonth} · plano ativo" : $"{_state.AuthorizedThisMonth} / {_state.FreeMonthlyLimit}";
        // A paid plan fills the bar. Otherwise 3 of 5 gives 60, 7 of 5 is capped at 100, and a
        // limit of 0 divides by 1 instead of 0.
        UsageProgress.Value = _state.License.PaidPlanActive ? 100 : Math.Min(100, _state.AuthorizedThisMonth * 100.0 / Math.Max(1, _state.FreeMonthlyLimit));
        UsageMessageText.Text = _state.License.PaidPlanActive ? "Plano liberado: novas emissões disponíveis." : remainingFree == 0 ? "Limite atingido. Pague para liberar a próxima emissão." : $"Você ainda pode emitir {remainingFree} nota(s) gratuitamente.";
        LicenseSuspensionPanel.Visibility = _state.License.IsSuspended ? Visibility.Visible : Visibility.Collapsed;
        EmissionHeroPanel.Visibility = _state.License.IsSuspended ? Visibility.Collapsed : Visibility.Visible;
        LicenseSuspensionMessageText.Text = string.IsNullOrWhiteSpace(_state.License.Message)
            ? "A licença foi suspensa pelo administrador. Entre em contato para regularizar o acesso."
            : _state.License.Message;
        PlanNoticeTitleText.Text = _state.License.PaidPlanActive ? $"{_state.License.PlanName} ativo" : _state.License.PlanName;
        var planPriceText = _state.License.PlanPrice > 0 ? $"Valor da liberação: {FormatCurrency(_state.License.PlanPrice)}." : "Plano sem cobrança configurada.";
        PlanNoticeMessageText.Text = _state.License.PaidPlanActive
            ? $"Sua licença está ativa. {planPriceText} {_state.License.PlanDescription}"
            : $"Você tem {_state.FreeMonthlyLimit} NFS-e gratuitas por mês. {planPriceText} {_state.License.PlanDescription}";
        RefreshDashboardNotes();
        RefreshNotesList();
        RefreshCustomersList();
        RefreshServicesList();
    }

    /// <summary>
    /// Shows the four most recently created notes as four-column rows: number, customer, value and
    /// status.
    /// </summary>
    private void RefreshDashboardNotes()
    {
        RecentNotesPanel.Children.Clear();
        foreach (var note in _state.Notes.OrderByDescending(item => item.CreatedAt).Take(4))
        {
            var row = new Grid { Margin = new Thickness(0, 0, 0, 12) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(84) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(110) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(100) });
            AddText(row, $"{note.DpsNumber:000000}", 0, (SolidColorBrush)FindResource("Tinta"), true);
            AddText(row, note.CustomerName, 1, (SolidColorBrush)FindResource("TextoMedio"), false);
            AddText(row, FormatCurrency(note.ServiceValue), 2, (SolidColorBrush)FindResource("Tinta"), true);
            AddText(row, StatusLabel(note.Status), 3, StatusBrush(note.Status), true);
            RecentNotesPanel.Children.Add(row);
        }
        // The empty message depends on the whole list, which is empty exactly when no rows were
        // added.
        if (_state.Notes.Count == 0)
        {
            RecentNotesPanel.Children.Add(new TextBlock
            {
                Text = "Nenhuma nota cadastrada ainda.",
                Foreground = (Brush)FindResource("TextoSuave"),
                FontSize = 12
            });
        }
    }

    /// <summary>
    /// Builds one card per note, newest first. The buttons carry the note object in Tag, so Clone
    /// and Cancel work on the same instance stored in _state.Notes.
    /// </summary>
    private void RefreshNotesList()
    {
        NotesListPanel.Children.Clear();
        foreach (var note in _state.Notes.OrderByDescending(item => item.CreatedAt))
        {
            var card = new Border
            {
                Background = (Brush)FindResource("Superficie"),
                BorderBrush = (Brush)FindResource("Linha"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)FindResource("Raio.Painel"),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = $"DPS {note.DpsSeries}/{note.DpsNumber:000000} · {StatusLabel(note.Status)}", Foreground = (Brush)FindResource("Tinta"), FontSize = 15, FontWeight = FontWeights.SemiBold });
            info.Children.Add(new TextBlock { Text = $"{note.CustomerName} · {note.ServiceDescription}", Foreground = (Brush)FindResource("TextoMedio"), FontSize = 12, Margin = new Thickness(0, 6, 0, 0) });
            info.Children.Add(new TextBlock { Text = $"{FormatCurrency(note.ServiceValue)} · competência {note.Competence:yyyy-MM-dd} · regras {note.RulesVersion}", Foreground = (Brush)FindResource("TextoSuave"), FontSize = 11, Margin = new Thickness(0, 5, 0, 0) });
            if (!string.IsNullOrWhiteSpace(note.LastMessage))
            {
                info.Children.Add(new TextBlock { Text = note.LastMessage, Foreground = (Brush)FindResource("Atencao"), FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 7, 0, 0) });
            }
            var actions = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            var clone = new Button { Content = "Clonar", Style = (Style)FindResource("Botao.Secundario"), Tag = note, Margin = new Thickness(0, 0, 8, 0) };
            clone.Click += CloneNote_Click;
            actions.Children.Add(clone);
            // Cancelled notes get no Cancel button; CancelNote_Click checks the status again
            // anyway.
            if (note.Status is not LocalNoteStatus.Cancelled)
            {
                var cancel = new Button { Content = "Cancelar", Style = (Style)FindResource("Botao.Secundario"), Tag = note };
                cancel.Click += CancelNote_Click;
                actions.Children.Add(cancel);
            }
            Grid.SetColumn(info, 0);
            Grid.SetColumn(actions, 1);
            grid.Children.Add(info);
            grid.Children.Add(actions);
            card.Child = grid;
            NotesListPanel.Children.Add(card);
        }
        if (_state.Notes.Count == 0)
        {
            NotesListPanel.Children.Add(new TextBlock
            {
                Text = "Nenhuma nota ou rascunho foi salvo.",
                Foreground = (Brush)FindResource("TextoSuave"),
                FontSize = 13,
                Margin = new Thickness(4, 10, 0, 0)
            });
        }
    }

    /// <summary>
    /// Lists customers by name; a customer without a document shows only the e-mail as detail.
    /// </summary>
    private void RefreshCustomersList()
    {
        CustomersListPanel.Children.Clear();
        foreach (var customer in _state.Customers.OrderBy(item => item.Name))
        {
            CustomersListPanel.Children.Add(SimpleListCard(customer.Name, string.IsNullOrWhiteSpace(customer.Document) ? customer.Email : $"{customer.Document} · {customer.Email}"));
        }
    }

    /// <summary>
    /// Lists services default first; each Edit button carries its ServiceRecord in Tag for
    /// EditService_Click.
    /// </summary>
    private void RefreshServicesList()
    {
        ServicesListPanel.Children.Clear();
        foreach (var service in _state.Services.OrderByDescending(item => item.IsDefault).ThenBy(item => item.Description))
        {
            var card = new Border
            {
                Background = (Brush)FindResource("Superficie"),
                BorderBrush = (Brush)FindResource("Linha"),
                BorderThickness = new Thickness(1),
                CornerRadius = (CornerRadius)FindResource("Raio.Painel"),
                Padding = new Thickness(18),
                Margin = new Thickness(0, 0, 0, 10)
            };
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var info = new StackPanel();
            info.Children.Add(new TextBlock { Text = service.Description, Foreground = (Brush)FindResource("Tinta"), FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap });
            info.Children.Add(new TextBlock { Text = $"{service.NationalTaxCode} · {FormatCurrency(service.DefaultValue)} · ISS {FormatRateForDisplay(service.IssRate)}%", Foreground = (Brush)FindResource("TextoSuave"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
            var edit = new Button { Content = "Editar", Style = (Style)FindResource("Botao.Secundario"), Tag = service, Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            edit.Click += EditService_Click;
            Grid.SetColumn(info, 0);
            Grid.SetColumn(edit, 1);
            grid.Children.Add(info);
            grid.Children.Add(edit);
            card.Child = grid;
            ServicesListPanel.Children.Add(card);
        }
    }

    /// <summary>
    /// Builds the plain two-line card used for customers.
    /// </summary>
    private Border SimpleListCard(string title, string detail)
    {
        var panel = new StackPanel();
        panel.Children.Add(new TextBlock { Text = title, Foreground = (Brush)FindResource("Tinta"), FontSize = 14, FontWeight = FontWeights.SemiBold });
        panel.Children.Add(new TextBlock { Text = detail, Foreground = (Brush)FindResource("TextoSuave"), FontSize = 12, Margin = new Thickness(0, 4, 0, 0) });
        return new Border
        {
            Background = (Brush)FindResource("Superficie"),
            BorderBrush = (Brush)FindResource("Linha"),
            BorderThickness = new Thickness(1),
            CornerRadius = (CornerRadius)FindResource("Raio.Painel"),
            Padding = new Thickness(18),
            Margin = new Thickness(0, 0, 0, 10),
            Child = panel
        };
    }

    /// <summary>
    /// Builds a new CompanySettings from the form alone, with documents reduced to digits and blank
    /// or invalid numbers replaced by defaults. Fields that are not on the form start at their
    /// defaults here, and SaveSettings_Click copies the certificate values in afterwards when a
    /// validation result exists.
    /// </summary>
    private CompanySettings ReadForm()
    {
        return new CompanySettings
        {
            Cnpj = NormalizeDocument(CnpjTextBox.Text),
            LegalName = LegalNameTextBox.Text.Trim(),
            TradeName = TradeNameTextBox.Text.Trim(),
            EmissionMode = SelectedText(EmissionModeComboBox, "Minha empresa"),
            AccountantName = AccountantNameTextBox.Text.Trim(),
            AccountantDocument = NormalizeDocument(AccountantDocumentTextBox.Text),
            RepresentationStatus = IsAccountantMode ? "Pendente de validação oficial" : "Não se aplica",
            MunicipalRegistration = MunicipalRegistrationTextBox.Text.Trim(),
            Municipality = MunicipalityTextBox.Text.Trim(),
            MunicipalityIbgeCode = MunicipalityIbgeCodeTextBox.Text.Trim(),
            TaxRegime = SelectedText(TaxRegimeComboBox, "Regime normal"),
            SimpleNational = SimpleNationalCheckBox.IsChecked == true,
            SpecialTaxRegime = SpecialTaxRegimeTextBox.Text.Trim(),
            Environment = SelectedText(EnvironmentComboBox, "Produção restrita"),
            DpsSeries = DpsSeriesTextBox.Text.Trim(),
            NextDpsNumber = ParsePositiveInt(NextDpsNumberTextBox.Text, 1),
            CertificateType = SelectedText(CertificateTypeComboBox, "A1 (.pfx)"),
            CertificatePath = CertificatePathTextBox.Text.Trim(),
            DefaultServiceCode = _pendingOfficialServiceCode,
            DefaultServiceItem = _pendingOfficialServiceItem,
            DefaultServiceSubitem = _pendingOfficialServiceSubitem,
            DefaultServiceBreakdown = _pendingOfficialServiceBreakdown,
            DefaultServiceDescription = DefaultServiceDescriptionTextBox.Text.Trim(),
            IssRate = ParseDecimal(IssRateTextBox.Text),
            IbsRate = ParseDecimal(IbsRateTextBox.Text),
            CbsRate = ParseDecimal(CbsRateTextBox.Text),
            DefaultCClassTrib = CClassTribTextBox.Text.Trim(),
            BackupFolder = string.IsNullOrWhiteSpace(BackupFolderTextBox.Text) ? CompanySettings.DefaultBackupFolder : BackupFolderTextBox.Text.Trim(),
            ControlPlaneBaseUrl = _state.Company.ControlPlaneBaseUrl,
            MonthlyPlanPrice = 9.90m
        };
    }

    /// <summary>
    /// Fills the settings form from settings. The pending default-service fields are set first, so
    /// saving without touching the catalog writes the same default back.
    /// </summary>
    private void PopulateForm(CompanySettings settings)
    {
        _pendingOfficialServiceCode = settings.DefaultServiceCode;
        _pendingOfficialServiceItem = settings.DefaultServiceItem;
        _pendingOfficialServiceSubitem = settings.DefaultServiceSubitem;
        _pendingOfficialServiceBreakdown = settings.DefaultServiceBreakdown;
        OfficialServiceMetadataText.Text = string.IsNullOrWhiteSpace(_pendingOfficialServiceCode)
            ? "Selecione um serviço para carregar os campos oficiais."
            : $"Item {_pendingOfficialServiceItem} · Subitem {_pendingOfficialServiceSubitem} · Desdobro nacional {_pendingOfficialServiceBreakdown}";
        CnpjTextBox.Text = settings.Cnpj;
        LegalNameTextBox.Text = settings.LegalName;
        TradeNameTextBox.Text = settings.TradeName;
        SelectText(EmissionModeComboBox, settings.EmissionMode);
        AccountantNameTextBox.Text = settings.AccountantName;
        AccountantDocumentTextBox.Text = FormatCpfCnpj(settings.AccountantDocument);
        // Called after the mode is selected, because the accountant panel's visibility depends on
        // it.
        UpdateAccountantModePanel();
        MunicipalRegistrationTextBox.Text = settings.MunicipalRegistration;
        MunicipalityTextBox.Text = settings.Municipality;
        MunicipalityIbgeCodeTextBox.Text = settings.MunicipalityIbgeCode;
        SelectText(TaxRegimeComboBox, settings.TaxRegime);
        SimpleNationalCheckBox.IsChecked = settings.SimpleNational;
        SpecialTaxRegimeTextBox.Text = settings.SpecialTaxRegime;
        SelectText(EnvironmentComboBox, settings.Environment);
        DpsSeriesTextBox.Text = settings.DpsSeries;
        NextDpsNumberTextBox.Text = settings.NextDpsNumber.ToString();
        SelectText(CertificateTypeComboBox, settings.CertificateType);
        CertificatePathTextBox.Text = settings.CertificatePath;
        DefaultServiceDescriptionTextBox.Text = settings.DefaultServiceDescription;
        IssRateTextBox.Text = FormatRate(settings.IssRate);
        IbsRateTextBox.Text = FormatRate(settings.IbsRate);
        CbsRateTextBox.Text = FormatRate(settings.CbsRate);
        CClassTribTextBox.Text = settings.DefaultCClassTrib;
        BackupFolderTextBox.Text = string.IsNullOrWhiteSpace(settings.BackupFolder) ? CompanySettings.DefaultBackupFolder : settings.BackupFolder;
        LicenseKeyTextBox.Text = _state.License.LicenseKey;
    }

    /// <summary>
    /// Sidebar header: trade name when present, otherwise the legal name, with a prompt when no
    /// CNPJ is set.
    /// </summary>
    private void ApplyCompanySummary(CompanySettings settings)
    {
        CompanyNameText.Text = string.IsNullOrWhiteSpace(settings.TradeName) ? settings.LegalName : settings.TradeName;
        CompanyDocumentText.Text = string.IsNullOrWhiteSpace(settings.Cnpj) ? "Cadastre os dados para começar" : settings.Cnpj;
    }

    /// <summary>
    /// Decided by the selected item's text, so it must match the combo box content exactly,
    /// ignoring case.
    /// </summary>
    private bool IsAccountantMode => string.Equals(
        SelectedText(EmissionModeComboBox, "Minha empresa"),
        "Contador / procurador",
        StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Null-conditional reads, because the A3 refresh can run while the XAML is still loading and
    /// the text boxes are not yet assigned.
    /// </summary>
    private string CertificateValidationDocument => IsAccountantMode ? AccountantDocumentTextBox?.Text ?? string.Empty : CnpjTextBox?.Text ?? string.Empty;

    private void EmissionModeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        UpdateAccountantModePanel();
    }

    /// <summary>
    /// Shows the representation fields and the matching note text for the chosen emission mode.
    /// </summary>
    private void UpdateAccountantModePanel()
    {
        if (AccountantRepresentationPanel is null) return;
        AccountantRepresentationPanel.Visibility = IsAccountantMode ? Visibility.Visible : Visibility.Collapsed;
        if (RepresentationStatusText is not null)
        {
            RepresentationStatusText.Text = IsAccountantMode
                ? "A procuração deve estar ativa no Portal de Serviços da Receita Federal para o serviço específico da NFS-e Nacional."
                : "A emissão será feita em nome da própria empresa cadastrada acima.";
        }
    }

    private void AccountantDocumentTextBox_TextChanged(object sender, TextChangedEventArgs e)
    {
        ApplyDocumentMask(AccountantDocumentTextBox);
    }

    /// <summary>
    /// Null when nothing is selected or the item carries no record of that type.
    /// </summary>
    private CustomerRecord GetSelectedCustomer()
    {
        return (CustomerComboBox.SelectedItem as ComboBoxItem)?.Tag as CustomerRecord;
    }

    private ServiceRecord GetSelectedService()
    {
        return (ServiceComboBox.SelectedItem as ComboBoxItem)?.Tag as ServiceRecord;
    }

    private void AddText(Grid grid, string text, int column, SolidColorBrush brush, bool semibold)
    {
        var block = new TextBlock
        {
            Text = text,
            Foreground = brush,
            FontSize = 12,
            FontWeight = semibold ? FontWeights.SemiBold : FontWeights.Normal,
            Margin = new Thickness(0, 0, 0, 8)
        };
        Grid.SetColumn(block, column);
        grid.Children.Add(block);
    }

    /// <summary>
    /// Any status not listed shows its enum name.
    /// </summary>
    private static string StatusLabel(LocalNoteStatus status) => status switch
    {
        LocalNoteStatus.Draft => "Rascunho",
        LocalNoteStatus.PendingTransmission => "Pendente de transmissão",
        LocalNoteStatus.Issued => "Emitida",
        LocalNoteStatus.Rejected => "Rejeitada",
        LocalNoteStatus.Verification => "Em verificação",
        LocalNoteStatus.Cancelled => "Cancelada",
        _ => status.ToString()
    };

    /// <summary>
    /// Issued is green, rejected and cancelled use the error brush, and every other status uses the
    /// attention brush.
    /// </summary>
    private SolidColorBrush StatusBrush(LocalNoteStatus status) => status switch
    {
        LocalNoteStatus.Issued => (SolidColorBrush)FindResource("Sucesso"),
        LocalNoteStatus.Rejected or LocalNoteStatus.Cancelled => (SolidColorBrush)FindResource("Erro"),
        _ => (SolidColorBrush)FindResource("Atencao")
    };

    /// <summary>
    /// pt-BR currency, so 1234.5 shows as R$ 1.234,50.
    /// </summary>
    private static string FormatCurrency(decimal value) => value.ToString("C2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Same grouping without the symbol, with 0 shown as an empty box so the user can type freely.
    /// </summary>
    private static string FormatPlainCurrency(decimal value) => value == 0 ? string.Empty : value.ToString("N2", CultureInfo.GetCultureInfo("pt-BR"));
    /// <summary>
    /// Up to two decimals in the current culture, 5.5 as "5,5" in pt-BR, with 0 shown empty; the
    /// display variant below shows "0" instead.
    /// </summary>
    private static string FormatRate(decimal value) => value == 0 ? string.Empty : value.ToString("0.##", CultureInfo.CurrentCulture);
    private static string FormatRateForDisplay(decimal value) => value == 0 ? "0" : value.ToString("0.##", CultureInfo.CurrentCulture);

    /// <summary>
    /// Clears a zero placeholder on focus so typing does not append to it.
    /// </summary>
    private void RateTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox && (textBox.Text == "0" || textBox.Text == "0,00" || textBox.Text == "0.00"))
            textBox.Clear();
    }

    /// <summary>
    /// Normalizes on leaving: "abc" or a negative value becomes 0 and then an empty box.
    /// </summary>
    private void RateTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
            textBox.Text = FormatRate(ParseDecimal(textBox.Text));
    }

    private void MoneyTextBox_GotFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox && (textBox.Text == "0" || textBox.Text == "0,00" || textBox.Text == "0.00"))
            textBox.Clear();
    }

    /// <summary>
    /// Reformats money on leaving; in pt-BR "1234,5" becomes "1.234,50", which parses back to the
    /// same value thanks to NumberStyles.Number.
    /// </summary>
    private void MoneyTextBox_LostFocus(object sender, RoutedEventArgs e)
    {
        if (sender is TextBox textBox)
            textBox.Text = FormatPlainCurrency(ParseDecimal(textBox.Text));
    }

    /// <summary>
    /// Rewrites the box with the CPF/CNPJ mask and moves the caret to the end; when the text
    /// already matches, nothing is assigned.
    /// </summary>
    private void ApplyDocumentMask(TextBox textBox)
    {
        if (_formattingDocument) return;
        var formatted = FormatCpfCnpj(textBox.Text);
        // The equality check is what ends the TextChanged loop once the text is masked.
        if (string.Equals(formatted, textBox.Text, StringComparison.Ordinal)) return;
        _formattingDocument = true;
        textBox.Text = formatted;
        textBox.CaretIndex = textBox.Text.Length;
        _formattingDocument = false;
    }

    /// <summary>
    /// Keeps only digit characters; null gives an empty string.
    /// </summary>
    private static string NormalizeDocument(string value) => new((value ?? string.Empty).Where(char.IsDigit).ToArray());

    /// <summary>
    /// Masks up to 11 digits as a CPF and 12 to 14 digits as a CNPJ, extra digits cut off. For
    /// example, 12345678901 gives 123.456.789-01 and 12345678000190 gives 12.345.678/0001-90.
    /// Partial input is masked as far as it goes, so 12345 gives 123.45.
    /// </summary>
    private static string FormatCpfCnpj(string value)
    {
        var digits = NormalizeDocument(value);
        if (digits.Length <= 11)
        {
            if (digits.Length <= 3) return digits;
            if (digits.Length <= 6) return $"{digits[..3]}.{digits[3..]}";
            if (digits.Length <= 9) return $"{digits[..3]}.{digits[3..6]}.{digits[6..]}";
            return $"{digits[..3]}.{digits[3..6]}.{digits[6..9]}-{digits[9..]}";
        }

        // Input longer than 14 digits is cut to 14 before masking.
        digits = digits[..Math.Min(digits.Length, 14)];
        if (digits.Length <= 2) return digits;
        if (digits.Length <= 5) return $"{digits[..2]}.{digits[2..]}";
        if (digits.Length <= 8) return $"{digits[..2]}.{digits[2..5]}.{digits[5..]}";
        if (digits.Length <= 12) return $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..]}";
        return $"{digits[..2]}.{digits[2..5]}.{digits[5..8]}/{digits[8..12]}-{digits[12..]}";
    }
    /// <summary>
    /// Applies the mask only to exactly 14 digits; anything else is returned as bare digits.
    /// </summary>
    private static string FormatCnpj(string value)
    {
        var digits = NormalizeDocument(value);
        return digits.Length == 14 ? FormatCpfCnpj(digits) : digits;
    }

    /// <summary>
    /// Returns the fallback when nothing is selected, which the form reads rely on.
    /// </summary>
    private static string SelectedText(ComboBox comboBox, string fallback) => (comboBox.SelectedItem as ComboBoxItem)?.Content?.ToString() ?? fallback;

    /// <summary>
    /// Selects the item whose text matches, ignoring case; an unknown or blank value selects the
    /// first item.
    /// </summary>
    private static void SelectText(ComboBox comboBox, string value)
    {
        foreach (var item in comboBox.Items.OfType<ComboBoxItem>())
        {
            if (string.Equals(item.Content?.ToString(), value, StringComparison.OrdinalIgnoreCase))
            {
                comboBox.SelectedItem = item;
                return;
            }
        }
        comboBox.SelectedIndex = 0;
    }

    /// <summary>
    /// Parses a whole number and returns the fallback for text that does not parse, zero or
    /// negative values.
    /// </summary>
    private static int ParsePositiveInt(string value, int fallback) => int.TryParse(value, out var number) && number > 0 ? number : fallback;

    /// <summary>
    /// Parses with the current culture and turns unparsable or negative input into 0, which the
    /// callers read as "not set".
    /// </summary>
    private static decimal ParseDecimal(string value) => decimal.TryParse(value, NumberStyles.Number, CultureInfo.CurrentCulture, out var number) && number >= 0 ? number : 0;
}
