/*
 * Holds the state behind the LCPT connection screen: a Pad endpoint, an SCM peer endpoint with its
 * id and credential, access and network options, VALLELIA checks and preview results. The
 * constructor takes non-blank arguments (trimmed), picks the first entry of each option list and
 * creates every AsyncCommand. It then applies a saved configuration if one was passed; otherwise,
 * for a standalone user with no Pad endpoint, it starts Pad discovery without awaiting it.
 * Property setters raise change notifications for the values derived from them. The bindings texts
 * build status lines from PolicyMode, the Pad connection and the last VALLELIA status, joined with
 * " · ".
 */
using System.Collections.ObjectModel;
using CodexWatchdog.App.Integrations;
using CodexWatchdog.Collectors;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// Label is the text shown in pickers. Value is the code handed to LcptPermissionRules or
/// DescribeNetworkScope, such as "requests" or "local_direct".
/// </summary>
internal sealed record LcptConnectionOption(string Label, string Value);
/// <summary>
/// One entry of PadTaskContexts. Selecting one through PadTaskContext refreshes the Pad account
/// consent text.
/// </summary>
internal sealed record LcptPadTaskContext(string Label, string? ProjectLabel, string? ThreadTitle, bool CodexThreadConnected);
/// <summary>
/// One entry of Conversations, selectable through PadConversation. WaitingState is nullable.
/// </summary>
internal sealed record LcptConnectionConversation(string Label, string ItemId, string MessageText, string? WaitingState);

internal sealed partial class LcptConnectionsViewModel : ObservableObject
{
    private string _apiKey = "";
    private string _selectedModel = "";
    private string _powerOption = "full";
    private string _activityReportingOption = "compact";
    private string _suggestionOption = "logged_only";
    /// <summary>
    /// Starts at "personal", so IsGeneralUserSetup is true until SetupPlan assigns another plan.
    /// </summary>
    private string _setupPlan = "personal";
    private string _padEndpoint = "";
    /// <summary>
    /// Reset to null each time PadEndpoint takes a new value.
    /// </summary>
    private string? _lastFocusResetPadEndpoint;
    private string _peerId = "";
    private string _peerEndpoint = "";
    private string _peerCredential = "";
    private string _skillId = "";
    private bool _valleliaConsent;
    private bool _setupConsent;
    private string? _discoveredPadEndpoint;
    private bool _discoveringPad;
    private string _padDiscoveryText = "LE cerca qui un LCPT su Wi-Fi e lo prepara per il collegamento.";
    private string? _discoveredPeerEndpoint;
    private bool _discoveringPeer;
    private string _peerDiscoveryText = "";
    private bool _checkingVallelia;
    private bool _savingLcpt;
    private bool _applyingLcpt;
    private bool _previewingPad;
    private bool _previewingPeer;
    private bool _discoveringPadTasks;
    private string _valleliaStateText = "Pad LinkedIn non ancora collegato.";
    private string _valleliaConsentText = "";
    private string _padPreview = "";
    private string _peerPreview = "";
    private string _padTaskContextText = "Porta LE sulla conversazione LinkedIn; i dati leggibili arrivano dall'endpoint LCPT in sola lettura. Puoi anche aprire una chat LinkedIn e premere Cerca.";
    private string _padAccountAssociationText = "Account non associato: apri la schermata LinkedIn o premi Associa.";
    private string _padAccountStatusText = "Account non associato.";
    private string _padAccountExpectedFocusAreaText = "";
    private string _padAccountAssociatedAtText = "";
    private string _padAccountAssociationExpiresAtText = "";
    private string _padAccountConsentText = "";
    private Guid? _padAccountAssociationId;
    private bool _padAccountAcknowledged;
    private bool _padAccountAssociating;
    private string _setupConsentText = "";
    private string? _navigationLabel;
    private LcptConnectionOption? _ownerAccess;
    private LcptConnectionOption? _padAccess;
    private LcptConnectionOption? _networkScope;
    private LcptConnectionOption? _peerAccess;
    private LcptPadCandidate? _padCandidate;
    private LcptConnectionConversation? _padConversation;
    private string? _generatedApiKey;
    private bool _isConnected;
    private string _keyHintText = "Chiave non ancora salvata in questa schermata.";
    private LcptConnectionState _privilegeState = LcptConnectionState.NotConfigured;
    private ValleliaConnectionStatus? _lastValleliaStatus;
    private LcptConnectionOption? _pendingAccess;
    private LcptConnectionOption? _pendingNetworkScope;
    private LcptConnectionOption? _pendingPeerAccess;
    private string? _previewIdentityText;
    private string? _previewAccountAssociationText;
    private IReadOnlyList<string>? _previewPermissions;
    private string? _previewDetails;
    private string? _previewPad;
    private LcptPadTaskContext? _padTaskContext;
    private string? _previewPeer;
    /// <summary>
    /// Readonly copy of the constructor argument. The constructor also applies it once the commands
    /// exist.
    /// </summary>
    private readonly LcptConnectionApplyResult? _savedLcpt;

