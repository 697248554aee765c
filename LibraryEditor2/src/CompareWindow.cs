/*
 * Displays two compounds' spectra against each other: a mirror plot, a difference chart, a peak
 * table and match scores. The window holds a reference and a selected compound. SetReference,
 * SetSelected and the condensed checkbox each lead to Refresh, which rebuilds every view from
 * scratch. Refresh fetches both spectra in the chosen form and aligns them by m/z with
 * SpectrumMatch.Align. The aligned pairs then feed both the difference chart and the peak table.
 * FindResultRow is an unrelated data row for a find results grid.
 */
using Fast.Chart;
using Fast.Chart.Charts;
using Fast.Chart.Core;
using Fast.Grid;
using Fast.Model;
using Fast.Wpf;
using LibraryEditor2.Core;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Label = Fast.Wpf.Label;
using CheckBox = Fast.Wpf.CheckBox;

namespace LibraryEditor2;

/// <summary>Compares two spectra: mirrored stick plot (reference up, selected down), difference chart
/// and a peak table, either on the full or on the condensed spectra.</summary>
public sealed class CompareWindow : Window
{
    private readonly ChartControl _mirror;
    private readonly ChartControl _diff;
    private readonly GridControl _peaks;
    private readonly Label _scores = AppServices.AttachChrome(new Label { Margin = new Thickness(6, 4, 6, 4) });
    private readonly CheckBox _condensed = AppServices.AttachChrome(new CheckBox
    {
        Caption = "Condensed spectra",
        Margin = new Thickness(6, 4, 6, 4),
        ToolTip = "Compare the condensed (PBM) peaks instead of the full spectra",
    });
    /// <summary>
    /// Either compound may be null; Refresh then treats its spectrum as empty.
    /// </summary>
    private Compound? _ref, _sel;

