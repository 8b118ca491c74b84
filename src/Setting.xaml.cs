/*
 * Shows the application's stored settings in a window and writes each change back to
 * Settings.Default, usually calling Save as soon as the change is made. Hotkey, mouse gesture,
 * window size, background color and backup actions are also passed to the main window, which
 * applies them. The URL auto-detect button runs a temporary batch script that browses DNS-SD for
 * "_remo._tcp" services for about two seconds, writes the output to a temp file, and copies the
 * first "Remo-" entry into the URL box. The shared isLoadingSettings flag makes the change
 * handlers return early while code fills the controls, so loading values does not save them again.
 */
using N_Remo.Properties;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;

namespace N_Remo
{
    /// <summary>
    /// Setting.xaml の相互作用ロジック
    /// </summary>
    public partial class Setting : Window
    {
        /// <summary>
        /// The main window passed to the constructor; hotkey, mouse gesture, window size and backup
        /// actions are sent to it.
        /// </summary>
        private readonly MainWindow mainWindow;
        /// <summary>
        /// True only while code is copying stored values into controls; the Checked, Unchecked and
        /// Changed handlers return early while it is set.
        /// </summary>
        private bool isLoadingSettings;

        public Setting(MainWindow mainWindow)
        {
            // Must run before any control is touched, because the controls only exist after it has
            // built them.
            InitializeComponent();
            this.mainWindow = mainWindow;
            // The try/finally clears the loading flag even if filling a control throws, so later
            // user edits are not ignored.
            try
            {
                isLoadingSettings = true;
                InitializeHotkeySettings();
                TextBoxURL1.Text = Settings.Default.URL1;
                TextBoxWidth.Text = Settings.Default.MainWindowWidth.ToString();
                TextBoxHeight.Text = Settings.Default.MainWindowHeight.ToString();
                CheckBoxCloseToTray.IsChecked = Settings.Default.CloseToTray;
                CheckBoxCloseAfterButtonClick.IsChecked = Settings.Default.CloseAfterButtonClick;
                CheckBoxMouseGestureEnabled.IsChecked = Settings.Default.MouseGestureEnabled;
                ComboBoxMouseCorner.SelectedValue = Settings.Default.MouseGestureCorner;
                ComboBoxMouseGesture.SelectedValue = Settings.Default.MouseGestureAction;
            }
            finally
            {
                isLoadingSettings = false;
            }
        }

        private void CheckBoxCloseAfterButtonClick_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoadingSettings)
            {
                return;
            }

