using Avalonia;
using Avalonia.Controls;
using WaveStudio.App.Views.Panels;
using WaveStudio.Core;
using WaveStudio.Core.Studio;

namespace WaveStudio.App.Dialogs;

/// <summary>
/// Сохранение цепочки эффектов выбранного клипа в избранное: название (по умолчанию
/// «Цепочка N») и состав цепочки. Пустое название не сохраняется.
/// </summary>
public sealed class SaveFavoriteSheet : SheetContent
{
    private TextBox name = null!;
    private TextBlock chain = null!;
    private Button save = null!;

    public override string Title => Loc.L("Сохранить цепочку в избранное…");

    public override void Dismiss(StudioController controller) => controller.CloseEffectsSheet();

    protected override void Build(StudioController c)
    {
        // The suggested name is filled in once, so a refresh never replaces what is being typed.
        name = new TextBox { Text = c.DefaultFavoriteName, Watermark = Loc.L("Название") };
        Ui.AutomationHelp(name, Loc.L("Название"));
        name.TextChanged += (_, _) => save.IsEnabled = CanSave(c);
        chain = Ui.Hint("", 11);
        chain.TextWrapping = Avalonia.Media.TextWrapping.Wrap;
        save = Default(Loc.L("Сохранить"), () => c.ConfirmSaveFavorite(name.Text ?? ""));

        Content = new StackPanel
        {
            Margin = new Thickness(26),
            Spacing = 16,
            Children =
            {
                Heading(Loc.L("Сохранить цепочку в избранное…")),
                Ui.Row(Ui.Text(Loc.L("Название"), 12), Ui.Fixed(name, 260)),
                chain,
                Buttons(null, Cancel(Loc.L("Отмена"), c.CloseEffectsSheet), save),
            },
        };
    }

    /// <summary>A name with more than spaces and tabs, and a chain to save.</summary>
    private bool CanSave(StudioController c) =>
        c.CanSaveFavorite && (name.Text ?? "").Trim(' ', '\t').Length > 0;

    protected override void Refresh(StudioController c)
    {
        IsEnabled = !c.Locked;
        chain.Text = c.SelectedTrack is { Rack.IsEmpty: false } track
            ? StudioController.ChainSummary(track.Rack)
            : Loc.L("Без эффектов");
        save.IsEnabled = CanSave(c);
    }
}
