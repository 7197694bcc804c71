/*
 * Backs the inline LCPT settings view: a two-tab screen switching between "native" and "policy",
 * plus a fixed, ordered list of policy rules that compares each native control with the LCPT
 * control the company applies. SelectTabCommand passes string parameters to SelectedTab, whose
 * setter re-raises the visibility and selection properties for both tabs. The records and enums
 * give the rule shapes, and LevelText turns an enforcement level into its Italian label.
 */
using CodexWatchdog.App.Integrations;

namespace CodexWatchdog.App.ViewModels;

/// <summary>
/// ToString returns DisplayName, so controls that render the object as text show the display name.
/// </summary>
internal sealed record LcptChoiceOption(string Value, string DisplayName, string Description)
{
    public override string ToString() => DisplayName;
}

/// <summary>
/// The order runs from strongest to weakest obligation, Required first, so
/// default(LcptEnforcementLevel) is Required.
/// </summary>
internal enum LcptEnforcementLevel
{
    Required,
    Standard,
    Allowed,
    Discouraged,
    Forbidden
}

/// <summary>
/// LevelText comes from Level, not from the Guidance string. For custom_skill_runtime_ask,
/// LevelText reads "Obbligatorio" even though Guidance says "Standard".
/// </summary>
internal sealed record LcptPolicyRule(
    string Id,
    string Label,
    string NativeControl,
    string LcptControl,
    string Guidance,
    string Why,
    LcptEnforcementLevel Level)
{
    /// <summary>
    /// The default arm returns "Vietato", covering Forbidden and any value outside the named
    /// members.
    /// </summary>
    public string LevelText => Level switch
    {
        LcptEnforcementLevel.Required => "Obbligatorio",
        LcptEnforcementLevel.Standard => "Standard",
        LcptEnforcementLevel.Allowed => "Consentito",
        LcptEnforcementLevel.Discouraged => "Sconsigliato",
        _ => "Vietato"
    };

    /// <summary>
    /// IsForbidden is decided by Level alone, so any rule with Level Forbidden reports true,
    /// whatever its id.
    /// </summary>
    public bool IsForbidden => Level == LcptEnforcementLevel.Forbidden;
}

/// <summary>
/// None is the first member, so an unset LcptPolicyGap is None.
/// </summary>
internal enum LcptPolicyGap
{
    None,
    StricterByLcpt,
    Missing,
    Conflict
}

/// <summary>
/// Uses the same level-to-label mapping as LcptPolicyRule but has no IsForbidden.
/// </summary>
internal sealed record LcptEditableLimitRule(
    string Id,
    string Label,
    string NativeValue,
    string LcptValue,
    string Guidance,
    string Why,
    LcptEnforcementLevel Level)
{
    public string LevelText => Level switch
    {
        LcptEnforcementLevel.Required => "Obbligatorio",
        LcptEnforcementLevel.Standard => "Standard",
        LcptEnforcementLevel.Allowed => "Consentito",
        LcptEnforcementLevel.Discouraged => "Sconsigliato",
        _ => "Vietato"
    };
}