    public CompareWindow()
    {
        Title = "Compare spectra"; Width = 1000; Height = 720; ShowInTaskbar = false;
        _mirror = AppServices.Attach(new ChartControl());
        _diff = AppServices.Attach(new ChartControl());
        // Toggling the checkbox switches between full and condensed spectra and redraws all views.
        _condensed.IsCheckedChanged += (_, _) => Refresh();
        _peaks = AppServices.Attach(new GridControl());
        // The grid is bound to an empty ComparePeakRow list so its columns exist before any data;
        // Refresh later swaps in the aligned rows through the same From call.
        _peaks.Batch(g => g
            .From(new List<ComparePeakRow>())
            .Col<ComparePeakRow, double>(r => r.Mass, c => c.Width(60).Format("0.#").AlignRight().ReadOnly().Caption("m/z"))
            .Col<ComparePeakRow, double>(r => r.Reference, c => c.Width(64).Format("0").AlignRight().ReadOnly().Caption("Ref"))
            .Col<ComparePeakRow, double>(r => r.Selected, c => c.Width(64).Format("0").AlignRight().ReadOnly().Caption("Sel"))
            .Col<ComparePeakRow, double>(r => r.Difference, c => c.Width(64).Format("0").AlignRight().ReadOnly().Caption("Diff", "Diff", "Reference - selected"))
            .Col<ComparePeakRow, string>(r => r.Flag, c => c.Width(46).ReadOnly().Caption("", "", "only in Ref / only in Sel")));
        var top = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        top.Children.Add(_condensed);
        top.Children.Add(_scores);
        // Left: mirror plot on top, difference chart below; right: the peak table.
        var left = new Grid();
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(3, GridUnitType.Star) });
        left.RowDefinitions.Add(new RowDefinition { Height = new GridLength(2, GridUnitType.Star) });
        Grid.SetRow(_diff, 1);
        left.Children.Add(_mirror);
        left.Children.Add(_diff);
        var root = new Grid();
        root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The peak table keeps a fixed 320 width, and the charts take the remaining space.
        root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(320) });
        Grid.SetColumnSpan(top, 2);
        Grid.SetRow(left, 1);
        Grid.SetRow(_peaks, 1);
        Grid.SetColumn(_peaks, 1);
        root.Children.Add(top);
        root.Children.Add(left);
        root.Children.Add(_peaks);
        Content = root;
    }

    /// <summary>
    /// The checkbox itself holds this state, so code and UI cannot disagree.
    /// </summary>
    public bool UseCondensed { get => _condensed.IsChecked; set => _condensed.IsChecked = value; }

    /// <summary>Sets the reference compound and whether the condensed spectra are compared.</summary>
    public void SetReference(Compound c, bool condensed) { _ref = c; UseCondensed = condensed; Refresh(); }

    /// <summary>Sets the reference compound and keeps the spectrum form shown.</summary>
    public void SetReference(Compound c) => SetReference(c, UseCondensed);

    /// <summary>
    /// Passing the same instance again skips the redraw, while passing null clears the selection
    /// and leaves the prompt text.
    /// </summary>
    public void SetSelected(Compound? c)
    {
        if (ReferenceEquals(c, _sel))
        {
            return;
        }

        _sel = c;
        Refresh();
    }

    private void Refresh()
    {
        bool cond = UseCondensed;
        // A missing compound becomes an empty array, so the alignment, charts and table below need
        // no null checks.
        var a = _ref is null ? Array.Empty<MassResp>() : SpectrumMatch.Spectrum(_ref, cond);
        var b = _sel is null ? Array.Empty<MassResp>() : SpectrumMatch.Spectrum(_sel, cond);
        string kind = cond ? "condensed" : "full";
        Title = $"Compare spectra ({kind}): {_ref?.Name ?? "-"}  vs  {_sel?.Name ?? "-"}";
        var mirror = new SpectrumChart { MzLabelCount = 12 }.WithTitle($"Top: #{_ref?.HeaderIndex} {_ref?.Name}   Bottom: #{_sel?.HeaderIndex} {_sel?.Name}");
        // The reference is drawn upward as primary sticks, and the selected spectrum is mirrored
        // below as reference sticks.
        if (a.Length > 0)
        {
            mirror.AddSticks(a.Select(p => p.Mass).ToArray(), a.Select(p => p.Resp).ToArray(), SignalRole.Primary);
        }

        if (b.Length > 0)
        {
            mirror.AddReferenceSticks(b.Select(p => p.Mass).ToArray(), b.Select(p => p.Resp).ToArray(), SignalRole.Secondary);
        }

        _mirror.Chart = mirror;
        var aligned = SpectrumMatch.Align(a, b);
        var diff = new SpectrumChart { MzLabelCount = 12 }.WithTitle("Difference (up: reference higher, down: selected higher)");
        // Peaks are split by the sign of A - B so both halves plot with positive heights: A=100,
        // B=40 gives 60 upward, and A=20, B=80 gives 60 downward. Pairs with equal intensity go
        // into neither chart but still appear in the table.
        var pos = aligned.Where(p => p.A - p.B > 0).ToArray();
        var neg = aligned.Where(p => p.A - p.B < 0).ToArray();
        if (pos.Length > 0)
        {
            diff.AddSticks(pos.Select(p => p.Mz).ToArray(), pos.Select(p => p.A - p.B).ToArray(), SignalRole.Primary);
        }

        if (neg.Length > 0)
        {
            diff.AddReferenceSticks(neg.Select(p => p.Mz).ToArray(), neg.Select(p => p.B - p.A).ToArray(), SignalRole.Secondary);
        }

        _diff.Chart = diff;
        // The Flag checks B first: A=50, B=0 is marked "Ref" and A=0, B=30 is marked "Sel". A pair
        // with both values at zero would also be marked "Ref".
        _peaks.Batch(g => g.From(aligned.Select(p => new ComparePeakRow
        {
            Mass = p.Mz,
            Reference = p.A,
            Selected = p.B,
            Difference = p.A - p.B,
            Flag = p.B <= 0 ? "Ref" : p.A <= 0 ? "Sel" : "",
        }).ToList()));
        // Scores are computed only when both spectra have peaks; otherwise the label tells the
        // user which compound is still missing.
        if (a.Length == 0 || b.Length == 0)
        {
            _scores.Text = _ref is null ? "Double-click a Full or Cond cell to set the reference." : "Select a compound to compare.";
        }
        else
        {
            var score = SpectrumMatch.Score(a, b);
            _scores.Text = $"Match {score.Xcorr}   Dot {score.Dot}   common peaks {score.Shared}   only reference {score.UniqueA}   only selected {score.UniqueB}";
        }
    }
}

/// <summary>A row of the find results grid.</summary>
public sealed class FindResultRow
{
    public int No { get; init; }
    public int Entry { get; init; }
    public FindHit Hit { get; init; }
    /// <summary>
    /// Field and Text default to empty strings rather than null.
    /// </summary>
    public string Field { get; init; } = "";
    public string Text { get; init; } = "";
}
