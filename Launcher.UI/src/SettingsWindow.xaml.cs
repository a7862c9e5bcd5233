/*
 * Loads the launcher's preferences and the game client's settings into the dialog's controls, then
 * writes the chosen values back when the user saves. The constructor fills the launcher controls
 * and then calls InitializeGameSettings, which reads the game settings and keeps an independent
 * copy as the baseline. The opt-in checkbox decides whether the three game tabs are enabled, and
 * whether saving touches the game settings at all. On save, CaptureGameSettings copies the
 * baseline and overlays the control values. The game settings are written only when that result
 * differs from the baseline. The caller reads DelaySeconds, RenderNoFocus and UiPreset once
 * DialogResult is true.
 */
using System.Windows;
using System.Windows.Input;
using Launcher.Game;
using Launcher.UI.Services;
using System.Windows.Controls;

namespace Launcher.UI;

public partial class SettingsWindow : Window
{
    /// <summary>
    /// Root passed to GameClientSettingsStore for both loading and saving; a null argument becomes
    /// an empty string.
    /// </summary>
    private readonly string _gameClientRoot;
    /// <summary>
    /// Baseline the captured settings are compared against; null when loading failed, which makes
    /// save skip the game settings entirely.
    /// </summary>
    private GameClientSettings? _originalGameSettings;
    /// <summary>
    /// Set only by InitializeGameSettings; while false the game tabs stay disabled whatever the
    /// opt-in checkbox says.
    /// </summary>
    private bool _gameSettingsAvailable;
    /// <summary>
    /// These three results change only in the constructor and in SaveButton_Click, so after Cancel
    /// they still hold the constructor's values.
    /// </summary>
    public int DelaySeconds { get; private set; }
    public bool RenderNoFocus { get; private set; }
    public LauncherUiPreset UiPreset { get; private set; }

    public SettingsWindow(int delaySeconds, bool renderNoFocus, LauncherUiPreset uiPreset, string gameClientRoot)
    {
        InitializeComponent();
        // Deferred to SourceInitialized so the helper runs once the native window exists.
        SourceInitialized += (_, _) => WindowCornerHelper.Apply(this);
        _gameClientRoot = gameClientRoot ?? "";
        // Keeps the value inside the combo's 1–5 items, e.g. 0 becomes 1 and 9 becomes 5.
        DelaySeconds = Math.Clamp(delaySeconds, 1, 5);
        RenderNoFocus = renderNoFocus;
        UiPreset = uiPreset;

        // SelectedValue is matched against item Tags through SelectedValuePath; a value with no
        // matching item leaves the combo empty.
        DelayComboBox.SelectedValue = DelaySeconds.ToString();
        RenderNoFocusCheckBox.IsChecked = RenderNoFocus;
        // The FPS lists offer exactly the values their stores accept, so a loaded value always
        // has a matching item.
        BackgroundFpsComboBox.SelectedValue = BackgroundFpsPreferenceStore.Load().ToString();
        ActiveFpsComboBox.SelectedValue = ActiveFpsPreferenceStore.Load().ToString();
        
        Preset720Radio.IsChecked = uiPreset == LauncherUiPreset.P720;
        Preset1080Radio.IsChecked = uiPreset == LauncherUiPreset.P1080;
        Preset1440Radio.IsChecked = uiPreset == LauncherUiPreset.P1440;
        // A preset that cannot fit is disabled but may still be checked if it is the current one.
        Preset720Radio.IsEnabled = LauncherUiSettingsStore.CanFit(LauncherUiPreset.P720);
        Preset1080Radio.IsEnabled = LauncherUiSettingsStore.CanFit(LauncherUiPreset.P1080);
        Preset1440Radio.IsEnabled = LauncherUiSettingsStore.CanFit(LauncherUiPreset.P1440);

        // If this checks the box, the Checked handler runs immediately while
        // _gameSettingsAvailable is still false, so it only disables the tabs;
        // InitializeGameSettings then sets the real state.
        ApplyGameSettingsCheckBox.IsChecked = GameSettingsApplyPreferenceStore.Load();
        InitializeGameSettings();
    }