internal sealed class LcptInlineSettingsViewModel : ObservableObject
{
    private readonly LcptConnectionService _service;
    /// <summary>
    /// Has only a private setter and starts with the "not yet connected" text.
    /// </summary>
    private string _stateText = "Pad LCPT da collegare.";
    /// <summary>
    /// The view opens on the native tab.
    /// </summary>
    private string _selectedTab = "native";
    /// <summary>
    /// Thirteen rules, in display order, each built with the LcptPolicyRule positional constructor.
    /// They are exposed through PolicyRules as a read-only view of this same list.
    /// </summary>
    private readonly List<LcptPolicyRule> _policyRules =
    [
        new("confidential_action_required", "Azioni sensibili", "Avviso breve", "Avviso e conferma locale obbligatori", "Obbligatorio", "Una policy società non deve poter rendere più permissivo un controllo protettivo locale.", LcptEnforcementLevel.Required),
        new("automatic_update_always", "Aggiornamenti Codex", "Sempre", "Sempre", "Standard", "Il Pad può ricevere segnali dedicati senza dipendere dalla clipboard.", LcptEnforcementLevel.Standard),
        new("background_update_fetch_enabled", "Scarica aggiornamenti in background", "Attiva", "Attiva", "Standard", "Un connettore ufficiale prepara aggiornamenti preapprovati senza cambiare i comportamenti locali.", LcptEnforcementLevel.Standard),
        new("backup_contract_durability", "Durabilità contratto LCPT", "Proteggi su dispositivo", "In produzione: backup cloud obbligatorio entro 15 min", "Obbligatorio", "Il Pad deve poter recuperare i contratti LCPT firmati e la governance locale minima se la rete cade; un backup locale non basta in produzione e resta opzionale solo nella modalità pilota locale.", LcptEnforcementLevel.Required),
        new("secure_account_check_maximum_days", "Controllo account sul Pad", "7", "5", "Standard", "Il Pad può fare un controllo account anche quando il portale non è aperto, mentre la società impone un intervallo più breve per account sicuro.", LcptEnforcementLevel.Standard),
        new("external_services_ask", "Servizi esterni", "Chiedi", "Chiedi", "Standard", "Pub/Sub e vettori esterni restano fuori dal perimetro finché non sono coperti da policy firmata.", LcptEnforcementLevel.Standard),
        new("session_goal_set_ask", "Obiettivi di sessione", "Chiedi", "Chiedi", "Standard", "La società evita obiettivi permanenti senza attenzione tattile.", LcptEnforcementLevel.Standard),
        new("session_review_ask", "Revisioni su economy", "Chiedi", "Chiedi", "Standard", "Il Pad può chiedere review e tenerle come job visibili, senza concluderle invisibilmente.", LcptEnforcementLevel.Standard),
        new("plan_mode_suggest", "Piani fuori Plan mode", "Suggerisci", "Suggerisci", "Standard", "Le modifiche pianificate restano governabili quando la sessione non è nel Plan mode.", LcptEnforcementLevel.Standard),
        new("custom_skill_third_party_allow", "Skill di terze parti", "Consenti con avviso", "Consenti con avviso", "Standard", "Il Pad segnala provenienza e attendibilità quando l'utente abilita una skill esterna.", LcptEnforcementLevel.Standard),
        new("custom_skill_runtime_ask", "Runtime e script delle skill", "Chiedi", "Chiedi", "Standard", "La società può richiedere approvazione prima di esecuzioni runtime o scrittura di script non dimostrabili.", LcptEnforcementLevel.Required),
        new("custom_skill_credentials_forbid", "Credenziali nelle skill", "Vieta", "Vieta", "Standard", "Il Pad blocca tentativi di leggere o gestire segreti attraverso skill o tool aziendali.", LcptEnforcementLevel.Required),
        new("custom_skill_self_approval_compact", "Auto-autorizzazione delle skill", "Compact", "Compact", "Compact", "Il Pad non trasforma un'esecuzione skill in elevazione, shell, booster produttività o logging SCM non dovuto.", LcptEnforcementLevel.Required)
    ];

    public LcptInlineSettingsViewModel(LcptConnectionService service)
    {
        _service = service;
        // A parameter that is not a string is ignored, and the current tab stays selected.
        SelectTabCommand = new RelayCommand(obj =>
        {
            if (obj is string tab)
            {
                SelectedTab = tab;
            }
        });
    }

    public LcptConnectionService Service => _service;

    public string Title => "Impostazioni LCPT";

    public string Intro => "Confronta i controlli nativi con le regole LCPT applicate dalla società.";

    public string StateText
    {
        get => _stateText;
        private set => SetProperty(ref _stateText, value);
    }

    public RelayCommand SelectTabCommand { get; }

    public string SelectedTab
    {
        get => _selectedTab;
        set
        {
            // Only a real change re-raises the four tab-dependent properties.
            if (SetProperty(ref _selectedTab, value))
            {
                OnPropertyChanged(nameof(NativeTabVisibility));
                OnPropertyChanged(nameof(PolicyTabVisibility));
                OnPropertyChanged(nameof(IsNativeTabSelected));
                OnPropertyChanged(nameof(IsPolicyTabSelected));
            }
        }
    }

    /// <summary>
    /// Comparison is case-insensitive. A tab value other than "native" or "policy" collapses both
    /// panels.
    /// </summary>
    public string NativeTabVisibility =>
        string.Equals(SelectedTab, "native", StringComparison.OrdinalIgnoreCase) ? "Visible" : "Collapsed";

    public string PolicyTabVisibility =>
        string.Equals(SelectedTab, "policy", StringComparison.OrdinalIgnoreCase) ? "Visible" : "Collapsed";

    public bool IsNativeTabSelected => string.Equals(SelectedTab, "native", StringComparison.OrdinalIgnoreCase);

    public bool IsPolicyTabSelected => string.Equals(SelectedTab, "policy", StringComparison.OrdinalIgnoreCase);

    public IReadOnlyList<LcptPolicyRule> PolicyRules => _policyRules;
}
