using System;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Controls.Primitives;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
using VallaTix.Database;
using VallaTix.Helpers;
using VallaTix.Services;

namespace VallaTix.Views;

public sealed partial class VolumeDialog : ContentDialog
{
    private static VolumeDialog? _open;
    private readonly VolumeDialogContext _ctx;
    private bool _loading;
    private bool _muted;

    public VolumeDialog(VolumeDialogContext ctx)
    {
        InitializeComponent();
        _ctx = ctx ?? new VolumeDialogContext();
        ApplyLanguage();
        Reload();
    }

    public static void Show(VolumeDialogContext ctx)
    {
        try
        {
            CloseIfOpen();
            var dlg = new VolumeDialog(ctx);
            DialogHelper.Apply(dlg, true);
            // safety net: se o host não expõe XamlRoot, não há como ancorar
            // a caixa — nunca chamar ShowAsync() daí (cairia num XamlRoot
            // ausente ou na janela errada e abriria como página inteira).
            if (dlg.XamlRoot is null) return;
            // tracked so PlayerPage can close it when the window closes —
            // otherwise it stays open/centred on a stale root after the app is hidden.
            _open = dlg;
            dlg.Closed += (s, e) => { if (ReferenceEquals(_open, dlg)) _open = null; };
            dlg.ShowAsync();
        }
        catch
        {
            // dialog might already be open; ignore
        }
    }

    public static void CloseIfOpen()
    {
        try { _open?.Hide(); } catch { }
        _open = null;
    }

    // Shows/updates the "custom volume" badge on the player button.
    public static void UpdateBadge(Border badge, TextBlock text, string? path)
    {
        if (badge is null) return;
        // Imagens nunca têm volume customizado — keyed por URL/título (slideshow)
        // como entry própria seria persistido/limpo na BD.
        if (!string.IsNullOrEmpty(path) && FileHelper.IsImagePath(path)) path = null;
        var has = !string.IsNullOrEmpty(path) && DbHelper.HasCustomVolumeCached(path);
        badge.Visibility = has ? Visibility.Visible : Visibility.Collapsed;
        if (has && text is not null)
            text.Text = Math.Clamp(DbHelper.GetCustomVolumeCached(path!) ?? 0, 0, 125) + "%";
    }

    // ---------- state ----------

    private string? ItemPath => _ctx.ItemPath;
    private bool HasItem => !string.IsNullOrEmpty(ItemPath);
    private bool HasCustom => HasItem && DbHelper.HasCustomVolumeCached(ItemPath!);

    private void ApplyLanguage()
    {
        Title = "VolumeDialogTitle".GetLocalized("Volume");
        MediaLabel.Text = "VolumeGlobalLabel".GetLocalized("Volume");
        CustomLabel.Text = "VolumeCustomLabel".GetLocalized("Custom");
        UseOwnSwitch.Header = "VolumeUseOwnSwitch".GetLocalized("Use own volume for this item");
        WindowsLabel.Text = "VolumeWindowsLabel".GetLocalized("Windows");
        MasterNote.Text = "VolumeMasterNote".GetLocalized("The Windows volume multiplies everything on this device.");
    }

    private void Reload()
    {
        _loading = true;
        try
        {
            MediaTitle.Text = string.IsNullOrWhiteSpace(_ctx.ItemTitle)
                ? "VolumeNoItem".GetLocalized("No item")
                : _ctx.ItemTitle!;

            var isWeb = WebMediaResolver.IsWebUrl(ItemPath);
            int webCap = 100;
            int app = (int)MusicPlayerService.Current.Volume; // shared global app volume
            var custom = HasCustom;

            // Slider de cima (Global): edita SEMPRE o volume global. Nunca mostra nem
            // mexe com o custom — para ninguém confundir o global com o custom do item.
            AppSlider.Maximum = (!custom && isWeb) ? webCap : 125;
            AppSlider.Value = Math.Clamp(app, 0, (int)AppSlider.Maximum);
            AppPercent.Text = Format(AppSlider.Value);

            // Slider de baixo (Custom): o volume do item em si. Só editável enquanto
            // "Use own" está ligado. Web ⇒ teto 100 + inicia em min(global, 100) (sem boost).
            int itemVol = custom
                ? Math.Clamp(DbHelper.GetCustomVolumeCached(ItemPath!) ?? app, 0, 125)
                : app;
            ItemSlider.Maximum = isWeb ? webCap : 125;
            ItemSlider.Value = Math.Min(itemVol, (int)ItemSlider.Maximum);
            ItemPercent.Text = Format(ItemSlider.Value);

            UseOwnSwitch.IsOn = custom;
            UseOwnSwitch.IsEnabled = HasItem;
            AppSlider.IsEnabled = !custom;            // Global bloqueado quando há custom
            ItemSlider.IsEnabled = custom && HasItem; // Custom só com "Use own" ligado

            // Windows master (shared by every app, not only Prisarix Player).
            if (AudioSessionInterop.TryGetMasterVolume(out var pinned, out _))
            {
                WindowsSlider.Value = Math.Round(pinned * 100);
                WindowsSlider.IsEnabled = true;
            }
            else
            {
                WindowsSlider.IsEnabled = false;
            }
            WindowsPercent.Text = Format(WindowsSlider.Value);

            _muted = _ctx.IsMuted?.Invoke() ?? false;
            RefreshMute();
        }
        finally
        {
            _loading = false;
        }
    }