    private void InitializeGameSettings()
    {
        try
        {
            var loaded = GameClientSettingsStore.Load(_gameClientRoot);
            // The baseline is a separate copy, so later captures and comparisons do not share an
            // instance with the loaded object.
            _originalGameSettings = loaded with { };
            _gameSettingsAvailable = true;
            // Controls are filled before the opt-in state is applied, so the tabs are enabled only
            // once they show loaded values.
            PopulateGameSettingsControls(loaded);
            UpdateGameSettingsOptInState();
        }
        catch (Exception ex)
        {
            // Any load failure leaves the game tabs disabled and the error text in place, because
            // UpdateGameSettingsOptInState returns early while unavailable.
            _originalGameSettings = null;
            _gameSettingsAvailable = false;
            UpdateGameSettingsTabsEnabled();
            GameSettingsStatusText.Text = "Игровые настройки недоступны: " + ex.Message;
            GameSettingsStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0xB0, 0x45, 0x30));
        }
    }

    private void PopulateGameSettingsControls(GameClientSettings s)
    {
        // Used only for the fallback item when the current resolution is not a preset.
        var currentText = $"{s.RenderWid} × {s.RenderHei}";
        ResolutionComboBox.Items.Clear();
        string[] presets =
        {
            "1024 × 768", "1152 × 864", "1280 × 720", "1280 × 768", "1280 × 800",
            "1280 × 960", "1280 × 1024", "1360 × 768", "1366 × 768", "1440 × 900",
            "1600 × 900", "1600 × 1200", "1680 × 1050", "1920 × 1080", "1920 × 1200",
            "2048 × 1152", "2560 × 1080", "2560 × 1440", "2560 × 1600", "3440 × 1440",
            "3840 × 1600", "3840 × 2160", "5120 × 1440", "5120 × 2160"
        };
        foreach (var preset in presets)
        {
            ResolutionComboBox.Items.Add(new ComboBoxItem
            {
                Content = preset,
                Tag = preset.Replace(" × ", "x", StringComparison.Ordinal)
            });
        }

        var currentTag = $"{s.RenderWid}x{s.RenderHei}";
        var selected = ResolutionComboBox.Items.OfType<ComboBoxItem>()
            .FirstOrDefault(item => string.Equals(item.Tag?.ToString(), currentTag, StringComparison.OrdinalIgnoreCase));
        // A resolution missing from the presets, e.g. 1700×950, is inserted at the top and marked
        // as current, so saving keeps it unchanged.
        if (selected == null)
        {
            selected = new ComboBoxItem
            {
                Content = currentText + " (текущее)",
                Tag = currentTag
            };
            ResolutionComboBox.Items.Insert(0, selected);
        }
        ResolutionComboBox.SelectedItem = selected;

        // Any nonzero stored value shows as checked, and BoolInt writes back 1, so a stored 2
        // becomes 1 when saved.
        FullScreenCheckBox.IsChecked = s.FullScreen != 0;
        WideScreenCheckBox.IsChecked = s.WideScreen != 0;
        ScaleUiCheckBox.IsChecked = s.ScaleUI != 0;
        HighPolyCheckBox.IsChecked = s.HighPoly != 0;
        VerticalSyncCheckBox.IsChecked = s.VerticalSync != 0;
        // A stored value outside 0–100 shows as is, but ParseRange rejects it on save until it is
        // edited.
        GammaTextBox.Text = s.Gamma.ToString();
        SoundVolumeTextBox.Text = s.SoundVol.ToString();
        MusicVolumeTextBox.Text = s.MusicVol.ToString();

        // These combos select by Tag; a stored level with no item, e.g. 5, leaves the combo empty
        // and saving then fails in ReadComboInt.
        LevelComboBox.SelectedValue = s.Level.ToString();
        SightComboBox.SelectedValue = s.Sight.ToString();
        TextureComboBox.SelectedValue = s.TexDetail.ToString();
        WaterComboBox.SelectedValue = s.WaterEffect.ToString();
        TreeComboBox.SelectedValue = s.TreeDetail.ToString();
        GrassComboBox.SelectedValue = s.GrassDetail.ToString();
        CloudComboBox.SelectedValue = s.CloudDetail.ToString();
        SimpleTerrainCheckBox.IsChecked = s.SimpleTerrain != 0;
        ShadowCheckBox.IsChecked = s.Shadow != 0;
        // ClarityCheckBox is bound to MipMapBias and DynamicLightCheckBox to FullGlow;
        // CaptureGameSettings uses the same pairing.
        ClarityCheckBox.IsChecked = s.MipMapBias != 0;
        DynamicLightCheckBox.IsChecked = s.FullGlow != 0;
        SpaceWarpCheckBox.IsChecked = s.SpaceWarp != 0;
        SunFlareCheckBox.IsChecked = s.SunFlare != 0;
        AdvancedWaterCheckBox.IsChecked = s.AdvancedWaterUD != 0;

        AutoModelSimplifyCheckBox.IsChecked = s.AutoModelSimplify != 0;
        SelectSpecialCheckBox.IsChecked = s.SelectSpecial != 0;
        ExcludeHostCheckBox.IsChecked = s.ExcludeHost != 0;
        SimplifyModeComboBox.SelectedValue = s.SimplifyMode.ToString();
        FightGfxComboBox.SelectedValue = s.FightGFxSet.ToString();
        HidePlayerCastCheckBox.IsChecked = s.HidePlayerCast != 0;
        HideNpcCastCheckBox.IsChecked = s.HideNPCCast != 0;
        HidePlayerAttackCheckBox.IsChecked = s.HidePlayerAttack != 0;
        HideNpcAttackCheckBox.IsChecked = s.HideNPCAttack != 0;
        HidePlayerFlyCheckBox.IsChecked = s.HidePlayerFly != 0;
        HideNpcFlyCheckBox.IsChecked = s.HideNPCFly != 0;
        HidePlayerHitCheckBox.IsChecked = s.HidePlayerHit != 0;
        HideNpcHitCheckBox.IsChecked = s.HideNPCHit != 0;
        HidePlayerStateCheckBox.IsChecked = s.HidePlayerState != 0;
        HideNpcStateCheckBox.IsChecked = s.HideNPCState != 0;
    }

    /// <summary>
    /// Wired to both Checked and Unchecked in the markup.
    /// </summary>
    private void ApplyGameSettingsCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        UpdateGameSettingsOptInState();
    }

    private void UpdateGameSettingsOptInState()
    {
        // Tabs are updated first, even when settings are unavailable; the status text is left
        // alone then, so the load error stays visible.
        UpdateGameSettingsTabsEnabled();
        if (!_gameSettingsAvailable) return;

        if (ApplyGameSettingsCheckBox.IsChecked == true)
        {
            GameSettingsStatusText.Text = "Настройки игры будут применяться лаунчером при сохранении.";
            GameSettingsStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x70, 0x84, 0x49));
        }
        else
        {
            GameSettingsStatusText.Text = "Игровые настройки не изменяются лаунчером. systemsettings.ini останется без изменений.";
            GameSettingsStatusText.Foreground = new System.Windows.Media.SolidColorBrush(
                System.Windows.Media.Color.FromRgb(0x8E, 0x6A, 0x44));
        }
    }

    private void UpdateGameSettingsTabsEnabled()
    {
        var enabled = _gameSettingsAvailable && ApplyGameSettingsCheckBox.IsChecked == true;
        GameTabItem.IsEnabled = enabled;
        GraphicsTabItem.IsEnabled = enabled;
        OptimizationTabItem.IsEnabled = enabled;
    }

    /// <summary>
    /// Builds the settings to save from a copy of the baseline, so fields the dialog does not show
    /// keep their loaded values. Invalid input throws InvalidOperationException, whose message the
    /// save handler shows to the user.
    /// </summary>
    private GameClientSettings CaptureGameSettings()
    {
        if (_originalGameSettings == null)
            throw new InvalidOperationException("Исходные игровые настройки не загружены.");

        var result = _originalGameSettings with { };

        if (ResolutionComboBox.SelectedItem is not ComboBoxItem selectedResolution)
            throw new InvalidOperationException("Выберите разрешение игры.");

        // A Tag such as "1920x1080" splits into "1920" and "1080"; anything else fails the checks
        // below.
        var parts = (selectedResolution.Tag?.ToString() ?? "")
            .Split('x', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        if (parts.Length != 2 || !int.TryParse(parts[0], out var width) || !int.TryParse(parts[1], out var height))
            throw new InvalidOperationException("Некорректное разрешение игры.");

        result.RenderWid = width;
        result.RenderHei = height;
        result.FullScreen = BoolInt(FullScreenCheckBox.IsChecked);
        result.WideScreen = BoolInt(WideScreenCheckBox.IsChecked);
        result.ScaleUI = BoolInt(ScaleUiCheckBox.IsChecked);
        result.HighPoly = BoolInt(HighPolyCheckBox.IsChecked);
        result.VerticalSync = BoolInt(VerticalSyncCheckBox.IsChecked);
        // Bounds are inclusive, so 0 and 100 are accepted.
        result.Gamma = ParseRange(GammaTextBox, "Яркость", 0, 100);
        result.SoundVol = ParseRange(SoundVolumeTextBox, "Громкость эффектов", 0, 100);
        result.MusicVol = ParseRange(MusicVolumeTextBox, "Громкость музыки", 0, 100);

        result.Level = ReadComboInt(LevelComboBox, "Общее качество");
        result.Sight = ReadComboInt(SightComboBox, "Дистанция");
        result.TexDetail = ReadComboInt(TextureComboBox, "Текстуры");
        result.WaterEffect = ReadComboInt(WaterComboBox, "Вода");
        result.TreeDetail = ReadComboInt(TreeComboBox, "Деревья");
        result.GrassDetail = ReadComboInt(GrassComboBox, "Растения");
        result.CloudDetail = ReadComboInt(CloudComboBox, "Облака");
        result.SimpleTerrain = BoolInt(SimpleTerrainCheckBox.IsChecked);
        result.Shadow = BoolInt(ShadowCheckBox.IsChecked);
        result.MipMapBias = BoolInt(ClarityCheckBox.IsChecked);
        result.FullGlow = BoolInt(DynamicLightCheckBox.IsChecked);
        result.SpaceWarp = BoolInt(SpaceWarpCheckBox.IsChecked);
        result.SunFlare = BoolInt(SunFlareCheckBox.IsChecked);
        result.AdvancedWaterUD = BoolInt(AdvancedWaterCheckBox.IsChecked);

        result.AutoModelSimplify = BoolInt(AutoModelSimplifyCheckBox.IsChecked);
        result.SelectSpecial = BoolInt(SelectSpecialCheckBox.IsChecked);
        result.ExcludeHost = BoolInt(ExcludeHostCheckBox.IsChecked);
        result.SimplifyMode = ReadComboInt(SimplifyModeComboBox, "Режим упрощения");
        result.FightGFxSet = ReadComboInt(FightGfxComboBox, "Оптимизация эффектов");
        result.HidePlayerCast = BoolInt(HidePlayerCastCheckBox.IsChecked);
        result.HideNPCCast = BoolInt(HideNpcCastCheckBox.IsChecked);
        result.HidePlayerAttack = BoolInt(HidePlayerAttackCheckBox.IsChecked);
        result.HideNPCAttack = BoolInt(HideNpcAttackCheckBox.IsChecked);
        result.HidePlayerFly = BoolInt(HidePlayerFlyCheckBox.IsChecked);
        result.HideNPCFly = BoolInt(HideNpcFlyCheckBox.IsChecked);
        result.HidePlayerHit = BoolInt(HidePlayerHitCheckBox.IsChecked);
        result.HideNPCHit = BoolInt(HideNpcHitCheckBox.IsChecked);
        result.HidePlayerState = BoolInt(HidePlayerStateCheckBox.IsChecked);
        result.HideNPCState = BoolInt(HideNpcStateCheckBox.IsChecked);

        return result;
    }

    /// <summary>
    /// Launcher preferences are persisted before the game settings are captured, so a capture error
    /// still leaves the FPS and opt-in preferences saved. DialogResult is not set in that case, and
    /// the dialog stays open.
    /// </summary>
    private void SaveButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // With no selection or a non-numeric Tag, the previous DelaySeconds is kept.
            if (DelayComboBox.SelectedItem is ComboBoxItem item &&
                int.TryParse(item.Tag?.ToString(), out var selectedDelaySeconds))
            {
                DelaySeconds = Math.Clamp(selectedDelaySeconds, 1, 5);
            }

            RenderNoFocus = RenderNoFocusCheckBox.IsChecked == true;
            ActiveFpsPreferenceStore.Save(ReadComboInt(ActiveFpsComboBox, "FPS активного окна"));
            BackgroundFpsPreferenceStore.Save(ReadComboInt(BackgroundFpsComboBox, "Фоновый FPS"));
            // 1440 takes precedence, then 1080; 720 is also the result when no radio is checked.
            UiPreset = Preset1440Radio.IsChecked == true ? LauncherUiPreset.P1440
                : Preset1080Radio.IsChecked == true ? LauncherUiPreset.P1080 : LauncherUiPreset.P720;
            var applyGameSettings = ApplyGameSettingsCheckBox.IsChecked == true;
            GameSettingsApplyPreferenceStore.Save(applyGameSettings);

            if (applyGameSettings && _originalGameSettings != null)
            {
                var captured = CaptureGameSettings();
                // Record equality compares values, so an unchanged form writes nothing and creates
                // no backup.
                if (captured != _originalGameSettings)
                {
                    // The store returns the backup's path; only its file name is shown.
                    var gameBackup = GameClientSettingsStore.Save(_gameClientRoot, captured);
                    // The saved values become the new baseline for any later comparison.
                    _originalGameSettings = captured with { };
                    GameSettingsStatusText.Text = "Игровые настройки сохранены. Резервная копия: " + System.IO.Path.GetFileName(gameBackup);
                }
            }

            DialogResult = true;
        }
        catch (Exception ex)
        {
            // Any failure keeps the dialog open with the error shown.
            WelrirelMessageBox.Show(
                this,
                "Не удалось сохранить настройки: " + ex.Message,
                "Настройки",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Tries SelectedValue first (the Tag, via SelectedValuePath), then the selected item's Tag
    /// directly; title appears only in the error message.
    /// </summary>
    private static int ReadComboInt(ComboBox comboBox, string title)
    {
        if (comboBox.SelectedValue != null && int.TryParse(comboBox.SelectedValue.ToString(), out var fromValue))
            return fromValue;
        if (comboBox.SelectedItem is ComboBoxItem item && int.TryParse(item.Tag?.ToString(), out var fromTag))
            return fromTag;
        throw new InvalidOperationException("Не выбрано значение «" + title + "».");
    }

    private static int ParseRange(TextBox textBox, string title, int min, int max)
    {
        // Surrounding spaces are trimmed, so " 75 " gives 75, while "" or "101" throws.
        if (!int.TryParse(textBox.Text.Trim(), out var value) || value < min || value > max)
            throw new InvalidOperationException($"«{title}» должно быть числом от {min} до {max}.");
        return value;
    }

    private static int BoolInt(bool? value)
    {
        // An unchecked or indeterminate (null) box maps to 0.
        return value == true ? 1 : 0;
    }

    private void CancelButton_Click(object sender, RoutedEventArgs e)
    {
        // Closes without saving; the result properties keep their constructor values.
        DialogResult = false;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private void TitleBar_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove requires the left button to be down, hence the check.
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

}