    public LcptConnectionsViewModel(
        LcptConnectionService? service = null,
        string? padEndpoint = null,
        string? preconfiguredOrganizationId = null,
        string? preconfiguredApiKey = null,
        LcptConnectionApplyResult? savedLcpt = null)
    {
        // With no service passed, a new LcptConnectionService is created, so Service is never
        // null.
        Service = service ?? new LcptConnectionService();
        _savedLcpt = savedLcpt;
        // Null, empty or whitespace arguments are skipped, and the field keeps its empty default.
        if (!string.IsNullOrWhiteSpace(padEndpoint))
        {
            PadEndpoint = padEndpoint.Trim();
        }
        if (!string.IsNullOrWhiteSpace(preconfiguredOrganizationId))
        {
            PeerId = preconfiguredOrganizationId.Trim();
        }
        if (!string.IsNullOrWhiteSpace(preconfiguredApiKey))
        {
            PeerCredential = preconfiguredApiKey.Trim();
        }

        // The option order matters: index 0 is the constructor's default for each picker, so
        // "requests" is the initial access choice.
        PadAccessOptions =
        [
            new LcptConnectionOption("Se richiesta", "requests"),
            new LcptConnectionOption("Sempre mostrare chiedi", "ask"),
            new LcptConnectionOption("Consenti i dati che offro qui", "allow")
        ];
        // PeerAccessOptions is the same list instance as PadAccessOptions, so both pickers offer
        // identical choices.
        PeerAccessOptions = PadAccessOptions;
        NetworkScopeOptions =
        [
            new LcptConnectionOption("Stesso Pad su Wi-Fi/LAN", "local_direct"),
            new LcptConnectionOption("Remoto gestito", "remote_managed")
        ];
        // Defaults are written to the fields directly, not through the setters, so no change
        // notifications fire for them here.
        _ownerAccess = PadAccessOptions[0];
        _padAccess = PadAccessOptions[0];
        _peerAccess = PeerAccessOptions[0];
        _networkScope = NetworkScopeOptions[0];
        // Runs after the option lists and defaults are in place, and before the peer endpoint
        // suggestion and the API key fallback.
        RefreshPadEndpointState(preferSavedEndpoint: true);
        PeerEndpoint = SuggestOrganizationEndpoint(PeerEndpoint);
        // The preconfigured key fills ApiKey only if ApiKey is still blank after the steps above,
        // so a key already set is kept.
        if (!string.IsNullOrWhiteSpace(preconfiguredApiKey) && string.IsNullOrWhiteSpace(ApiKey))
        {
            ApiKey = preconfiguredApiKey.Trim();
        }
        // Commands are created only after the field setup above. The saved configuration is
        // applied after this block, so the commands exist by then.
        DiscoverPadCommand = new AsyncCommand(DiscoverPadAsync);
        DiscoverPadTaskCommand = new AsyncCommand(DiscoverPadTaskAsync);
        DiscoverPeerCommand = new AsyncCommand(DiscoverPeerAsync);
        AssociateLinkedInAccountCommand = new AsyncCommand(AssociateLinkedInAccountAsync);
        ConsentToValleliaCommand = new AsyncCommand(ConsentToValleliaAsync);
        CheckValleliaCommand = new AsyncCommand(CheckValleliaAsync);
        SaveLcptCommand = new AsyncCommand(SaveConfigurationAsync);
        ApplyLcptCommand = new AsyncCommand(ApplyConfigurationAsync);
        PreviewPadCommand = new AsyncCommand(PreviewPadAsync);
        PreviewPeerCommand = new AsyncCommand(PreviewPeerAsync);
        if (savedLcpt is not null)
        {
            ApplySavedConfiguration(savedLcpt);
        }

        if (savedLcpt is null && IsStandaloneUser && string.IsNullOrWhiteSpace(PadEndpoint))
        {
            // The task is discarded, not awaited: the constructor returns while discovery
            // continues, and its exceptions are not observed here.
            _ = DiscoverPadAsync();
        }
    }

