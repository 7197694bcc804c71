/*
 * One row of the action center: a gated tool action with its decision, mode and the command that
 * runs it through the UI action runner.
 */
using System.ComponentModel;
using System.Windows.Input;

namespace CodexWatchdog.App.ViewModels;

public sealed class ActionRowViewModel : INotifyPropertyChanged
{
    private readonly IUiActionRunner? _actionRunner;
    private readonly bool _enabled;
    private string _resultText = "";
    private string _outputPath = "";
    private string _recommendationText = "";

    public ActionRowViewModel(
        string toolId,
        string safetyLevel,
        string decisionText,
        string mode,
        bool requiresConfirmation,
        string primaryCommandLabel,
        bool enabled,
        string reason,
        IUiActionRunner? actionRunner)
    {
        ToolId = toolId;
        SafetyLevel = safetyLevel;
        Decision = decisionText;
        Mode = mode;
        RequiresConfirmation = requiresConfirmation;
        PrimaryCommandText = primaryCommandLabel;
        Reason = reason;
        _enabled = enabled;
        _actionRunner = actionRunner;
        PrimaryCommand = new RelayCommand(RunPrimary, () => _enabled && _actionRunner is not null);
    }

    public string ToolId { get; }
    public string SafetyLevel { get; }
    public string Decision { get; }
    public string DecisionText => Decision;
    public string Mode { get; }
    public bool RequiresConfirmation { get; }
    public string PrimaryCommandText { get; }
    public string Reason { get; }
    public ICommand PrimaryCommand { get; }
    public event PropertyChangedEventHandler? PropertyChanged;
    public bool IsRecommended => !string.IsNullOrWhiteSpace(_recommendationText);
    public string RecommendationText => _recommendationText;
    public string ResultText => _resultText;
    public string OutputPath => _outputPath;

    public void MarkRecommended(string reason)
    {
        _recommendationText = string.IsNullOrWhiteSpace(reason) ? "Recommended" : reason;
        OnPropertyChanged(nameof(IsRecommended));
        OnPropertyChanged(nameof(RecommendationText));
    }

    private void RunPrimary()
    {
        if (_actionRunner is null)
        {
            return;
        }

        var result = _actionRunner.Run(ToolId);
        _resultText = result.Message;
        _outputPath = result.OutputPath;
        OnPropertyChanged(nameof(ResultText));
        OnPropertyChanged(nameof(OutputPath));
    }

    private void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
}