            Settings.Default.CloseAfterButtonClick = CheckBoxCloseAfterButtonClick.IsChecked ?? false;
            Settings.Default.Save();
        }

        /// <summary>
        /// Copies the stored values into the close-after-click checkbox and the mouse gesture
        /// controls again when the window is shown.
        /// </summary>
        private void Setting_Loaded(object sender, RoutedEventArgs e)
        {
            try
            {
                isLoadingSettings = true;
                CheckBoxCloseAfterButtonClick.IsChecked = Settings.Default.CloseAfterButtonClick;
            }
            finally
            {
                isLoadingSettings = false;
            }

            CheckBoxMouseGestureEnabled.IsChecked = Settings.Default.MouseGestureEnabled;
            ComboBoxMouseCorner.SelectedValue = Settings.Default.MouseGestureCorner;
            ComboBoxMouseGesture.SelectedValue = Settings.Default.MouseGestureAction;
        }

        /// <summary>
        /// Each modifier is its own bit, so the flags can be combined with | and tested with &amp;,
        /// and the combined value is stored in HotkeyModifiers as an int.
        /// </summary>
        private const uint ModAlt = 0x0001;
        private const uint ModControl = 0x0002;
        private const uint ModShift = 0x0004;
        private const uint ModWin = 0x0008;

        /// <summary>
        /// Builds readable hotkey text, always listing modifiers in the order Ctrl, Alt, Shift,
        /// Win. Example: modifiers 0x0006 and Key.N give "Ctrl + Shift + N".
        /// </summary>
        private string GetHotkeyText(uint modifiers, Key key)
        {
            List<string> parts = new List<string>();

            if ((modifiers & ModControl) != 0) parts.Add("Ctrl");
            if ((modifiers & ModAlt) != 0) parts.Add("Alt");
            if ((modifiers & ModShift) != 0) parts.Add("Shift");
            if ((modifiers & ModWin) != 0) parts.Add("Win");

            parts.Add(key.ToString());

            return string.Join(" + ", parts);
        }

        /// <summary>
        /// Turns the hotkey off and saves that when the enable box is unchecked. Otherwise it
        /// builds the modifier mask from the checkboxes and asks the main window to register it.
        /// Settings are saved only after registration succeeds, so a failed combination does not
        /// replace the last working one.
        /// </summary>
        private void ApplyHotkeySettingsImmediately()
        {
            if (CheckBoxHotkeyEnabled.IsChecked != true)
            {
                mainWindow.DisableGlobalHotkey();

                Settings.Default.HotkeyEnabled = false;
                Settings.Default.Save();

                return;
            }

            // With no key selected, nothing is registered or saved.
            if (ComboBoxHotkeyKey.SelectedItem is not Key key)
            {
                return;
            }

            uint modifiers = 0;

            if (CheckBoxHotkeyCtrl.IsChecked == true)
            {
                modifiers |= ModControl;
            }

            if (CheckBoxHotkeyAlt.IsChecked == true)
            {
                modifiers |= ModAlt;
            }

            if (CheckBoxHotkeyShift.IsChecked == true)
            {
                modifiers |= ModShift;
            }

            if (CheckBoxHotkeyWin.IsChecked == true)
            {
                modifiers |= ModWin;
            }

            // A hotkey needs at least one modifier. With none checked, the method returns without
            // changing the registration or the saved settings.
            if (modifiers == 0)
            {
                return;
            }

            // On failure the main window's error text is shown and the method returns before the
            // save below.
            if (!mainWindow.TryApplyGlobalHotkey(modifiers, key, out string errorMessage))
            {
                MessageBox.Show(
                    errorMessage,
                    "ホットキー登録エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                return;
            }

            // Example: Ctrl and Alt with F5 gives a mask of 0x0003, so HotkeyModifiers becomes 3
            // and HotkeyKey becomes "F5".
            Settings.Default.HotkeyEnabled = true;
            Settings.Default.HotkeyModifiers = (int)modifiers;
            Settings.Default.HotkeyKey = key.ToString();
            Settings.Default.Save();
        }

        private void MouseGestureSetting_Changed(object sender, RoutedEventArgs e)
        {
            // Returns while values are being loaded, and also before the window has loaded, since
            // the combo boxes may raise change events while they are being set up.
            if (isLoadingSettings || IsLoaded == false)
            {
                return;
            }

            SaveAndApplyMouseGestureSettings();
        }

        /// <summary>
        /// Empty combo boxes fall back to "BottomRight" and "MoveToCorner". The values are saved
        /// before the main window is told to reload its gesture settings.
        /// </summary>
        private void SaveAndApplyMouseGestureSettings()
        {
            string corner =
                ComboBoxMouseCorner.SelectedValue?.ToString() ?? "BottomRight";

            string action =
                ComboBoxMouseGesture.SelectedValue?.ToString() ?? "MoveToCorner";

            Settings.Default.MouseGestureEnabled =
                CheckBoxMouseGestureEnabled.IsChecked == true;

            Settings.Default.MouseGestureCorner = corner;
            Settings.Default.MouseGestureAction = action;
            Settings.Default.Save();

            mainWindow.ReloadMouseGestureSettings();
        }

        /// <summary>
        /// Offers only letters, top-row digits and F1 to F12 as hotkey keys, then fills the
        /// checkboxes by testing each bit of the stored mask.
        /// </summary>
        private void InitializeHotkeySettings()
        {
            ComboBoxHotkeyKey.ItemsSource = new List<Key>
            {
                Key.A, Key.B, Key.C, Key.D, Key.E,
                Key.F, Key.G, Key.H, Key.I, Key.J,
                Key.K, Key.L, Key.M, Key.N, Key.O,
                Key.P, Key.Q, Key.R, Key.S, Key.T,
                Key.U, Key.V, Key.W, Key.X, Key.Y,
                Key.Z,
                Key.D0, Key.D1, Key.D2, Key.D3, Key.D4,
                Key.D5, Key.D6, Key.D7, Key.D8, Key.D9,
                Key.F1, Key.F2, Key.F3, Key.F4, Key.F5, Key.F6,
                Key.F7, Key.F8, Key.F9, Key.F10, Key.F11, Key.F12
            };

            CheckBoxHotkeyEnabled.IsChecked = Settings.Default.HotkeyEnabled;

            uint modifiers = (uint)Settings.Default.HotkeyModifiers;

            CheckBoxHotkeyCtrl.IsChecked = (modifiers & ModControl) != 0;
            CheckBoxHotkeyAlt.IsChecked = (modifiers & ModAlt) != 0;
            CheckBoxHotkeyShift.IsChecked = (modifiers & ModShift) != 0;
            CheckBoxHotkeyWin.IsChecked = (modifiers & ModWin) != 0;

            // If the stored key name does not parse as a Key, N is selected instead.
            if (Enum.TryParse(Settings.Default.HotkeyKey, out Key key))
            {
                ComboBoxHotkeyKey.SelectedItem = key;
            }
            else
            {
                ComboBoxHotkeyKey.SelectedItem = Key.N;
            }
        }

        /// <summary>
        /// The Checked and Unchecked handlers each save a fixed value, and both return early during
        /// loading.
        /// </summary>
        private void CheckBoxCloseToTray_Checked(object sender, RoutedEventArgs e)
        {
            if (isLoadingSettings)
            {
                return;
            }

            Settings.Default.CloseToTray = true;
            Settings.Default.Save();
        }

        /// <summary>
        /// Shows a busy label and disables the button, runs the DNS-SD browse on a worker thread,
        /// reads the result into the URL box and saves it. The finally block resets the button even
        /// if the search throws.
        /// </summary>
        private async void Button_Click_1(object sender, RoutedEventArgs e)
        {
            Dispatcher.Invoke(() =>
            {
                ButtonUrlAuto.Content = "検索中...";
                ButtonUrlAuto.IsEnabled = false;
            });

            // This path must be the same file the batch script writes through %TMP%.
            // Path.GetTempPath looks at the TMP variable first on Windows, so both point to the
            // same place.
            string tempFilePath = Path.Combine(Path.GetTempPath(), "dns_sd_result.txt");

            try
            {
                // Deletes old results first, so a failed search cannot read entries left over from
                // an earlier run.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                // Run off the UI thread, so the window stays responsive and shows "検索中...".
                await Task.Run(BatCommand);
                // Runs after the await, back on the UI thread, so it can set TextBoxURL1 and show
                // message boxes.
                InstanceNameEdit();

                Settings.Default.URL1 = TextBoxURL1.Text;
                Settings.Default.Save();
            }
            finally
            {
                // The result file is removed in every case, so it never outlives this click.
                if (File.Exists(tempFilePath))
                {
                    File.Delete(tempFilePath);
                }

                ButtonUrlAuto.Content = "自動取得";
                ButtonUrlAuto.IsEnabled = true;
            }
        }

        private void CheckBoxCloseToTray_Unchecked(object sender, RoutedEventArgs e)
        {
            if (isLoadingSettings)
            {
                return;
            }

            Settings.Default.CloseToTray = false;
            Settings.Default.Save();
        }

        /// <summary>
        /// Writes a uniquely named batch file to the temp folder, runs it with no console window,
        /// waits for it to exit and deletes it in finally. The GUID in the name keeps two runs from
        /// overwriting each other's script.
        /// </summary>
        public void BatCommand()
        {
            string batchFilePath = Path.Combine(
                Path.GetTempPath(),
                $"script_{Guid.NewGuid()}.bat");

            // The script starts "dns-sd -B _remo._tcp" in the background with its output sent to
            // the result file, waits two seconds, then force-kills dns-sd.exe. The browse does not
            // end on its own, so it is stopped after that fixed window.
            string batchContent =
                "@echo off\n" +
                "set \"outputFile=%TMP%\\dns_sd_result.txt\"\n" +
                "start /b cmd /c \"dns-sd -B _remo._tcp > \"%outputFile%\"\"\n" +
                "timeout /t 2 /nobreak > nul\n" +
                "taskkill /f /im dns-sd.exe > nul\n" +
                "Yn";

            try
            {
                File.WriteAllText(batchFilePath, batchContent);

                ProcessStartInfo startInfo = new ProcessStartInfo();
                startInfo.FileName = batchFilePath;
                startInfo.UseShellExecute = false;
                startInfo.CreateNoWindow = true;

                using (var process = Process.Start(startInfo))
                {
                    process.WaitForExit();
                }
            }
            finally
            {
                if (File.Exists(batchFilePath))
                {
                    File.Delete(batchFilePath);
                }
            }
        }

        /// <summary>
        /// Reports "search failed" if the result file is missing and "not found" if it has no
        /// "Remo-". Otherwise it copies the text from the first "Remo-" to the end of that line
        /// into the URL box.
        /// </summary>
        public void InstanceNameEdit()
        {
            string filePath = Path.Combine(Path.GetTempPath(), "dns_sd_result.txt");

            if (File.Exists(filePath))
            {
                var txt = File.ReadAllText(filePath);

                if (txt.Contains("Remo-"))
                {
                    int index = txt.IndexOf("Remo-");
                    // Searches for Environment.NewLine ("\r\n" on Windows). If none follows, the
                    // substring runs to the end of the text. Example: "... Remo-abc\r\n..." gives
                    // "Remo-abc".
                    int endIndex = txt.IndexOf(Environment.NewLine, index);
                    if (endIndex < 0)
                    {
                        endIndex = txt.Length;
                    }
                    TextBoxURL1.Text = txt.Substring(index, endIndex - index);
                }
                else
                {
                    System.Windows.MessageBox.Show("ネイチャーリモを見つけることができませんでした");
                }
            }
            else
            {
                System.Windows.MessageBox.Show("検索できませんでした");
            }
        }

        /// <summary>
        /// Trims surrounding whitespace before saving. The auto-detect path saves the box text
        /// without trimming.
        /// </summary>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.URL1 = TextBoxURL1.Text.Trim();
            Settings.Default.Save();

            MessageBox.Show(
                "保存しました。",
                "設定",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Copies the chosen color into a WPF Color, applies it through Owner only when Owner is a
        /// MainWindow, and always saves it as "#AARRGGBB" hex when the dialog is confirmed.
        /// </summary>
        private void BackgroundColorButton_Click(object sender, RoutedEventArgs e)
        {
            using (var dialog = new System.Windows.Forms.ColorDialog())
            {
                dialog.FullOpen = true;
                dialog.AnyColor = true;

                if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
                {
                    return;
                }

                var color = System.Windows.Media.Color.FromArgb(
                    dialog.Color.A,
                    dialog.Color.R,
                    dialog.Color.G,
                    dialog.Color.B);

                MainWindow main = Owner as MainWindow;

                if (main is not null)
                {
                    main.ChangeBackgroundColor(color);
                }

                // Example: A=255, R=16, G=32, B=48 gives "#FF102030".
                string hex = $"#{color.A:X2}{color.R:X2}{color.G:X2}{color.B:X2}";

                Settings.Default.BackgroundColor = hex;
                Settings.Default.Save();
            }
        }

        private void ExportBackupButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog();

            dialog.Filter = "N-Remoバックアップ (*.nremo)|*.nremo|ZIPファイル (*.zip)|*.zip";
            // The suggested file name includes the current time, so repeated exports do not
            // collide by default.
            dialog.FileName = $"N-Remo_Backup_{DateTime.Now:yyyyMMdd_HHmmss}.nremo";

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // Any exception from the export is shown to the user instead of being thrown out of
            // the click handler.
            try
            {
                mainWindow.ExportApplicationBackup(dialog.FileName);

                System.Windows.MessageBox.Show(
                    "データベースと設定をエクスポートしました。",
                    "バックアップ",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "エクスポートに失敗しました。\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        private void ImportBackupButton_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();

            dialog.Filter = "N-Remoバックアップ (*.nremo;*.zip)|*.nremo;*.zip";

            if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK)
            {
                return;
            }

            // Asks for confirmation before the import, because it replaces the current button data
            // and settings.
            var result = System.Windows.MessageBox.Show(
                "現在のボタンデータと設定を置き換えますか？",
                "インポート",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning);

            if (result != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                mainWindow.ImportApplicationBackup(dialog.FileName);

                System.Windows.MessageBox.Show(
                    "データベースと設定をインポートしました。",
                    "インポート",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // After a successful import, the edit window and this window are closed so they no
                // longer show the old values.
                mainWindow.CloseEditWindow();

                this.Close();

                // Queued at ApplicationIdle priority, so it runs after work the dispatcher ranks
                // higher, such as this window closing. It then reloads Settings.Default from
                // storage and reapplies the background color and layout.
                mainWindow.Dispatcher.BeginInvoke(new Action(() =>
                {
                    Settings.Default.Reload();
                    mainWindow.LoadBackgroundColor();
                    mainWindow.UpdateLayout();
                }), DispatcherPriority.ApplicationIdle);
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    "インポートに失敗しました。\n" + ex.Message,
                    "エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Returns both while values are loading and before the window has loaded, so only user
        /// changes after display register or unregister the hotkey.
        /// </summary>
        private void HotkeySetting_Changed(object sender, RoutedEventArgs e)
        {
            if (isLoadingSettings)
            {
                return;
            }

            if (!IsLoaded)
            {
                return;
            }

            ApplyHotkeySettingsImmediately();
        }

        /// <summary>
        /// Fills every general control again from Settings.Default, with the loading flag set so
        /// the Changed handlers do not save the values right back.
        /// </summary>
        private void ReloadSettingControls()
        {
            try
            {
                isLoadingSettings = true;

                TextBoxURL1.Text = Settings.Default.URL1;
                TextBoxWidth.Text = Settings.Default.MainWindowWidth.ToString();
                TextBoxHeight.Text = Settings.Default.MainWindowHeight.ToString();
                CheckBoxCloseToTray.IsChecked = Settings.Default.CloseToTray;
                CheckBoxCloseAfterButtonClick.IsChecked = Settings.Default.CloseAfterButtonClick;
                CheckBoxMouseGestureEnabled.IsChecked = Settings.Default.MouseGestureEnabled;
                ComboBoxMouseCorner.SelectedValue = Settings.Default.MouseGestureCorner;
                ComboBoxMouseGesture.SelectedValue = Settings.Default.MouseGestureAction;
            }
            finally
            {
                isLoadingSettings = false;
            }
        }

        /// <summary>
        /// Checks that both fields are numbers before checking ranges, so a non-numeric height is
        /// reported before an out-of-range width. Both ranges are inclusive: width 300–10000 and
        /// height 200–10000, so 250 is rejected and 300 is accepted.
        /// </summary>
        private void ApplyWindowSizeButton_Click(object sender, RoutedEventArgs e)
        {
            if (!double.TryParse(TextBoxWidth.Text, out double width))
            {
                MessageBox.Show(
                    "Widthには数値を入力してください。",
                    "入力エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TextBoxWidth.Focus();
                return;
            }

            if (!double.TryParse(TextBoxHeight.Text, out double height))
            {
                MessageBox.Show(
                    "Heightには数値を入力してください。",
                    "入力エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);

                TextBoxHeight.Focus();
                return;
            }

            if (width < 300 || width > 10000)
            {
                MessageBox.Show("Widthは300～10000の範囲で入力してください。");
                TextBoxWidth.Focus();
                return;
            }

            if (height < 200 || height > 10000)
            {
                MessageBox.Show("Heightは200～10000の範囲で入力してください。");
                TextBoxHeight.Focus();
                return;
            }

            // The main window is resized before the new size is saved, so only values that passed
            // every check are stored.
            mainWindow.ChangeWindowSize(width, height);

            Settings.Default.MainWindowWidth = width;
            Settings.Default.MainWindowHeight = height;
            Settings.Default.Save();

            MessageBox.Show(
                "ウィンドウサイズを反映して保存しました。",
                "設定",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        /// <summary>
        /// Saves the current check state directly. A Click event comes from the user or a click
        /// action, not from setting IsChecked in code, so this handler needs no loading check.
        /// </summary>
        private void CheckBoxCloseToTray_Click(object sender, RoutedEventArgs e)
        {
            Settings.Default.CloseToTray = CheckBoxCloseToTray.IsChecked ?? false;
            Settings.Default.Save();
        }
    }
}
