/*
 * Builds the tray popover as an Avalonia control tree in code and repaints it from monitoring
 * snapshots. The constructor assembles a fixed frame: a scrolling content stack above a docked
 * button grid, inside a bordered surface. It then installs the button styles and paints an initial
 * snapshot. Each Update call clears the content stack and rebuilds the header, the optional reason
 * and notice, and then either the down block or the data blocks. The three buttons are created
 * once and only rearranged when the down state flips, and their clicks are forwarded as events
 * without the panel doing the work itself.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using TokensUsage.Companion.Monitoring;
using TokensUsage.Contracts;

namespace TokensUsage.Companion.Ui;

/// <summary>The popover content anchored to the tray icon.</summary>
/// <remarks>
/// <para>
/// Layout: a header row with the logo and a right-aligned status chip; then
/// an amber reason block when attention without pending, a down block when
/// down, or the totals, budget, chart and sources while OK or in attention.
/// </para>
/// <para>
/// The bottom row is a user button row: Tab moves between the visible buttons
/// and standard Button activation applies. When DOWN, Start monitoring is the
/// primary button and comes first in tab order. The row rebuilds only when the
/// DOWN state toggles.
/// </para>
/// <para>
/// The popover buttons and the budget's progress bar are Fluent widgets (a
/// Button, a ProgressBar) with the palette's colours.
/// </para>
/// </remarks>
public sealed class PanelView : UserControl
{
    /// <summary>
    /// Fixed pixel height of the chart's bar row; the day with the highest cost fills it completely
    /// and every other bar is scaled against that day.
    /// </summary>
    private const double ChartBarsHeight = 60;
    /// <summary>
    /// Width of each chart bar; the header's logo tile also uses this value for both its width and
    /// height, so the tile is 22 by 22.
    /// </summary>
    private const double ChartBarWidth = 22;

    private readonly Texts _texts;
    private readonly PanelFormat _format;
    private readonly Palette _palette;
    private readonly Border _surface;
    /// <summary>
    /// Body stack that Update empties and refills on every call, so nothing placed in it survives
    /// from one update to the next.
    /// </summary>
    private readonly StackPanel _content;
    /// <summary>
    /// Button grid that lives as long as the panel; its three buttons are never recreated, only
    /// moved between columns by LayoutButtons.
    /// </summary>
    private readonly Grid _buttons;
    private readonly Button _open;
    private readonly Button _scan;
    private readonly Button _start;
    /// <summary>
    /// Down state the button row was last arranged for; it stays null until the first LayoutButtons
    /// call, so the constructor's Update always performs the initial arrangement.
    /// </summary>
    private bool? _downLayout;

    /// <summary><c>{ "tnum" }</c> — tabular numbers.</summary>
    private static readonly FontFeatureCollection TabularNumbers = FontFeatureCollection.Parse("tnum");

    /// <summary>Creates the panel: header row, body, user button row, and surface.</summary>
    public PanelView(Texts texts, Palette palette)
    {
        _texts = texts;
        _format = new PanelFormat(texts);
        _palette = palette;

        _content = new StackPanel { Spacing = 14 };
        _buttons = new Grid { ColumnSpacing = 8, Margin = new Thickness(16, 0, 16, 16) };

        // All three buttons start with the same look; LayoutButtons later decides which one is
        // primary and which ones are visible.
        _open = MakeButton("OpenPanelButton", texts["Button_OpenPanel"]);
        _scan = MakeButton("ScanNowButton", texts["Button_ScanNow"]);
        _start = MakeButton("StartProbeButton", texts["Button_StartProbe"]);
        // The handlers only raise the events, and a click does nothing when no subscriber is
        // attached.
        _open.Click += (_, _) => OpenDashboardRequested?.Invoke();
        _scan.Click += (_, _) => ScanRequested?.Invoke();
        _start.Click += (_, _) => StartProbeRequested?.Invoke();

        // There are only two columns for three buttons: the hidden button is always placed in the
        // second column alongside a visible one.
        _buttons.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        _buttons.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));
        _buttons.Children.Add(_open);
        _buttons.Children.Add(_scan);
        _buttons.Children.Add(_start);

        // The button grid is added to the DockPanel before the scroll viewer, so the scroll viewer
        // becomes the last child and fills the remaining space. The buttons stay pinned below the
        // content however far it scrolls.
        DockPanel.SetDock(_buttons, Dock.Bottom);
        // Horizontal scrolling is disabled so wrapping text is measured against the popover width,
        // and the vertical bar appears only on overflow. Making the viewer non-focusable keeps Tab
        // moving between the buttons.
        var scroll = new ScrollViewer
        {
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Focusable = false,
            Content = new Border
            {
                Padding = new Thickness(16, 16, 16, 14),
                Child = _content,
            },
        };

        var root = new DockPanel();
        root.Children.Add(_buttons);
        root.Children.Add(scroll);

        // The surface border holds the background, edge and corner radius that ApplyAppearance
        // changes later.
        _surface = new Border { BorderThickness = new Thickness(1), Child = root };
        Content = _surface;

        // Appearance and styles are applied before the first Update. The Initial snapshot then
        // gives the panel a header and an arranged button row before any real snapshot arrives.
        ApplyAppearance(PanelAppearance.Initial(palette));
        foreach (var style in ButtonStyles())
            Styles.Add(style);
        Update(ProbeSnapshot.Initial, null, null);
    }

    /// <summary>Raised when the user opens the dashboard (OK only).</summary>
    public event Action? OpenDashboardRequested;

    /// <summary>Raised when the user runs scan now.</summary>
    public event Action? ScanRequested;

    /// <summary>Raised when the user starts monitoring (DOWN only).</summary>
    public event Action? StartProbeRequested;

    /// <summary>Whether the context's Start-monitoring option is present — exactly when DOWN.</summary>
    public bool StartProbeVisible => _start.IsVisible;

    /// <summary>The effective visual surface of the live panel.</summary>
    public PanelSurface Surface { get; private set; }

    /// <summary>
    /// Adopts an effective panel surface and paints the border with the
    /// palette's edge colour.
    /// </summary>
    public void ApplyAppearance(PanelSurface surface)
    {
        // Only the background colour and the corner radius come from the surface argument; the
        // border colour is always the palette's edge, whichever surface is passed.
        Surface = surface;
        _surface.Background = new SolidColorBrush(surface.Background);
        _surface.BorderBrush = new SolidColorBrush(_palette.Edge);
        _surface.CornerRadius = new CornerRadius(surface.CornerRadius);
    }

    /// <summary>Repaints the panel: header, reason, down block or totals, optional notice.</summary>
    public void Update(ProbeSnapshot snapshot, PanelData? data, string? notice)
    {
        // The whole body is rebuilt on each call, so a stale reason, notice or data block cannot
        // outlive the snapshot that produced it.
        _content.Children.Clear();
        _content.Children.Add(Header(snapshot));

        // The reason block appears only for a settled Attention state that carries at least one
        // reason. A pending snapshot, or an Attention state with an empty reason list, gets no
        // block.
        if (snapshot.State == ProbeState.Attention && !snapshot.Pending && snapshot.Reasons.Count > 0)
            _content.Children.Add(ReasonBlock(snapshot));
        // The notice does not depend on state: it is shown between the reasons and the body even
        // while pending or down.
        if (notice is not null)
            _content.Children.Add(Text(notice, _palette.Body, 12, name: "NoticeText"));

        // Down takes precedence over data, so any data passed while down is ignored. A pending
        // snapshot that is not down gets nothing below the header and the notice.
        if (snapshot.IsDown)
        {
            _content.Children.Add(DownBlock(snapshot));
        }
        else if (!snapshot.Pending)
        {
            // Null data in a settled, non-down state shows the loading text. Data that is present
            // but empty is handled in AddData with the no-data text.
            if (data is null)
                _content.Children.Add(Text(_texts["Panel_Loading"], _palette.Label, 12, name: "LoadingText"));
            else
                AddData(data);
        }

        // This runs on every update, but LayoutButtons returns at once unless the down state
        // differs from the last arrangement.
        LayoutButtons(snapshot.IsDown);
        // Scan now is enabled only when the snapshot is neither down nor pending; while down it is
        // also hidden by LayoutButtons.
        _scan.IsEnabled = !snapshot.IsDown && !snapshot.Pending;
    }

    private Control Header(ProbeSnapshot snapshot)
    {
        // The Pending arm comes first, so a pending snapshot shows the checking label whatever its
        // State. The discard arm covers Down and any other state value. Each tuple holds the
        // label, the label colour, the dot colour and the chip background.
        var (label, ink, dot, chip) = snapshot switch
        {
            { Pending: true } => (
                _texts["State_Checking"], _palette.Label, _palette.Label, _palette.Track),
            { State: ProbeState.Ok } => (
                _texts["State_Ok"], _palette.OkInk, _palette.OkDot, _palette.ChipOk),
            { State: ProbeState.Attention } => (
                _texts["State_Attention"], _palette.Amber, _palette.Amber, _palette.ChipAmber),
            _ => (_texts["State_Down"], _palette.Red, _palette.Red, _palette.ChipRed),
        };

        // The Auto column sizes to the brand group; the star column takes the rest of the row,
        // where the chip is right-aligned.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*"), ColumnSpacing = 8 };

        var group = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            VerticalAlignment = VerticalAlignment.Center,
        };
        group.Children.Add(Logo());
        group.Children.Add(Text(_texts["AppName"], _palette.Ink, 13, FontWeight.SemiBold, letterSpacing: -0.13));
        grid.Children.Add(group);

        var chipText = Text(label, ink, 12, FontWeight.Medium, "StatusText");
        // The status label stays on one line and is cut with an ellipsis when the chip runs short
        // of room.
        chipText.TextWrapping = TextWrapping.NoWrap;
        chipText.TextTrimming = TextTrimming.CharacterEllipsis;
        chipText.VerticalAlignment = VerticalAlignment.Center;

        var chipStack = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6 };
        chipStack.Children.Add(new Ellipse { Width = 7, Height = 7, Fill = new SolidColorBrush(dot), VerticalAlignment = VerticalAlignment.Center });
        chipStack.Children.Add(chipText);

        // A radius of 999 is far larger than half the chip's height, so both ends are drawn fully
        // rounded as a capsule.
        var statusChip = new Border
        {
            Name = "StatusChip",
            CornerRadius = new CornerRadius(999),
            Padding = new Thickness(10, 4),
            Background = new SolidColorBrush(chip),
            // The chip is pinned to the header row's right edge; the grid's 8pt
            // ColumnSpacing is the minimum gap to the brand group.
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Center,
            Child = chipStack,
        };
        grid.Children.Add(statusChip);
        Grid.SetColumn(statusChip, 1);
        return grid;
    }

    private Control Logo()
    {
        // Three rising bars on the primary-coloured tile.
        var foreground = new SolidColorBrush(_palette.PrimaryOn);
        // Path coordinates lie inside this 12-unit canvas. The bars stand at x 2, 6 and 10, share
        // a bottom at 9.5, and rise to 6, 2.5 and 4.5.
        var icon = new Canvas { Width = 12, Height = 12 };
        icon.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M2,9.5 L2,6 M6,9.5 L6,2.5 M10,9.5 L10,4.5"),
            Stroke = foreground,
            StrokeThickness = 1.8,
            StrokeLineCap = PenLineCap.Round,
            StrokeJoin = PenLineJoin.Round,
        });
        // The tile uses ChartBarWidth for both sides, which makes it 22 by 22 with the icon on the
        // primary colour.
        return new Border
        {
            Width = ChartBarWidth,
            Height = ChartBarWidth,
            CornerRadius = new CornerRadius(6),
            Background = new SolidColorBrush(_palette.Primary),
            Child = icon,
        };
    }

    private Control ReasonBlock(ProbeSnapshot snapshot)
    {
        // One line per reason: a snapshot failing on several rules
        // enumerates each of them.
        var lines = new StackPanel { Spacing = 4 };
        // Each reason's text is looked up through ReasonKey, and its TextBlock is named with that
        // same key, for example Reason_X for a reason X.
        foreach (var reason in snapshot.Reasons)
            lines.Children.Add(Text(_texts[ReasonKey(reason)], _palette.Body, 12, name: $"Reason_{reason}"));

        return new Border
        {
            Name = "ReasonBlock",
            CornerRadius = new CornerRadius(8),
            Padding = new Thickness(10, 8),
            Background = new SolidColorBrush(_palette.ReasonBg),
            Child = lines,
        };
    }

    private Control DownBlock(ProbeSnapshot snapshot)
    {
        // A dashed hollow circle crossed by an X, followed by the title, the hint
        // and the launch state.
        var glyph = new Canvas { Width = 36, Height = 36, HorizontalAlignment = HorizontalAlignment.Center };
        var red = new SolidColorBrush(_palette.Red);
        // Avalonia measures dash lengths in multiples of the stroke thickness. With thickness 2.2,
        // the values 50/22 and 40/22 give dashes of 5 pixels and gaps of 4 pixels.
        var hollow = new Ellipse
        {
            Width = 28,
            Height = 28,
            Stroke = red,
            StrokeThickness = 2.2,
            StrokeDashArray = [50 / 22.0, 40 / 22.0],
        };
        // Offsetting the 28-pixel circle by 4 on each side centres it at (18, 18) in the 36-pixel
        // canvas, which is also the centre of the X drawn from 13 to 23.
        Canvas.SetLeft(hollow, 4);
        Canvas.SetTop(hollow, 4);
        glyph.Children.Add(hollow);
        glyph.Children.Add(new Avalonia.Controls.Shapes.Path
        {
            Data = Geometry.Parse("M13,13 L23,23 M23,13 L13,23"),
            Stroke = red,
            StrokeThickness = 2.2,
            StrokeLineCap = PenLineCap.Round,
        });

        var stack = new StackPanel { Spacing = 10, HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(glyph);
        var title = Text(
            _texts["Panel_DownTitle"], _palette.Ink, 15, FontWeight.SemiBold,
            "DownTitleText");
        title.TextAlignment = TextAlignment.Center;
        stack.Children.Add(title);
        var hint = Text(
            _texts["Panel_DownHint"], _palette.Body, 12.5,
            name: "DownHintText");
        hint.TextAlignment = TextAlignment.Center;
        // Capping the hint at 250 wide makes long text wrap into centred lines instead of widening
        // the block.
        hint.MaxWidth = 250;
        stack.Children.Add(hint);

        // Giving up takes precedence over the attempt count. When no attempt has been made and the
        // launch has not given up, no launch line is shown at all.
        if (snapshot.LaunchGaveUp)
        {
            var gaveUp = Text(
                _texts["Launch_GaveUp"], _palette.Red, 12, FontWeight.SemiBold,
                "GaveUpText");
            gaveUp.TextAlignment = TextAlignment.Center;
            stack.Children.Add(gaveUp);
        }
        else if (snapshot.LaunchAttempts > 0)
        {
            // The attempt line formats the current count together with
            // ProbeMonitor.MaxLaunchAttempts through the Launch_Attempting text.
            var attempt = Text(
                _texts.Format("Launch_Attempting", snapshot.LaunchAttempts, ProbeMonitor.MaxLaunchAttempts), _palette.Body, 12,
                name: "AttemptText");
            attempt.TextAlignment = TextAlignment.Center;
            stack.Children.Add(attempt);
        }

        return new Border
        {
            Name = "DownBlock",
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(16, 22),
            Background = new SolidColorBrush(_palette.Well),
            Child = stack,
        };
    }

    private void AddData(PanelData data)
    {
        var summary = data.Summary;
        // When the summary has no data, only the no-data message is shown; the budget, chart and
        // sources are skipped even if they were supplied.
        if (!summary.HasData)
        {
            _content.Children.Add(Text(_texts["Panel_NoData"], _palette.Body, 12, name: "NoDataText"));
            return;
        }

        _content.Children.Add(TotalsBlock(summary));
        // The budget block is added only when a monthly budget is present; otherwise the chart
        // follows the totals directly.
        if (data.MonthlyBudget is { } budget)
            _content.Children.Add(BudgetBlock(budget));
        // The chart is added whenever the summary has data, even if Last7Days is empty; in that
        // case it shows its title above a grid with no columns.
        _content.Children.Add(ChartBlock(data.Last7Days, summary.Today));

        // The sources block, including its heading, is added only when at least one source exists.
        if (data.Sources.Count > 0)
            _content.Children.Add(SourcesBlock(data.Sources));
    }

    /// <summary>Today's cost and tokens on the left, month-to-date cost on the right.</summary>
    private Grid TotalsBlock(SummaryResponse summary)
    {
        // The star column lets today's figures take the free width, while the month column sizes
        // to its own text.
        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 12 };

        var left = new StackPanel { Spacing = 2 };
        left.Children.Add(Text(_texts["Panel_Today"], _palette.Label, 12, FontWeight.Medium));
        var today = Text(
            _format.Usd(summary.TodayTotals.CostUsd), _palette.Ink, 34, FontWeight.SemiBold,
            "TodayText", letterSpacing: -1);
        // Today's large cost stays on one line instead of wrapping when the amount grows long.
        today.TextWrapping = TextWrapping.NoWrap;
        left.Children.Add(today);
        // The token count is joined to the localized unit with a single space.
        left.Children.Add(Text(
            _format.Tokens(summary.TodayTotals.TotalTokens) + " " + _texts["TokensUnit"],
            _palette.Label, 12, name: "TodayTokensText"));
        grid.Children.Add(left);

        var right = new StackPanel
        {
            Spacing = 2,
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Top,
        };
        var monthLabel = Text(_texts["Panel_Month"], _palette.Label, 12, FontWeight.Medium);
        monthLabel.TextAlignment = TextAlignment.Right;
        right.Children.Add(monthLabel);
        var month = Text(
            _format.Usd(summary.MonthToDate.CostUsd), _palette.Ink, 17, FontWeight.SemiBold,
            "MonthText");
        month.TextAlignment = TextAlignment.Right;
        right.Children.Add(month);
        Grid.SetColumn(right, 1);
        grid.Children.Add(right);

        return grid;
    }

    /// <summary>The monthly budget band: level, bar and spent-of-limit text.</summary>
    private StackPanel BudgetBlock(BudgetItem budget)
    {
        // Exceeded uses red and Warning uses amber; any other level uses the primary tone for the fill
        // and the OK ink for the label.
        var (tone, ink) = budget.Level switch
        {
            BudgetLevel.Exceeded => (_palette.Red, _palette.Red),
            BudgetLevel.Warning => (_palette.Amber, _palette.Amber),
            _ => (_palette.Primary, _palette.OkInk),
        };

        // The budget block is built as a header row, the bar, and a spent-of-limit line, stacked
        // in that order.
        var block = new StackPanel { Spacing = 6, Name = "BudgetBlock" };
        var header = new Grid { ColumnDefinitions = new ColumnDefinitions("*,Auto"), ColumnSpacing = 8 };
        header.Children.Add(Text(_texts["Panel_MonthBudget"], _palette.Label, 12, FontWeight.Medium));
        // The level text key is "Level_" plus the enum name, so Warning looks up Level_Warning.
        var level = Text(_texts["Level_" + budget.Level], ink, 12, FontWeight.SemiBold, "BudgetLevelText");
        level.TextAlignment = TextAlignment.Right;
        Grid.SetColumn(level, 1);
        header.Children.Add(level);
        block.Children.Add(header);

        // A themed ProgressBar: 6pt capsule, fill = tone.
        var bar = new ProgressBar
        {
            Name = "BudgetBar",
            Minimum = 0,
            Maximum = 1,
            Value = (double)Math.Clamp(budget.Ratio, 0m, 1m),
            Height = 6,
            MinHeight = 6,
            CornerRadius = new CornerRadius(3),
            Foreground = new SolidColorBrush(tone),
            Background = new SolidColorBrush(_palette.Track),
            Focusable = false,
        };
        // The bar shows no visible text, so its automation name reuses the block's title.
        AutomationProperties.SetName(bar, _texts["Panel_MonthBudget"]);
        block.Children.Add(bar);

        // The bar's value is clamped to 0–1, but this text receives the unclamped Ratio. A ratio
        // of 1.3 fills the bar completely while the percentage is formatted from 1.3.
        block.Children.Add(Text(
            _texts.Format(
                "Panel_BudgetOf",
                _format.Usd(budget.SpentUsd),
                _format.Usd(budget.LimitUsd),
                _format.Percent(budget.Ratio)),
            _palette.Body, 12, name: "BudgetText"));
        return block;
    }

    /// <summary>The rolling seven days, today highlighted, with numeric bar values.</summary>
    private Border ChartBlock(IReadOnlyList<DailyPoint> points, DateOnly today)
    {
        // One star column is added per point inside the loop. Row 0 has the fixed bar height and
        // row 1 holds the day labels.
        var grid = new Grid { Name = "Chart", ColumnSpacing = 8 };
        AutomationProperties.SetName(grid, _texts["Panel_ChartName"]);
        grid.RowDefinitions.Add(new RowDefinition(ChartBarsHeight, GridUnitType.Pixel));
        grid.RowDefinitions.Add(new RowDefinition(GridLength.Auto));

        // If today's date is not among the points, the last point is highlighted instead. With no
        // points the index ends at -1 and the loop below never runs.
        var todayIndex = points
            .ToList()
            .FindIndex(point => point.Date == today);
        if (todayIndex < 0)
            todayIndex = points.Count - 1;

        // The empty case is handled separately because Max throws on an empty sequence.
        var maxCost = points.Count == 0 ? 0m : points.Max(point => point.Totals.CostUsd);

        for (var index = 0; index < points.Count; index++)
        {
            grid.ColumnDefinitions.Add(new ColumnDefinition(1, GridUnitType.Star));

            var point = points[index];
            var isToday = index == todayIndex;
            // Each cost is scaled against the largest one; when every cost is zero, all ratios are
            // 0 instead of a division by zero.
            var ratio = maxCost > 0 ? (double)(point.Totals.CostUsd / maxCost) : 0;
            var barTooltip = _texts.Format(
                "Panel_ChartBar",
                _format.ChartDay(point.Date),
                _format.Usd(point.Totals.CostUsd));

            // The 3-pixel floor keeps zero-cost days visible. With a maximum of 10 dollars, a 2.5
            // dollar day is 0.25 × 60 = 15 pixels tall and a 0 dollar day is 3 pixels.
            var bar = new Border
            {
                Width = ChartBarWidth,
                Height = Math.Max(3, ratio * ChartBarsHeight),
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Bottom,
                CornerRadius = new CornerRadius(5),
                Background = new SolidColorBrush(isToday ? _palette.Chart : _palette.ChartSoft),
                Focusable = false,
            };
            // The same formatted day-and-cost text serves as both the automation name and the
            // tooltip.
            AutomationProperties.SetName(bar, barTooltip);
            ToolTip.SetTip(bar, barTooltip);
            Grid.SetColumn(bar, index);
            grid.Children.Add(bar);

            // Only the highlighted day replaces its date with the Panel_ChartToday text, and only
            // that label receives a name.
            var dayLabel = Text(
                isToday ? _texts["Panel_ChartToday"] : _format.ChartDay(point.Date),
                isToday ? _palette.Ink : _palette.Label,
                10.5,
                isToday ? FontWeight.SemiBold : FontWeight.Normal,
                isToday ? "ChartTodayLabel" : null);
            dayLabel.TextWrapping = TextWrapping.NoWrap;
            dayLabel.HorizontalAlignment = HorizontalAlignment.Center;
            dayLabel.Margin = new Thickness(0, 6, 0, 0);
            Grid.SetColumn(dayLabel, index);
            Grid.SetRow(dayLabel, 1);
            grid.Children.Add(dayLabel);
        }

        var layout = new StackPanel { Spacing = 10 };
        layout.Children.Add(Text(_texts["Panel_Last7Days"], _palette.Label, 12, FontWeight.Medium));
        layout.Children.Add(grid);

        return new Border
        {
            Name = "ChartWell",
            CornerRadius = new CornerRadius(10),
            Padding = new Thickness(12),
            Background = new SolidColorBrush(_palette.Well),
            Child = layout,
        };
    }

    /// <summary>Per-source rows: dot, name, cost — the first source in the chart tone.</summary>
    private StackPanel SourcesBlock(IReadOnlyList<SourceTotal> sources)
    {
        // Rows follow the list's order, so the colour emphasis below falls on whichever source
        // comes first.
        var block = new StackPanel { Spacing = 2, Name = "SourcesBlock" };
        block.Children.Add(Text(_texts["Panel_BySource"], _palette.Label, 12, FontWeight.Medium));
        for (var index = 0; index < sources.Count; index++)
        {
            var source = sources[index];
            var row = new Grid { ColumnDefinitions = new ColumnDefinitions("Auto,*,Auto"), ColumnSpacing = 8 };
            // The first source's swatch uses the chart's strong tone and every other source uses
            // the soft tone, matching the highlighted and ordinary bars.
            row.Children.Add(new Border
            {
                Width = 8,
                Height = 8,
                CornerRadius = new CornerRadius(2),
                Background = new SolidColorBrush(index == 0 ? _palette.Chart : _palette.ChartSoft),
                VerticalAlignment = VerticalAlignment.Center,
            });

            // Long source names are cut with an ellipsis in the star column so the cost column
            // keeps its full width.
            var label = Text(source.Label, _palette.Body, 13);
            label.TextTrimming = TextTrimming.CharacterEllipsis;
            label.TextWrapping = TextWrapping.NoWrap;
            Grid.SetColumn(label, 1);
            row.Children.Add(label);

            var cost = Text(_format.Usd(source.Totals.CostUsd), _palette.Ink, 13, FontWeight.SemiBold);
            Grid.SetColumn(cost, 2);
            row.Children.Add(cost);

            // Each row except the last gets a one-pixel hairline along its bottom edge; the last
            // row has no bottom border.
            block.Children.Add(new Border
            {
                Padding = new Thickness(0, 7),
                BorderBrush = new SolidColorBrush(_palette.Hair),
                BorderThickness = new Thickness(0, 0, 0, index < sources.Count - 1 ? 1 : 0),
                Child = row,
            });
        }

        return block;
    }

    private void LayoutButtons(bool down)
    {
        // The primary action sits in the first column and comes first in tab order.
        if (_downLayout == down)
            return;

        // Recording the state before rearranging means later calls with the same down value return
        // early and keep the current arrangement.
        _downLayout = down;
        _start.IsVisible = down;
        _scan.IsVisible = !down;

        // When down: Start takes column 0 with tab index 0 as primary, Open takes column 1 with
        // tab index 1, and the hidden Scan sits in column 1 with tab index 2. Otherwise Open is
        // primary in column 0, Scan is in column 1 with tab index 1, and the hidden Start sits in
        // column 1.
        Place(down ? _start : _open, 0, 0, true);
        Place(down ? _open : _scan, 1, 1, false);
        Place(down ? _scan : _start, 1, 2, false);
    }

    private static void Place(Button button, int column, int tab, bool primary)
    {
        Grid.SetColumn(button, column);
        KeyboardNavigation.SetTabIndex(button, tab);
        // Classes.Set adds or removes the class, so each button carries exactly one of primary or
        // secondary, and the matching style in ButtonStyles applies.
        button.Classes.Set("primary", primary);
        button.Classes.Set("secondary", !primary);
    }

    /// <summary>A full-width popover button: Fluent Button with class-driven fill.</summary>
    private Button MakeButton(string name, string text)
    {
        var button = new Button
        {
            Name = name,
            Content = text,
            Height = 36,
            Padding = new Thickness(12, 0),
            CornerRadius = new CornerRadius(9),
            // The button stretches to fill its grid column.
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Center,
            VerticalContentAlignment = VerticalAlignment.Center,
            FontSize = 13,
        };
        // The automation name is the same localized text as the button's caption.
        AutomationProperties.SetName(button, text);
        return button;
    }

    /// <summary>
    /// The primary and secondary button styles: Fluent Button styles with
    /// the panel's colours.
    /// </summary>
    private IEnumerable<Style> ButtonStyles()
    {
        var palette = _palette;
        // These styles match only on the class that Place assigns, so a button takes its colours
        // from whichever role it currently has.
        var primary = new Style(x => x.OfType<Button>().Class("primary"));
        primary.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(palette.Primary)));
        primary.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(palette.PrimaryOn)));
        primary.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, Brushes.Transparent));
        primary.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(0)));
        primary.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold));
        yield return primary;

        var secondary = new Style(x => x.OfType<Button>().Class("secondary"));
        secondary.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new SolidColorBrush(palette.Secondary)));
        secondary.Setters.Add(new Setter(TemplatedControl.ForegroundProperty, new SolidColorBrush(palette.Ink)));
        secondary.Setters.Add(new Setter(TemplatedControl.BorderBrushProperty, new SolidColorBrush(palette.Hair)));
        secondary.Setters.Add(new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)));
        secondary.Setters.Add(new Setter(TemplatedControl.FontWeightProperty, FontWeight.Medium));
        yield return secondary;

        // PART_ContentPresenter is the button template's named presenter; hover and
        // pressed states are painted on it.
        yield return PresenterStyle("primary", ":pointerover", Mix(palette.Primary, palette.Ink, 0.12), palette.PrimaryOn, Colors.Transparent);
        yield return PresenterStyle("primary", ":pressed", Mix(palette.Primary, palette.Ink, 0.22), palette.PrimaryOn, Colors.Transparent);
        yield return PresenterStyle("secondary", ":pointerover", Mix(palette.Secondary, palette.Ink, 0.08), palette.Ink, palette.Hair);
        yield return PresenterStyle("secondary", ":pressed", Mix(palette.Secondary, palette.Ink, 0.16), palette.Ink, palette.Hair);

        // Every disabled button is dimmed to half opacity, which covers Scan now while a check is
        // pending.
        var disabled = new Style(x => x.OfType<Button>().Class(":disabled"));
        disabled.Setters.Add(new Setter(Visual.OpacityProperty, 0.5));
        yield return disabled;

        // A 2pt focus ring, shown where focus arrives by keyboard.
        yield return FocusRing("primary", palette.Ink);
        yield return FocusRing("secondary", palette.Primary);
    }

    /// <summary>Background, foreground and border on the inner ContentPresenter.</summary>
    private static Style PresenterStyle(
        string cls,
        string pseudo,
        Color background,
        Color foreground,
        Color border)
    {
        // The selector matches a button carrying both the role class and the state pseudo-class,
        // then reaches into its template for the ContentPresenter named PART_ContentPresenter.
        var style = new Style(x => x.OfType<Button>().Class(cls).Class(pseudo).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        style.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new SolidColorBrush(background)));
        style.Setters.Add(new Setter(ContentPresenter.ForegroundProperty, new SolidColorBrush(foreground)));
        style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, new SolidColorBrush(border)));
        return style;
    }

    private static Style FocusRing(string cls, Color color)
    {
        // The :focus-visible pseudo-class draws the ring on the template's presenter as a 2-pixel
        // border, overriding the border brush and thickness set by the role style.
        var style = new Style(x => x.OfType<Button>().Class(cls).Class(":focus-visible").Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"));
        style.Setters.Add(new Setter(ContentPresenter.BorderBrushProperty, new SolidColorBrush(color)));
        style.Setters.Add(new Setter(ContentPresenter.BorderThicknessProperty, new Thickness(2)));
        return style;
    }

    private static Color Mix(Color color, Color toward, double amount)
    {
        // Each channel moves linearly from its own value toward the target's value. For example,
        // 200 moving toward 20 with amount 0.12 gives 200 − 21.6 = 178.4, which rounds to 178.
        // With amount between 0 and 1 the result stays within a byte.
        byte Channel(byte from, byte to) =>
            (byte)Math.Round(from + (to - from) * amount);

        // Alpha is kept from the source colour; only the red, green and blue channels are blended.
        return Color.FromArgb(color.A, Channel(color.R, toward.R), Channel(color.G, toward.G), Channel(color.B, toward.B));
    }

    /// <summary>
    /// Text blocks wrap by default, and callers that need a single line switch that off afterwards.
    /// All of them share the tabular-number feature, so digits keep the same width as values
    /// change.
    /// </summary>
    private static TextBlock Text(
        string text,
        Color color,
        double size = 13,
        FontWeight weight = FontWeight.Normal,
        string? name = null,
        double letterSpacing = 0) =>
        new()
        {
            Name = name,
            Text = text,
            Foreground = new SolidColorBrush(color),
            FontSize = size,
            FontWeight = weight,
            TextWrapping = TextWrapping.Wrap,
            LetterSpacing = letterSpacing,
            FontFeatures = TabularNumbers,
        };

    /// <summary>
    /// Reason keys are "Reason_" plus the enum member's name, the same string the reason block uses
    /// to name each line.
    /// </summary>
    private static string ReasonKey(AttentionReason reason) => "Reason_" + reason;
}
