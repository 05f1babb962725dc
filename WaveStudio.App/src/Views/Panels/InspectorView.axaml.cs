/*
 * Shows one of four inspector pages at a time under a row of tab buttons. A button click only
 * writes its tab index to the StudioController taken from DataContext. The page switches when that
 * controller raises PropertyChanged for InspectorTab, so the controller's value drives the view.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Layout;
using WaveStudio.Core.Studio;
using static WaveStudio.Core.Loc;

namespace WaveStudio.App.Views.Panels;

public partial class InspectorView : UserControl
{
    private readonly ToolButton[] _buttons;
    private readonly Control[] _pages;
    private StudioController? _controller;

    public InspectorView()
    {
        InitializeComponent();
        // Each button captures its own index, so position i in Tabs, _buttons and _pages must name
        // the same tab.
        _buttons = Tabs.Select((tab, index) => new ToolButton(tab.Icon, tab.Title, () =>
        {
            if (_controller is not null) _controller.InspectorTab = index;
        }, PanelBrushes.Accent, false)).ToArray();
        foreach (var button in _buttons) TabButtons.Children.Add(button);
        _pages = [new EffectsPanel(), new ProcessingPanel(), new DiagnosticsPanel(), new EssentialSoundPanel()];
        foreach (var page in _pages) Pages.Children.Add(page);
        ShowTab(0);
    }

    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        // Detach from the previous controller first, so it can no longer switch this view.
        if (_controller is not null) _controller.PropertyChanged -= Changed;
        _controller = DataContext as StudioController;
        if (_controller is not null) _controller.PropertyChanged += Changed;
        // With no controller in DataContext, the first tab is shown.
        ShowTab(_controller?.InspectorTab ?? 0);
    }

    private void Changed(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(StudioController.InspectorTab) && _controller is not null)
            ShowTab(_controller.InspectorTab);
    }

    private void ShowTab(int tab)
    {
        // Out-of-range values are clamped: 7 shows tab 3 and -1 shows tab 0.
        var selected = Math.Clamp(tab, 0, Tabs.Length - 1);
        for (var i = 0; i < _pages.Length; i++)
        {
            _pages[i].IsVisible = i == selected;
            _buttons[i].Active = i == selected;
        }
        TabTitle.Text = Tabs[selected].Title;
    }

    private static readonly (PanelIcon Icon, string Title)[] Tabs =
    [
        (PanelIcon.Sliders, L("Эффекты")),
        (PanelIcon.Wand, L("Обработка")),
        (PanelIcon.Stethoscope, L("Диагностика")),
        (PanelIcon.Sparkles, L("Основной звук"))
    ];
}