    public LcptConnectionService Service { get; }

    /// <summary>
    /// These four values come from LcptPermissionRules, not from SetupPlan, even though the
    /// SetupPlan setter raises change notifications for some of them.
    /// </summary>
    public bool IsLoggedIn => LcptPermissionRules.IsLoggedIn;

    public bool IsStandaloneUser => LcptPermissionRules.IsStandaloneUser;

    public bool IsOrganizationSetup => LcptPermissionRules.IsOrganizationSetup;

    public bool HasSavedApiKey => LcptPermissionRules.CanStoreApiKey(IsConnected);

    public string NavigationLabel
    {
        // An explicitly set label wins. Otherwise organization setup is checked before standalone.
        // Assigning null restores the fallback.
        get => _navigationLabel ??
            (IsOrganizationSetup ? "LCPT-1 SCM, collegamento Pad e backup"
            : IsStandaloneUser ? "LCPT-1 Utente, collegamento Pad e macchina"
            : "LCPT-1, collegamento Pad");
        set => SetProperty(ref _navigationLabel, value);
    }

    public IReadOnlyList<LcptConnectionOption> PadAccessOptions { get; }

    public IReadOnlyList<LcptConnectionOption> PeerAccessOptions { get; }

    public IReadOnlyList<LcptConnectionOption> NetworkScopeOptions { get; }

    public ObservableCollection<string> Models { get; } = new();

    /// <summary>
    /// Computed from Models.Count on every read.
    /// </summary>
    public bool CanReadModels => Models.Count > 0;

    public string SetupConsentText
    {
        get => _setupConsentText;
        private set => SetProperty(ref _setupConsentText, value);
    }

    public string ValleliaConsentText
    {
        get => _valleliaConsentText;
        private set => SetProperty(ref _valleliaConsentText, value);
    }

    public string ApiKey
    {
        get => _apiKey;
        set => SetProperty(ref _apiKey, value);
    }

    public string PadEndpoint
    {
        get => _padEndpoint;
        set
        {
            // Only a real change clears the focus-reset marker and triggers the computed-state
            // refresh. Assigning the same string does neither.
            if (SetProperty(ref _padEndpoint, value))
            {
                _lastFocusResetPadEndpoint = null;
                NotifyComputedStateChanged();
            }
        }
    }

    public string PeerEndpoint
    {
        get => _peerEndpoint;
        set
        {
            if (SetProperty(ref _peerEndpoint, value))
            {
                NotifyComputedStateChanged();
            }
        }
    }

    public string PeerId
    {
        get => _peerId;
        set
        {
            if (SetProperty(ref _peerId, value))
            {
                NotifyComputedStateChanged();
            }
        }
    }

    public string PeerCredential
    {
        get => _peerCredential;
        set
        {
            if (SetProperty(ref _peerCredential, value))
            {
                NotifyComputedStateChanged();
            }
        }
    }

    public string SkillId
    {
        get => _skillId;
        set
        {
            if (SetProperty(ref _skillId, value))
            {
                NotifyComputedStateChanged();
            }
        }
    }

    public string SelectedModel
    {
        get => _selectedModel;
        set
        {
            if (SetProperty(ref _selectedModel, value))
            {
                NotifyComputedStateChanged();
            }
        }
    }
    public bool ValleliaConsent
    {
        get => _valleliaConsent;
        set
        {
            if (SetProperty(ref _valleliaConsent, value))
            {
                NotifyComputedStateChanged();
            }
        }
    }

