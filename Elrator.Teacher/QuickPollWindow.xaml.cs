/*
 * Teacher-side poll window: it builds a question with two to four options, sends it out through
 * the injected broadcast callback, takes votes keyed by seat, and redraws the result rows after
 * every change. Starting a poll gives it a new id and clears old votes. IngestVote accepts only
 * votes that carry that id and a valid option index. Stopping sends an inactive copy of the poll.
 * RenderResults rebuilds the display only from ActivePoll and _votesBySeat, so every state change
 * ends by calling it. Closing only hides the window unless ForceCloseWindow is used.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Elrator.Core.Models;
using Elrator.UI;

namespace Elrator.Teacher;

/// <summary>
/// Quick poll: teacher composes a Q&amp;A; students vote on their own screen;
/// results stream back live.
/// </summary>
public partial class QuickPollWindow : Window
{
    /// <summary>
    /// Called twice per poll: once with the live payload at start and once with the inactive copy
    /// at stop.
    /// </summary>
    private readonly Action<QuickPollPayload> _broadcastPoll;
    /// <summary>
    /// Read only inside RenderResults, so the online figure shown is only as current as the last
    /// render.
    /// </summary>
    private readonly Func<int> _getOnlineCount;
    /// <summary>
    /// Holds one entry per seat, so a second vote from the same seat replaces the first. Its count
    /// is the respondent total that percentages divide by.
    /// </summary>
    private readonly Dictionary<int, QuickPollVotePayload> _votesBySeat = new();
    /// <summary>
    /// Set only by ForceCloseWindow; while it is false, Window_Closing turns every close into a
    /// hide.
    /// </summary>
    private bool _allowRealClose;

    // Colour-coded bars, up to 4 options.
    private static readonly Color[] BarColors = new[]
    {
        Color.FromRgb(0x03, 0x7D, 0xC5), Color.FromRgb(0x70, 0x92, 0x0C),
        Color.FromRgb(0xD9, 0x77, 0x06), Color.FromRgb(0x7C, 0x3A, 0xED)
    };

    /// <summary>
    /// Stays null until the first valid start. After a stop it keeps the poll with IsActive false,
    /// so the final results remain on screen.
    /// </summary>
    public QuickPollPayload? ActivePoll { get; private set; }

    public QuickPollWindow(Action<QuickPollPayload> broadcastPoll, Func<int> getOnlineCount)
    {
        InitializeComponent();
        FlowDirection = UiAppearanceManager.CurrentFlowDirection;
        _broadcastPoll = broadcastPoll;
        _getOnlineCount = getOnlineCount;
        // The preset fills the inputs first; with ActivePoll still null, the render that follows
        // shows the empty-results text.
        ApplyPresetTF();
        RenderResults();
    }

    public void ForceCloseWindow()
    {
        _allowRealClose = true;
        Close();
    }

    private void ApplyPresetTF()
    {
        TxtPollQuestion.Text = UiAppearanceManager.T("QuickPollDefaultQuestionTF");
        TxtPollOptA.Text = UiAppearanceManager.T("QuickPollOptTrue");
        TxtPollOptB.Text = UiAppearanceManager.T("QuickPollOptFalse");
        TxtPollOptC.Text = "";
        TxtPollOptD.Text = "";
    }

    private void BtnPresetTF_Click(object sender, RoutedEventArgs e) => ApplyPresetTF();

    private void BtnPresetABCD_Click(object sender, RoutedEventArgs e)
    {
        TxtPollQuestion.Text = UiAppearanceManager.T("QuickPollDefaultQuestionABCD");
        TxtPollOptA.Text = "A"; TxtPollOptB.Text = "B"; TxtPollOptC.Text = "C"; TxtPollOptD.Text = "D";
    }

    private void BtnPresetUnderstand_Click(object sender, RoutedEventArgs e)
    {
        TxtPollQuestion.Text = UiAppearanceManager.T("QuickPollDefaultQuestionUnderstand");
        TxtPollOptA.Text = UiAppearanceManager.T("QuickPollOptUnderstandYes");
        TxtPollOptB.Text = UiAppearanceManager.T("QuickPollOptUnderstandNo");
        TxtPollOptC.Text = "";
        TxtPollOptD.Text = "";
    }

    private void BtnStartPoll_Click(object sender, RoutedEventArgs e)
    {
        var question = TxtPollQuestion.Text.Trim();
        // Blank options are dropped and later ones move up, so text in A and C only becomes
        // options 0 and 1, shown as A and B.
        var options = new[] { TxtPollOptA.Text.Trim(), TxtPollOptB.Text.Trim(), TxtPollOptC.Text.Trim(), TxtPollOptD.Text.Trim() }
            .Where(s => !string.IsNullOrWhiteSpace(s)).ToList();
        // A poll needs a non-blank question and at least two non-blank options.
        if (string.IsNullOrWhiteSpace(question) || options.Count < 2)
        {
            MessageBox.Show(UiAppearanceManager.T("QuickPollValidationMsg"),
                UiAppearanceManager.T("QuickPollTitle"), MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // Votes from the previous poll are cleared so they cannot count toward the new one; late
        // votes with the old id fail the id check in IngestVote.
        _votesBySeat.Clear();
        ActivePoll = new QuickPollPayload
        {
            PollId = Guid.NewGuid().ToString("N"),
            IsActive = true,
            Question = question,
            Options = options,
            CreatedUtc = DateTime.UtcNow
        };
        BtnStopPoll.IsEnabled = true;
        BdPollStatePill.SetResourceReference(BackgroundProperty, "BadgeGreenBgBrush");
        BdPollStatePill.SetResourceReference(BorderBrushProperty, "BrandGreenBrush");
        TxtPollStatePill.SetResourceReference(ForegroundProperty, "BadgeGreenFgBrush");
        TxtPollStatePill.Text = UiAppearanceManager.T("QuickPollStateLive");

        _broadcastPoll(ActivePoll);
        RenderResults();
    }

    private void BtnStopPoll_Click(object sender, RoutedEventArgs e)
    {
        if (ActivePoll is null)
        {
            return;
        }
        // Broadcast an inactive snapshot of the current poll.
        var stopped = new QuickPollPayload
        {
            PollId = ActivePoll.PollId,
            IsActive = false,
            Question = ActivePoll.Question,
            Options = ActivePoll.Options
        };
        // The local poll stays as ActivePoll, only marked inactive, so its bars remain visible.
        ActivePoll.IsActive = false;
        BtnStopPoll.IsEnabled = false;
        BdPollStatePill.SetResourceReference(BackgroundProperty, "SubSurfaceBrush");
        BdPollStatePill.SetResourceReference(BorderBrushProperty, "CardBorderBrush");
        TxtPollStatePill.SetResourceReference(ForegroundProperty, "TextMutedBrush");
        TxtPollStatePill.Text = UiAppearanceManager.T("QuickPollStateClosed");

        _broadcastPoll(stopped);
        RenderResults();
    }

    public void IngestVote(QuickPollVotePayload vote)
    {
        // The ordinal id match drops votes for earlier polls and any vote that arrives before a
        // poll has started or after it was stopped.
        if (ActivePoll is null || !ActivePoll.IsActive || !string.Equals(ActivePoll.PollId, vote.PollId, StringComparison.Ordinal))
        {
            return;
        }

        // With two options only indexes 0 and 1 pass; index 2 or -1 is ignored.
        if (vote.OptionIndex < 0 || vote.OptionIndex >= ActivePoll.Options.Count)
        {
            return;
        }

        _votesBySeat[vote.SeatNumber] = vote;
        RenderResults();
    }

    /// <summary>
    /// Lets the owner re-render the respondents line when the online count changes, since the count
    /// is only read during a render.
    /// </summary>
    public void RefreshOnlineCount()
    {
        RenderResults();
    }

    private void RenderResults()
    {
        // Every call rebuilds all rows from scratch, so nothing drawn earlier needs updating.
        PanelPollBars.Children.Clear();
        var online = _getOnlineCount();
        var responded = _votesBySeat.Count;
        // With no poll, responded is 0 because Start clears the dictionary and IngestVote rejects
        // every vote.
        TxtPollRespondents.Text = UiAppearanceManager.Tf("QuickPollRespondentsFmt", responded, online);

        if (ActivePoll is null || ActivePoll.Options.Count == 0)
        {
            TxtPollEmptyResults.Visibility = Visibility.Visible;
            return;
        }
        TxtPollEmptyResults.Visibility = Visibility.Collapsed;

        var letters = new[] { "A", "B", "C", "D" };
        for (int i = 0; i < ActivePoll.Options.Count; i++)
        {
            // Voters are sorted by seat for the tooltip. Example: 5 respondents with 4 on this
            // option gives count 4, percent 80, text "4 (80%)" and a bar at 80.
            var votersForOption = _votesBySeat.Values.Where(v => v.OptionIndex == i).OrderBy(v => v.SeatNumber).ToList();
            int count = votersForOption.Count;
            // Percent uses respondents, not the online count, and a zero guard prevents division
            // by zero before any vote.
            double percent = responded > 0 ? (count * 100.0 / responded) : 0;
            // Modulo keeps the index inside the four colours and letters; validation already
            // limits options to four.
            var barColor = BarColors[i % BarColors.Length];

            // Row: "8 (80%)" coloured + progress bar + option text.
            var row = new Border
            {
                CornerRadius = new CornerRadius(9),
                BorderThickness = new Thickness(1),
                Padding = new Thickness(10, 8, 10, 8),
                Margin = new Thickness(0, 0, 0, 8)
            };
            row.SetResourceReference(BackgroundProperty, "SubSurfaceBrush");
            row.SetResourceReference(BorderBrushProperty, "CardBorderBrush");
            if (votersForOption.Count > 0)
            {
                // The tooltip appears only for options with voters, e.g. "#03 name, #11 name".
                row.ToolTip = string.Join(", ", votersForOption.Select(v => $"#{v.SeatNumber:00} {v.StudentName}"));
            }

            var stack = new StackPanel();
            var headerPanel = new DockPanel { Margin = new Thickness(0, 0, 0, 5) };
            var countText = new TextBlock
            {
                Text = $"{count} ({percent:F0}%)",
                FontWeight = FontWeights.Bold,
                FontSize = 12,
                Foreground = new SolidColorBrush(barColor),
                HorizontalAlignment = System.Windows.HorizontalAlignment.Right
            };
            DockPanel.SetDock(countText, Dock.Right);
            var optionText = new TextBlock
            {
                Text = $"{letters[i % letters.Length]}. {ActivePoll.Options[i]}",
                FontWeight = FontWeights.SemiBold,
                FontSize = 12.5,
                TextTrimming = TextTrimming.CharacterEllipsis
            };
            optionText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            headerPanel.Children.Add(countText);
            headerPanel.Children.Add(optionText);

            var barTrack = new Border
            {
                Height = 10,
                CornerRadius = new CornerRadius(5),
                ClipToBounds = true
            };
            barTrack.SetResourceReference(BackgroundProperty, "SecondaryBtnBgBrush");
            // The 0 to 100 range lets percent be used directly as the bar value.
            var bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 100,
                Value = percent,
                Foreground = new SolidColorBrush(barColor),
                Background = Brushes.Transparent,
                BorderThickness = new Thickness(0)
            };
            barTrack.Child = bar;

            stack.Children.Add(headerPanel);
            stack.Children.Add(barTrack);
            row.Child = stack;
            PanelPollBars.Children.Add(row);
        }
    }

    /// <summary>
    /// Close goes through Window_Closing, so this button only hides the window.
    /// </summary>
    private void BtnClose_Click(object sender, RoutedEventArgs e) => Close();

    private void Window_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_allowRealClose)
        {
            return;
        }
        // Cancelling and hiding keeps the window instance, the active poll and its votes, so
        // reopening shows the same state.
        e.Cancel = true;
        Hide();
    }
}
