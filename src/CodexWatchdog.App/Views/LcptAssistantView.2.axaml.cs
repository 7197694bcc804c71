/*
 * Builds the assistant page in code rather than markup: inbox browsing, owner task stages, a
 * short-lived private draft viewer and editor, Pad work stages, authorization and delivery checks.
 * Every control binds by path to the view model taken from the application. That view model is set
 * as DataContext before the tree is built. Small factory helpers turn view-model flags into button
 * enablement and card visibility. Click handlers only forward to the view model's async methods.
 * Stage buttons carry their stage value in Tag, so one handler can serve a whole row of buttons.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using CodexWatchdog.App.Integrations;
using System;
using System.Collections;
using System.Linq;

namespace CodexWatchdog.App.Views;

public partial class LcptAssistantView : UserControl
{
    /// <summary>
    /// Controls that the handlers read directly, or that are registered in the name scope, are kept
    /// as fields. They stay null! until InitializeComponent assigns them.
    /// </summary>
    private ComboBox OwnerPicker = null!;
    private ListBox InboxList = null!;
    private Border PrivateViewport = null!;
    private TextBlock PrivateOriginal = null!;
    private TextBox PrivateEditor = null!;

    public LcptAssistantView()
    {
        DataContext = App.Current.LcptAssistant;
        InitializeComponent();
        // An empty option list gives null here, because FirstOrDefault returns null and ?. passes
        // it on, so the picker is seeded with a null scope.
        SelectOwnerByScope(App.Current.LcptAssistant.OwnerOptions.FirstOrDefault()?.ValleliaTargetScope);
        SelectWorkByScope(App.Current.LcptAssistant.WorkOptions.FirstOrDefault()?.ValleliaTargetScope);
        // Keep both pickers following the view model's current target scope. This is how a scope
        // change set by the view model reaches the owner picker.
        App.Current.LcptAssistant.PropertyChanged += (_, args) =>
        {
            if (args.PropertyName == nameof(LcptAssistantViewModel.OwnerPadTargetScope))
                SelectOwnerByScope(App.Current.LcptAssistant.OwnerPadTargetScope);
            if (args.PropertyName == nameof(LcptAssistantViewModel.WorkPadTargetScope))
                SelectWorkByScope(App.Current.LcptAssistant.WorkPadTargetScope);
        };
    }

    /// <summary>
    /// Styles are added to this control first so that they apply to every descendant built below.
    /// The named controls are then created and the layout is assembled into Content. The owner
    /// selection handler is attached, and the five names are registered in a fresh NameScope, which
    /// Complete then seals.
    /// </summary>
    private void InitializeComponent()
    {
        AddStyles();

        OwnerPicker = Picker("OwnerOptions", "SelectedOwner", BindingMode.TwoWay, "FileHelper 账号与实例");
        OwnerPicker.Name = "OwnerPicker";
        OwnerPicker.ItemTemplate = new FuncDataTemplate<LcptOwnerOption>(BuildOwnerOptionItem);

        InboxList = new ListBox { Name = "InboxList", MaxHeight = 270, MinHeight = 80 };
        InboxList.Bind(ItemsControl.ItemsSourceProperty, new Binding("InboxItems"));
        InboxList.Bind(SelectingItemsControl.SelectedItemProperty, new Binding("SelectedInboxItem", BindingMode.TwoWay));
        InboxList.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));
        ScrollViewer.SetHorizontalScrollBarVisibility(InboxList, ScrollBarVisibility.Disabled);
        AutomationProperties.SetName(InboxList, "FileHelper 原始收件记录");
        InboxList.ItemTemplate = new FuncDataTemplate<LcptOwnerInboxItem>(BuildInboxItem);

        PrivateOriginal = BoundText("PrivateOriginalText");
        PrivateOriginal.Name = "PrivateOriginal";

        PrivateEditor = new TextBox
        {
            Name = "PrivateEditor",
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 90
        };
        PrivateEditor.Bind(TextBox.TextProperty, new Binding("PrivateEditText", BindingMode.TwoWay));
        PrivateEditor.Bind(InputElement.IsEnabledProperty, new Binding("CanEditPrivate"));
        AutomationProperties.SetName(PrivateEditor, "当前租期内的替代草稿");

        var editPanel = Column(7,
            Caption("编辑替代稿（最多 512 UTF-8 字节）"),
            PrivateEditor,
            BoundText("PrivateEditLimitText", "assistantLabel"),
            ActionButton("保存替代稿（仍需另行批准）", "CanSaveEdit", OnSaveEditClicked, alignLeft: true));
        editPanel.Bind(Visual.IsVisibleProperty, new Binding("IsPrivateEditVisible"));

        PrivateViewport = Card("IsPrivateVisible", Column(9,
            BoundText("PrivateTitle", "assistantHeading"),
            Caption("原文按纯文本显示，不打开链接。离开、隐藏、授权／证据变化、错误或最长 30 秒租期结束时，原文和编辑区一并清除。"),
            PrivateOriginal,
            editPanel,
            ActionButton("立即清除原文与编辑区", null, OnHidePrivateClicked, alignLeft: true)));
        PrivateViewport.Name = "PrivateViewport";

        var title = new TextBlock
        {
            Text = "助理任务",
            FontSize = 24,
            FontWeight = FontWeight.Bold,
            Foreground = SolidBrush(0xFF152126)
        };

        var status = BoundText("StatusText");
        status.Foreground = SolidBrush(0xFF8C4325);
        AutomationProperties.SetLiveSetting(status, AutomationLiveSetting.Polite);

        var workPicker = Picker("WorkOptions", "SelectedWork", BindingMode.TwoWay, "选择原生工作");
        workPicker.ItemTemplate = new FuncDataTemplate<LcptWorkOption>(BuildWorkOptionItem);
        var padTargetPicker = Picker("PadTargetOptions", "SelectedPadTarget", BindingMode.TwoWay, "明确选择当前工作的 Pad 目标");

        var authorizationStatus = BoundText("AuthorizationStatusText");
        AutomationProperties.SetLiveSetting(authorizationStatus, AutomationLiveSetting.Polite);

        var sendButton = ActionButton("确认并发送一次", "CanSend", OnSendClicked);
        sendButton.Background = SolidBrush(0xFF0D6B78);
        sendButton.Foreground = SolidBrush(0xFFFFFFFF);

        var finalConfirmation = Card("IsFinalConfirmationVisible", Column(10,
            Heading("最后确认：仅发送这条指令一次"),
            BoundText("FinalConfirmationText"),
            Consent("FinalConsent", "我已核对上述指令、草稿、审阅、目标、内容指纹和有效期，要求发送这条指令一次。"),
            Row(
                sendButton,
                ActionButton("取消本次最终确认", null, OnCancelFinalClicked))));

        Content = Column(16,
            Column(5,
                title,
                Caption("FileHelper 收件、任务处理与 Pad 草稿送达。每次写入都需明确操作；独立回读匹配后才表示发送成功。")),
            Row(
                ActionButton("重新读取入口", "CanReloadWorkbench", OnOpenClicked),
                ActionButton("前往连接与维护", "CanOpenConnections", OnConnectionsClicked)),
            status,
            Section("FileHelper 收件箱", true, 10,
                BoundText("InboxSummary"),
                Caption("账号与原生实例；未配置 Pad 仍可读取收件箱、处理已授权任务。"),
                OwnerPicker,
                Row(
                    ActionButton("读取本页", "CanReadOwner", OnInboxClicked),
                    ActionButton("下一页", "CanReadNextInboxPage", OnNextInboxClicked)),
                BoundText("InboxPageText", "assistantLabel"),
                InboxList,
                ActionButton("读取选中原文（短时显示）", "CanReadInboxOriginal", OnReadInboxOriginalClicked, alignLeft: true),
                Caption("列表仅含元数据；原文按需读取。Owner 私有内容不会自动加入 A2A 外发，A2A 仅用于 Source 出口。")),
            Section("处理 FileHelper 任务（不要求 Pad）", false, 10,
                ActionButton("读取任务与最新比较快照", "CanReadOwner", OnOwnerTasksClicked, alignLeft: true),
                FactList("OwnerTaskFacts", new FuncDataTemplate<LcptAssistantFact>(BuildOwnerTaskFactItem)),
                Caption("每次只执行一个阶段，消耗当前 30 秒一次性快照；错误后须重新读取。模型相关阶段仍受原有 ValleLia 绑定及独立授权约束。"),
                Row(
                    ActionButton("接纳输入", "CanOwnerIngest", OnOwnerStageClicked, LcptOwnerTaskStage.Ingest),
                    ActionButton("结束输入批次", "CanOwnerSettle", OnOwnerStageClicked, LcptOwnerTaskStage.Settle),
                    ActionButton("准备上下文", "CanOwnerContext", OnOwnerStageClicked, LcptOwnerTaskStage.Context),
                    ActionButton("建立生成请求", "CanOwnerRequest", OnOwnerStageClicked, LcptOwnerTaskStage.Request),
                    ActionButton("明确生成回复", "CanOwnerGenerate", OnOwnerStageClicked, LcptOwnerTaskStage.Generate))),
            PrivateViewport,
            Column(9,
                Heading("Pad 草稿与送达"),
                BoundText("PadSummary"),
                Caption("仅列出后端实际授权的工作；FileHelper 发送需在连接与维护中，为对应实例配置 Pad 目标，不会同时绑定全部实例。"),
                workPicker,
                Caption("明确选择当前工作的目标（切换会清除私密内容和旧确认）"),
                padTargetPicker,
                ActionButton("读取当前工作状态", "CanReadWork", OnReadWorkClicked, alignLeft: true)),
            Section("当前工作记录与授权（只读）", false, 8,
                BoundText("WorkSummary"),
                FactList("WorkFacts", new FuncDataTemplate<LcptAssistantFact>(BuildWorkFactItem))),
            Section("准备输入与生成回复", false, 8,
                Caption("这些是当前 Pad Work 的独立显式阶段。读取状态不会调用模型；不可用的步骤需要先满足前置记录、原生授权或模型条件。"),
                Row(
                    ActionButton("接纳输入", "CanWorkIngest", OnWorkStageClicked, LcptWorkStage.Ingest),
                    ActionButton("结束输入批次", "CanWorkSettle", OnWorkStageClicked, LcptWorkStage.Settle),
                    ActionButton("准备上下文", "CanWorkContext", OnWorkStageClicked, LcptWorkStage.Context),
                    ActionButton("建立生成请求", "CanWorkRequest", OnWorkStageClicked, LcptWorkStage.Request),
                    ActionButton("明确生成回复", "CanWorkGenerate", OnWorkStageClicked, LcptWorkStage.Generate))),
            Section("草稿准备与审阅", false, 8,
                Caption("创建草稿、查看私密内容、编辑、批准或拒绝均为独立动作。编辑只创建替代稿，不批准、不授权、不发送。"),
                Row(
                    ActionButton("创建目标草稿", "CanDraft", OnWorkStageClicked, LcptWorkStage.Draft),
                    ActionButton("短时查看私密草稿", "CanReadPrivate", OnReadPrivateClicked),
                    ActionButton("批准当前草稿", "CanApprove", OnWorkStageClicked, LcptWorkStage.Approve),
                    ActionButton("拒绝当前草稿", "CanReject", OnWorkStageClicked, LcptWorkStage.Reject))),
            Section("单独核对目标", false, 8,
                BoundText("TargetSummary"),
                ActionButton("核对并锁定当前 Pad 目标", "CanVerify", OnWorkStageClicked, LcptWorkStage.Verify, alignLeft: true)),
            Section("授权、最终确认与送达核对", false, 12,
                authorizationStatus,
                Consent("AuthorizeConsent", "我明确同意为当前已批准草稿和已核对目标，建立这一条不可变发送指令（此步骤不发送）。"),
                ActionButton("明确授权当前指令（不发送）", "CanAuthorize", OnAuthorizeClicked, alignLeft: true),
                ActionButton("读取并查看最终发送确认", "CanPreviewSend", OnPreviewSendClicked, alignLeft: true),
                finalConfirmation,
                Row(
                    ActionButton("读取送达状态", "CanReadStatus", OnWorkStageClicked, LcptWorkStage.Status),
                    ActionButton("独立回读并核对证据", "CanReconcile", OnWorkStageClicked, LcptWorkStage.Reconcile)),
                Caption("发送中、传输接受和不确定结果都不是发送成功。失败或断连不会重发；先重新读取当前状态，再核对原始证据。")));

        OwnerPicker.SelectionChanged += OnOwnerChanged;

        var names = new NameScope();
        names.Register("OwnerPicker", OwnerPicker);
        names.Register("InboxList", InboxList);
        names.Register("PrivateViewport", PrivateViewport);
        names.Register("PrivateOriginal", PrivateOriginal);
        names.Register("PrivateEditor", PrivateEditor);
        NameScope.SetNameScope(this, names);
        names.Complete();
    }

    /// <summary>
    /// A base TextBlock style is declared first, followed by class-specific ones. The class
    /// selectors are more specific, so a caption with "assistantLabel" ends up 12pt grey while
    /// other text stays 13pt and wraps.
    /// </summary>
    private void AddStyles()
    {
        Styles.Add(new Style(x => x.OfType<TextBlock>())
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 13d),
                new Setter(TextBlock.ForegroundProperty, SolidBrush(0xFF243238)),
                new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap)
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("assistantLabel"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 12d),
                new Setter(TextBlock.ForegroundProperty, SolidBrush(0xFF53646D))
            }
        });
        Styles.Add(new Style(x => x.OfType<TextBlock>().Class("assistantHeading"))
        {
            Setters =
            {
                new Setter(TextBlock.FontSizeProperty, 14d),
                new Setter(TextBlock.FontWeightProperty, FontWeight.SemiBold)
            }
        });
        // ActionButton gives every button this class. The right and bottom margin spaces buttons
        // apart when a WrapPanel row breaks onto several lines.
        Styles.Add(new Style(x => x.OfType<Button>().Class("assistantAction"))
        {
            Setters =
            {
                new Setter(Layoutable.MinHeightProperty, 34d),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(12, 6)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.FontSizeProperty, 12d),
                new Setter(Layoutable.MarginProperty, new Thickness(0, 0, 8, 6))
            }
        });
        Styles.Add(new Style(x => x.OfType<Expander>())
        {
            Setters =
            {
                new Setter(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch),
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
        // Stretching item content lets inbox templates fill the list's width, since the list
        // itself turns horizontal scrolling off.
        Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters =
            {
                new Setter(ContentControl.HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch)
            }
        });
    }

    /// <summary>
    /// The argument is a packed ARGB value. In 0xFF152126, for example, the leading FF is full
    /// opacity and 152126 is the RGB colour.
    /// </summary>
    private static IBrush SolidBrush(uint argb) => new ImmutableSolidColorBrush(argb);

    /// <summary>
    /// Returns the same instance it was given, so creating and styling a control fit in one
    /// expression.
    /// </summary>
    private static T Styled<T>(T control, string className) where T : StyledElement
    {
        control.Classes.Add(className);
        return control;
    }

    private static TextBlock Caption(string text) => Styled(new TextBlock { Text = text }, "assistantLabel");

    private static TextBlock Heading(string text) => Styled(new TextBlock { Text = text }, "assistantHeading");

    private static TextBlock BoundText(string path, string? className = null)
    {
        var block = new TextBlock();
        if (className is not null)
            block.Classes.Add(className);
        block.Bind(TextBlock.TextProperty, new Binding(path));
        return block;
    }

    /// <summary>
    /// A null enabledPath leaves the button always enabled, as with the clear and cancel buttons.
    /// The tag becomes Tag, which the stage handlers match on to know which stage to run.
    /// </summary>
    private static Button ActionButton(string content, string? enabledPath, EventHandler<RoutedEventArgs> onClick, object? tag = null, bool alignLeft = false)
    {
        var button = Styled(new Button { Content = content, Tag = tag }, "assistantAction");
        if (alignLeft)
            button.HorizontalAlignment = HorizontalAlignment.Left;
        if (enabledPath is not null)
            button.Bind(InputElement.IsEnabledProperty, new Binding(enabledPath));
        button.Click += onClick;
        return button;
    }

    /// <summary>
    /// Every picker is disabled while the view model reports busy. In all the calls shown, the
    /// selection binds two-way, so a choice the user makes flows back to the view model.
    /// </summary>
    private static ComboBox Picker(string itemsPath, string selectedPath, BindingMode selectedMode, string automationName)
    {
        var picker = new ComboBox();
        picker.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        picker.Bind(SelectingItemsControl.SelectedItemProperty, new Binding(selectedPath, selectedMode));
        picker.HorizontalAlignment = HorizontalAlignment.Stretch;
        picker.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));
        AutomationProperties.SetName(picker, automationName);
        return picker;
    }

    private static ItemsControl FactList(string itemsPath, IDataTemplate template)
    {
        var list = new ItemsControl { ItemTemplate = template };
        list.Bind(ItemsControl.ItemsSourceProperty, new Binding(itemsPath));
        return list;
    }

    /// <summary>
    /// The check state is written back to the bound consent flag. The box is locked while the view
    /// model is busy, so consent cannot change mid-operation.
    /// </summary>
    private static CheckBox Consent(string checkedPath, string text)
    {
        var box = new CheckBox();
        box.Bind(ToggleButton.IsCheckedProperty, new Binding(checkedPath, BindingMode.TwoWay));
        box.Bind(InputElement.IsEnabledProperty, new Binding("IsNotBusy"));
        box.Content = new TextBlock { Text = text };
        return box;
    }

    /// <summary>
    /// When the bound flag is false the whole card is hidden, including any buttons inside it.
    /// </summary>
    private static Border Card(string visiblePath, Control child)
    {
        var card = new Border
        {
            Background = SolidBrush(0xFFE9F1F2),
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(14),
            Child = child
        };
        card.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
        return card;
    }

    private static StackPanel Column(double spacing, params Control[] children)
    {
        var panel = new StackPanel { Spacing = spacing };
        panel.Children.AddRange(children);
        return panel;
    }

    private static WrapPanel Row(params Control[] children)
    {
        var row = new WrapPanel();
        row.Children.AddRange(children);
        return row;
    }

    /// <summary>
    /// In the calls shown, only the inbox section starts expanded.
    /// </summary>
    private static Expander Section(string header, bool expanded, double spacing, params Control[] children) =>
        new() { Header = header, IsExpanded = expanded, Content = Column(spacing, children) };

    /// <summary>
    /// Returns the first element, or null for an empty list. This lets a selection change be
    /// compared even when one side is empty.
    /// </summary>
    private static object? FirstOrNull(IList items) => items.Count > 0 ? items[0] : null;

    private void OnOwnerChanged(object? sender, SelectionChangedEventArgs e)
    {
        // Clears the private surface only when the selected object really changes. Added [A] with
        // removed [A] is the same reference, so nothing is cleared. Added [B] with removed [A], or
        // [A] with nothing removed, does clear it. The returned task is discarded, so a failure is
        // not observed here.
        if (sender is not null && !ReferenceEquals(FirstOrNull(e.AddedItems), FirstOrNull(e.RemovedItems)))
            _ = App.Current.LcptAssistant.ClearPrivacySurface();
    }
    private async void OnInboxClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.RefreshInboxAsync();
    private async void OnNextInboxClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.NextInboxAsync();
    /// <summary>
    /// If no inbox row is selected, or the selection is not an inbox item, nothing happens.
    /// </summary>
    private async void OnReadInboxOriginalClicked(object? sender, RoutedEventArgs e)
    {
        if (InboxList.SelectedItem is LcptOwnerInboxItem item)
            await App.Current.LcptAssistant.ReadInboxOriginalAsync(item.InboxMessageId);
    }
    private async void OnOwnerTasksClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.LoadOwnerTasksAsync();
    private async void OnOwnerStageClicked(object? sender, RoutedEventArgs e)
    {
        // Only a button whose Tag holds an owner stage advances anything, and it runs the stage
        // set through ActionButton's tag argument.
        if (sender is Button { Tag: LcptOwnerTaskStage stage })
            await App.Current.LcptAssistant.AdvanceOwnerAsync(stage);
    }
    private async void OnReadWorkClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.ReadWorkAsync();
    private async void OnWorkStageClicked(object? sender, RoutedEventArgs e)
    {
        // Work stages, including draft, approve, verify, status and reconcile, all go through this
        // one handler, distinguished by their Tag.
        if (sender is Button { Tag: LcptWorkStage stage })
            await App.Current.LcptAssistant.AdvanceWorkAsync(stage);
    }
    private async void OnReadPrivateClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.ReadPrivateDraftAsync();
    /// <summary>
    /// Passes the editor's current text, which may be null, straight to the view model.
    /// </summary>
    private async void OnSaveEditClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.SaveEditedDraftAsync(PrivateEditor.Text);
    private async void OnHidePrivateClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.ClearPrivacySurface();
    /// <summary>
    /// Cancelling the final confirmation reloads the current authorization instead of just hiding
    /// the card locally.
    /// </summary>
    private async void OnCancelFinalClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.ReloadCurrentAuthorizationAsync();
    private async void OnOpenClicked(object? sender, RoutedEventArgs e) =>
        await App.Current.LcptAssistant.LoadWorkbenchAsync();
    /// <summary>
    /// Navigation goes through the main window's current instance, not through this view.
    /// </summary>
    private async void OnConnectionsClicked(object? sender, RoutedEventArgs e) =>
        await MainWindow.Current.NavigateToConnectionsAsync();
}