    private static string Format(double v) => ((int)Math.Round(v)) + "%";

    // ---------- events ----------

    private void WindowsSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_loading) return;
        WindowsPercent.Text = Format(e.NewValue);
        AudioSessionInterop.TrySetMasterVolume((float)(e.NewValue / 100.0));
    }

    private void AppSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_loading) return;
        AppPercent.Text = Format(e.NewValue);

        // mudou o volume (>0) com mute ligado ⇒ desmuta automaticamente
        if (e.NewValue > 0 && (_ctx.IsMuted?.Invoke() ?? false))
            _ctx.SetMuted?.Invoke(false);

        // Slider de cima = GLOBAL. Nunca toca no custom do item.
        MusicPlayerService.Current.ApplySharedVolumeFromOtherSurface((int)Math.Round(e.NewValue));

        // se não há custom, mantém o de baixo (Custom) em sincronia com o global
        // (é o valor que vigora) — só reflete, sem criar nada na BD.
        if (!HasCustom)
        {
            _loading = true;
            ItemSlider.Value = e.NewValue;
            ItemPercent.Text = Format(e.NewValue);
            _loading = false;
        }

        _ctx.OnChanged?.Invoke();
    }

    private void ItemSlider_ValueChanged(object sender, RangeBaseValueChangedEventArgs e)
    {
        if (_loading) return;
        ItemPercent.Text = Format(e.NewValue);

        // mudou o volume (>0) com mute ligado ⇒ desmuta automaticamente (global, em cima)
        if (e.NewValue > 0 && (_ctx.IsMuted?.Invoke() ?? false))
            _ctx.SetMuted?.Invoke(false);

        // Slider de baixo = CUSTOM do item (só quando "Use own" está ligado).
        if (HasCustom)
        {
            DbHelper.SetCustomVolume(ItemPath!, (int)Math.Round(e.NewValue));
            _ctx.OnChanged?.Invoke();
        }
    }

    private void UseOwnSwitch_Toggled(object sender, Microsoft.UI.Xaml.RoutedEventArgs e)
    {
        if (_loading || !HasItem) return;
        if (UseOwnSwitch.IsOn)
        {
            var baseVol = (int)Math.Round(MusicPlayerService.Current.Volume); // start from global
            if (WebMediaResolver.IsWebUrl(ItemPath)) baseVol = Math.Min(baseVol, 100);
            DbHelper.SetCustomVolume(ItemPath!, baseVol);
        }
        else
        {
            DbHelper.RemoveCustomVolume(ItemPath!);
        }
        _ctx.OnChanged?.Invoke();
        Reload(); // re-layout the per-maximum sliders with the new state
    }

    private void MuteButton_Tapped(object sender, TappedRoutedEventArgs e)
    {
        if (_ctx.ToggleMute is null && _ctx.SetMuted is null) return;
        if (_ctx.ToggleMute is not null)
            _ctx.ToggleMute();
        else
            _ctx.SetMuted!(!_muted);
        _muted = !_muted;
        RefreshMute();
    }

    private void RefreshMute()
    {
        MuteIcon.Glyph = _muted ? "\uE74F" : "\uE767"; // Mute / Volume
        MuteText.Text = _muted
            ? "VolumeUnmuteButton".GetLocalized("Unmute")
            : "VolumeMuteButton".GetLocalized("Mute");

        MuteButton.Background = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xFF, 0x1B, 0x21, 0x36));
        MuteButton.BorderBrush = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0x99, 0xE0, 0x24, 0x7C));
        MuteText.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x9C, 0xC4));
        MuteIcon.Foreground = new SolidColorBrush(
            Windows.UI.Color.FromArgb(0xFF, 0xFF, 0x9C, 0xC4));
    }
}