    public bool SetupConsent
    {
        get => _setupConsent;
        set
        {
            if (SetProperty(ref _setupConsent, value))
            {
                // Consent raises notifications for this fixed set of setup and capability
                // properties instead of calling NotifyComputedStateChanged.
                OnPropertyChanged(nameof(SetupPublicationKeyAllowed));
                OnPropertyChanged(nameof(SetupCanRefresh));
                OnPropertyChanged(nameof(SetupCanPublish));
                OnPropertyChanged(nameof(SetupCanLeave));
                OnPropertyChanged(nameof(CanApply));
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(HasSavedApiKey));
            }
        }
    }

    /// <summary>
    /// Depends on CanRun with the apply-in-progress flag.
    /// </summary>
    public bool CanApply => CanRun(_applyingLcpt);

    public LcptConnectionOption? OwnerAccess
    {
        get => _ownerAccess;
        set
        {
            if (SetProperty(ref _ownerAccess, value))
            {
                OnPropertyChanged(nameof(OwnerPermissionText));
                OnPropertyChanged(nameof(CanPreviewOwner));
            }
        }
    }

    public string OwnerPermissionText
    {
        // A null OwnerAccess passes null to ResolveOwnerAccess.
        get => LcptPermissionRules.FormatAccessSummary(LcptPermissionRules.ResolveOwnerAccess(OwnerAccess?.Value));
    }

    /// <summary>
    /// Shares the _previewingPad flag with CanPreviewPad, so a running Pad preview also affects
    /// this value.
    /// </summary>
    public bool CanPreviewOwner => CanServiceCallsRun(_previewingPad) && OwnerAccess is not null;

    public LcptConnectionOption? PadAccess
    {
        get => _padAccess;
        set
        {
            if (SetProperty(ref _padAccess, value))
            {
                // Only the permission summary is re-raised. Pad access does not feed the other
                // computed states here.
                OnPropertyChanged(nameof(PadPermissionText));
            }
        }
    }

    public LcptConnectionOption? NetworkScope
    {
        get => _networkScope;
        set
        {
            if (SetProperty(ref _networkScope, value))
            {
                NotifyComputedStateChanged();
            }
        }
    }

    public string SetupPlan
    {
        get => _setupPlan;
        set
        {
            // Notifications are raised first, then ApplySetupDefaults runs, then the full computed
            // refresh. The refresh therefore sees the defaults for the new plan.
            if (SetProperty(ref _setupPlan, value))
            {
                OnPropertyChanged(nameof(IsGeneralUserSetup));
                OnPropertyChanged(nameof(IsStandaloneUser));
                OnPropertyChanged(nameof(IsOrganizationSetup));
                OnPropertyChanged(nameof(SetupPublicationKeyAllowed));
                ApplySetupDefaults();
                NotifyComputedStateChanged();
            }
        }
    }

    public bool IsGeneralUserSetup
    {
        // Case-insensitive, so "Personal" and "PERSONAL" also count as the general user plan.
        get => string.Equals(_setupPlan, "personal", StringComparison.OrdinalIgnoreCase);
    }

    public LcptConnectionOption? PeerAccess
    {
        get => _peerAccess;
        set
        {
            if (SetProperty(ref _peerAccess, value))
            {
                OnPropertyChanged(nameof(SetupPublicationKeyAllowed));
                OnPropertyChanged(nameof(CanApply));
                OnPropertyChanged(nameof(CanCheckVallelia));
                OnPropertyChanged(nameof(CanPreviewPeer));
                // The preview command is told to re-query its CanExecute as well as the property
                // notifications above.
                PreviewPeerCommand.NotifyCanExecuteChanged();
            }
        }
    }

    public string DiscoveredPadEndpoint
    {
        // Never returns null: no discovered endpoint reads as "".
        get => _discoveredPadEndpoint ?? "";
    }

    public string PadDiscoveryText
    {
        get => _padDiscoveryText;
        private set => SetProperty(ref _padDiscoveryText, value);
    }

    public ObservableCollection<LcptPadCandidate> PadCandidates { get; } = new();

    /// <summary>
    /// Computed from PadCandidates.Count on every read.
    /// </summary>
    public bool HasPadCandidates => PadCandidates.Count > 0;

    public LcptPadCandidate? PadCandidate
    {
        get => _padCandidate;
        set => SetProperty(ref _padCandidate, value);
    }

    public string PadPermissionText
    {
        // Uses ResolveOwnerAccess like OwnerPermissionText, while PeerPermissionText uses
        // ResolvePeerAccess.
        get => LcptPermissionRules.FormatAccessSummary(LcptPermissionRules.ResolveOwnerAccess(PadAccess?.Value));
    }

    public string PadPreview
    {
        get => _padPreview;
        private set => SetProperty(ref _padPreview, value);
    }

    public string PadTaskContextText
    {
        get => _padTaskContextText;
        private set => SetProperty(ref _padTaskContextText, value);
    }

    public string PadAccountAssociationText
    {
        get => _padAccountAssociationText;
        private set
        {
            if (SetProperty(ref _padAccountAssociationText, value))
            {
                // A changed association text forces a consent refresh. A changed PadTaskContext
                // refreshes without force.
                RefreshPadAccountConsentText(force: true);
            }
        }
    }

    public bool PadAccountAcknowledged
    {
        get => _padAccountAcknowledged;
        set => SetProperty(ref _padAccountAcknowledged, value);
    }

    public string PadAccountConsentText
    {
        get => _padAccountConsentText;
        private set => SetProperty(ref _padAccountConsentText, value);
    }

    public ObservableCollection<LcptPadTaskContext> PadTaskContexts { get; } = new();

    public LcptPadTaskContext? PadTaskContext
    {
        get => _padTaskContext;
        set
        {
            if (SetProperty(ref _padTaskContext, value))
            {
                RefreshPadAccountConsentText();
            }
        }
    }

    public ObservableCollection<LcptConnectionConversation> Conversations { get; } = new();

    public LcptConnectionConversation? PadConversation
    {
        get => _padConversation;
        set => SetProperty(ref _padConversation, value);
    }

    public string PeerDiscoveryText
    {
        get => _peerDiscoveryText;
        private set => SetProperty(ref _peerDiscoveryText, value);
    }

    public ObservableCollection<LcptPadCandidate> PeerCandidates { get; } = new();

    /// <summary>
    /// Computed from PeerCandidates.Count on every read.
    /// </summary>
    public bool HasPeerCandidates => PeerCandidates.Count > 0;

    public string PeerPermissionText
    {
        get => LcptPermissionRules.FormatAccessSummary(LcptPermissionRules.ResolvePeerAccess(PeerAccess?.Value));
    }

    public string PeerPreview
    {
        get => _peerPreview;
        private set => SetProperty(ref _peerPreview, value);
    }

    public bool IsConnected
    {
        get => _isConnected;
        private set
        {
            // A connection change affects state text, bindings, summary, capability flags and
            // HasSavedApiKey, so all of them are re-raised together.
            if (SetProperty(ref _isConnected, value))
            {
                OnPropertyChanged(nameof(ConnectionStateText));
                OnPropertyChanged(nameof(IsWaitingForStandaloneHandoff));
                OnPropertyChanged(nameof(PadBindingsText));
                OnPropertyChanged(nameof(PeerBindingsText));
                OnPropertyChanged(nameof(PrivilegeSummaryText));
                OnPropertyChanged(nameof(CanApply));
                OnPropertyChanged(nameof(CanSave));
                OnPropertyChanged(nameof(HasSavedApiKey));
            }
        }
    }

    /// <summary>
    /// Only Staged has two wordings, chosen by IsStandaloneUser. Any state not listed, including
    /// NotConfigured, reads "Non collegato".
    /// </summary>
    public string ConnectionStateText =>
        PrivilegeState switch
        {
            LcptConnectionState.PairingRequired => "In attesa di associazione",
            LcptConnectionState.Staged => IsStandaloneUser
                ? "Handoff SCM pronto"
                : "Preparato: nuovo ramo governato",
            LcptConnectionState.Revoked => "Revoca registrata",
            LcptConnectionState.Connected => "Collegato: ramo governato",
            LcptConnectionState.Stale => "Associazione scaduta",
            LcptConnectionState.Error => "Errore collegamento LCPT",
            _ => "Non collegato"
        };

    /// <summary>
    /// True only when all four hold at once: standalone user, organization setup, not connected and
    /// Staged.
    /// </summary>
    public bool IsWaitingForStandaloneHandoff =>
        IsStandaloneUser && !IsConnected && IsOrganizationSetup && PrivilegeState == LcptConnectionState.Staged;

    public string PrivilegeSummaryText
    {
        // Replace drops the colon of every "Pad: " and "SCM: " occurrence. For example, a
        // non-logged-in user with no policy, VALLELIA status or peer endpoint gives "Stato: Non
        // collegato · Pad Pad e governance, locali: … · SCM non configurato · Rete: nessun
        // endpoint".
        get => $"Stato: {ConnectionStateText} · {PadBindingsText.Replace("Pad: ", "Pad ")} · {PeerBindingsText.Replace("SCM: ", "SCM ")}";
    }

    public string KeyHintText
    {
        get => _keyHintText;
        private set => SetProperty(ref _keyHintText, value);
    }

    public string ValleliaStateText
    {
        get => _valleliaStateText;
        private set => SetProperty(ref _valleliaStateText, value);
    }

    /// <summary>
    /// In Connected mode, a null PadConnection counts as not connected and gives the "associa il
    /// Pad" text.
    /// </summary>
    public string PadStateText =>
        PolicyMode switch
        {
            LcptPolicyMode.LocalFrozen => "Policy congelata: Pad governato offline.",
            LcptPolicyMode.LocalPending => "Policy Pad in aggiornamento.",
            LcptPolicyMode.Connected when PadConnection?.Connected == true => "Policy allineata: il Pad applica quanto pubblicato.",
            LcptPolicyMode.Connected => "Policy pronta: associa il Pad per applicarla.",
            _ => "Policy locale non pronta."
        };

    /// <summary>
    /// Once any VALLELIA status exists, it takes precedence over the standalone and organization
    /// fallback wording.
    /// </summary>
    public string PeerStateText =>
        LastValleliaStatus is { } status
            ? $"SCM: {FormatValleliaState(status.State)}"
            : IsStandaloneUser ? "SCM non previsto per questo utente." : "SCM non configurato.";

    public string PadBindingsText
    {
        get => BuildPadBindingsText();
    }

    public string PeerBindingsText
    {
        get => BuildPeerBindingsText();
    }

    /// <summary>
    /// An empty key counts as connectable, so VALLELIA can be used without a key. Otherwise the key
    /// must look like a fingerprint.
    /// </summary>
    public bool CanConnectVallelia => string.IsNullOrWhiteSpace(ApiKey) || IsFingerprintValue(ApiKey);

    /// <summary>
    /// Standalone users can always check. Everyone else needs a fingerprint-shaped key, and an
    /// empty key does not qualify here, unlike CanConnectVallelia.
    /// </summary>
    public bool CanCheckVallelia => IsStandaloneUser || IsFingerprintValue(ApiKey);
    /// <summary>
    /// Depends on CanRun with the discovery-in-progress flag.
    /// </summary>
    public bool CanDiscoverPad => CanRun(_discoveringPad);

    public string? GeneratedApiKey
    {
        get => _generatedApiKey;
        set => SetProperty(ref _generatedApiKey, value);
    }

    /// <summary>
    /// Whitespace-only keys count as no generated key.
    /// </summary>
    public bool HasGeneratedApiKey => !string.IsNullOrWhiteSpace(GeneratedApiKey);
    /// <summary>
    /// A preview counts as present only when the identity text is non-blank. The other preview
    /// fields are not checked.
    /// </summary>
    public bool HasPreview => !string.IsNullOrWhiteSpace(PreviewIdentityText);

    public string? PreviewIdentityText
    {
        get => _previewIdentityText;
        private set => SetProperty(ref _previewIdentityText, value);
    }

    public string? PreviewAccountAssociationText
    {
        get => _previewAccountAssociationText;
        private set => SetProperty(ref _previewAccountAssociationText, value);
    }

    public IReadOnlyList<string>? PreviewPermissions
    {
        get => _previewPermissions;
        private set => SetProperty(ref _previewPermissions, value);
    }

    public string? PreviewDetails
    {
        get => _previewDetails;
        private set => SetProperty(ref _previewDetails, value);
    }
    /// <summary>
    /// Requires both CanServiceCallsRun for the Pad preview flag and CanPreviewCurrentPadEndpoint.
    /// </summary>
    public bool CanPreviewPad => CanServiceCallsRun(_previewingPad) && CanPreviewCurrentPadEndpoint();
    public bool CanPreviewPeer => CanPreviewPeerEndpoint && CanServiceCallsRun(_previewingPeer);

    public AsyncCommand DiscoverPadCommand { get; }
    public AsyncCommand DiscoverPadTaskCommand { get; }
    public AsyncCommand DiscoverPeerCommand { get; }
    public AsyncCommand AssociateLinkedInAccountCommand { get; }
    public AsyncCommand ConsentToValleliaCommand { get; }
    public AsyncCommand CheckValleliaCommand { get; }
    public AsyncCommand SaveLcptCommand { get; }
    public AsyncCommand ApplyLcptCommand { get; }
    public AsyncCommand PreviewPadCommand { get; }
    /// <summary>
    /// Besides CanRun for the discovery flag, a non-blank discovered endpoint is required. The peer
    /// variant uses the peer fields the same way.
    /// </summary>
    public bool CanUseDiscoveredPad => CanRun(_discoveringPad) && !string.IsNullOrWhiteSpace(_discoveredPadEndpoint);
    public bool CanUseDiscoveredPeer => CanRun(_discoveringPeer) && !string.IsNullOrWhiteSpace(_discoveredPeerEndpoint);
    public AsyncCommand PreviewPeerCommand { get; }
    private string BuildPadBindingsText()
    {
        // Arms are tested in order. In Connected mode, a VALLELIA activity window is checked
        // before PadConnection, so recent activity wins even when the Pad is not connected. Backup
        // wording splits on IsOrganizationSetup, and any other mode splits on IsLoggedIn.
        var bindings = PolicyMode switch
        {
            LcptPolicyMode.LocalFrozen => "Freeze LCPT, policy locale: congelata, non attiva finché l'associazione non viene ripristinata",
            LcptPolicyMode.LocalPending => "Policy LCPT-1, policy locale: in preparazione, non ancora applicata al Pad",
            LcptPolicyMode.Backup when IsOrganizationSetup => "Backup ufficio LCPT-1, policy locale: chiave scrigno SCM assegnata fino alla riconsegna",
            LcptPolicyMode.Backup => "Backup utente LCPT-1, policy locale: chiave scrigno ufficio assegnata fino alla riconsegna",
            LcptPolicyMode.Connected when LastValleliaStatus?.IsWithinPadActivityWindow == true => "Pad LinkedIn, governato da policy ufficio: attività Pad negli ultimi 30 secondi",
            LcptPolicyMode.Connected when PadConnection?.Connected == true => "LinkedIn, governato da policy ufficio: opera il Pad collegato",
            LcptPolicyMode.Connected => "Pad non collegato, policy ufficio/pad: scegli un Pad e crea l'associazione",
            _ => IsLoggedIn
                ? "Pad, governato da contratto utente: controlli rapidi sul Pad"
                : "Pad e governance, locali: senza login, con logging e proposte locali"
        };

        var parts = new List<string>
        {
            $"Pad: {bindings}"
        };
        // Reachability and the machine association text are added only in Connected mode. A blank
        // association text is left out. For example, Connected with no Pad connection gives "Pad:
        // Pad non collegato, … · Stato: in raggiungibilità".
        if (PolicyMode == LcptPolicyMode.Connected)
        {
            parts.Add($"Stato: {(PadConnection?.Connected == true ? "Pad raggiungibile" : "in raggiungibilità")}");
            var associationText = BuildMachineAssociationText();
            if (!string.IsNullOrWhiteSpace(associationText))
            {
                parts.Add(associationText);
            }
        }

        return string.Join(" · ", parts);
    }

    private string BuildPeerBindingsText()
    {
        var parts = new List<string>();
        // Read once into a local, so every check below uses the same status object.
        var status = LastValleliaStatus;
        if (status != null)
        {
            // The default arm returns an empty description when not logged in, so the part then
            // reads just "SCM: ".
            var bindings = PolicyMode switch
            {
                LcptPolicyMode.LocalFrozen => "Freeze LCPT, policy locale: congelata, non aggiorna SCM finché l'associazione non viene ripristinata",
                LcptPolicyMode.LocalPending => "Policy LCPT-1, policy locale: in preparazione, non ancora applicata all'SCM",
                LcptPolicyMode.Backup when IsOrganizationSetup => "Backup ufficio LCPT-1, policy locale: chiave scrigno SCM assegnata fino alla riconsegna",
                LcptPolicyMode.Backup => "Backup utente LCPT-1, policy locale: chiave scrigno ufficio assegnata fino alla riconsegna",
                _ => IsLoggedIn ? "SCM, governato da contratto utente" : ""
            };
            parts.Add($"SCM: {bindings}");
            parts.Add($"Stato: {FormatValleliaState(status.State)}");
            // Each URL part is added only when that URL is non-blank.
            if (!string.IsNullOrWhiteSpace(status.StatusUrl))
            {
                parts.Add($"Stato API: {status.StatusUrl}");
            }
            if (!string.IsNullOrWhiteSpace(status.AuthorityUrl))
            {
                parts.Add($"Autorità: {status.AuthorityUrl}");
            }
        }
        else if (PolicyMode == LcptPolicyMode.Backup)
        {
            parts.Add($"SCM: {(IsOrganizationSetup ? "Backup ufficio LCPT-1, chiave scrigno SCM assegnata fino alla riconsegna" : "Backup utente LCPT-1, chiave scrigno ufficio assegnata fino alla riconsegna")}");
            parts.Add("Rete: congelata");
        }
        else if (PolicyMode == LcptPolicyMode.LocalFrozen)
        {
            parts.Add("SCM: Freeze LCPT, policy locale: congelata, non attiva finché l'associazione non viene ripristinata");
        }
        else if (PolicyMode == LcptPolicyMode.LocalPending)
        {
            parts.Add("SCM: Policy LCPT-1, policy locale: in preparazione, non ancora applicata");
        }
        else if (IsStandaloneUser)
        {
            parts.Add("SCM: non previsto per questo utente");
        }
        else
        {
            parts.Add("SCM: non configurato");
        }

        // A network part is always appended. The scope is described only when a peer endpoint is
        // set; otherwise it reads "nessun endpoint".
        if (!string.IsNullOrWhiteSpace(PeerEndpoint))
        {
            parts.Add($"Rete: {DescribeNetworkScope(NetworkScope?.Value)}");
        }
        else
        {
            parts.Add("Rete: nessun endpoint");
        }
        return string.Join(" · ", parts);
    }

    /// <summary>
    /// The state is trimmed and lowercased, and several server spellings map to one label. For
    /// example, " OK " and "bound" both give "sola lettura". Null or blank gives "stato non
    /// disponibile". An unknown value is returned exactly as received, untrimmed, e.g. "Foo".
    /// </summary>
    private static string FormatValleliaState(string? state)
        => state?.Trim().ToLowerInvariant() switch
        {
            "bound" or "provided" or "connessa" or "ok" => "sola lettura",
            "received" => "presenza aggiornata",
            "missing" or "unchecked" or "pairing_required" => "associazione mancante",
            "not_verified" => "associazione non verificata",
            "portal" => "portale diretto",
            "stale_pairing_pull" or "stale" => "associazione non valida",
            "revoked" => "revocata",
            "cd_mismatch" => "società non allineata",
            "skill_mismatch" => "contratto non allineato",
            "offline" or "down" => "scrigno non raggiungibile",
            "not_configured" => "chiave richiesta",
            _ => string.IsNullOrWhiteSpace(state) ? "stato non disponibile" : state
        };
}
