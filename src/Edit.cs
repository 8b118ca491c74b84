/*
 * Provides an editor window for the remote-control buttons that live on the MainWindow. A DataGrid
 * is bound to an ObservableCollection of ButtonSetting rows, loaded from ButtonDatabase and
 * ordered by ZIndex. Selecting a row fills the side fields, and TextBoxNo then names the target.
 * Most handlers look up the live Button by that name through MainWindow, change it, and persist at
 * once with SaveButtonSetting. MainWindow's ButtonStateChanged event swaps rows in place. The
 * isUpdatingEditor flag keeps writes made by code from being treated as user edits. The window
 * also builds desktop shortcuts that launch the executable with --send, and fetches IR text from
 * the configured URL.
 */
using N_Remo.Properties;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;

namespace N_Remo;

public partial class Edit : Window
{
    /// <summary>
    /// The window that holds the live buttons; every change made here reaches a button only by
    /// passing its name to this object.
    /// </summary>
    private readonly MainWindow mainWindow;

    /// <summary>
    /// Name of the row last loaded into the side fields; set on selection, on add and by
    /// SetButtonName.
    /// </summary>
    private string currentButtonName = "";

    /// <summary>
    /// Rows shown in DataGridButtons. Rows are replaced by index rather than removed and re-added,
    /// so a row keeps its place in the grid.
    /// </summary>
    private readonly ObservableCollection<ButtonSetting> buttonSettings = new ObservableCollection<ButtonSetting>();

    /// <summary>
    /// True while code is writing to the grid selection or the side fields. SelectionChanged,
    /// TextChanged, LostKeyboardFocus and the visibility check box all skip their work while it is
    /// set, so filling a field does not write back to a button. Every setter resets it in a finally
    /// block.
    /// </summary>
    private bool isUpdatingEditor;

    public Edit(MainWindow mainWindow)
    {
        // The grid is bound to the empty collection here and filled later in Edit_Loaded. The
        // ButtonStateChanged subscription is removed again when the window closes.
        InitializeComponent();
        this.mainWindow = mainWindow;
        Loaded += Edit_Loaded;
        DataGridButtons.ItemsSource = buttonSettings;
        mainWindow.ButtonStateChanged += MainWindow_ButtonStateChanged;
    }

    private void AddButton_Click(object sender, RoutedEventArgs e)
    {
        // If a row of that name is already listed (compared without case), that row is reused so
        // the grid never shows the same button twice.
        ButtonSetting createdSetting = mainWindow.AddNewButton();
        ButtonSetting buttonSetting = buttonSettings.FirstOrDefault((ButtonSetting x) => string.Equals(x.Name, createdSetting.Name, StringComparison.OrdinalIgnoreCase));
        if (buttonSetting == null)
        {
            buttonSetting = createdSetting;
            buttonSettings.Add(buttonSetting);
        }
        try
        {
            // The fields are filled directly under the guard, so SelectionChanged does not refill
            // them. UpdateFontWeightToggle is not called on this path.
            isUpdatingEditor = true;
            DataGridButtons.SelectedItem = buttonSetting;
            TextBoxNo.Text = buttonSetting.Name;
            TextBoxButtonName.Text = buttonSetting.NameContent;
            TextBoxIR.Text = buttonSetting.Data1;
            CheckBoxVisible.IsChecked = buttonSetting.IsVisible;
            currentButtonName = buttonSetting.Name;
        }
        finally
        {
            isUpdatingEditor = false;
        }
        DataGridButtons.ScrollIntoView(buttonSetting);
        DataGridButtons.Focus();
    }

    private void DeleteButton_Click(object sender, RoutedEventArgs e)
    {
        if (!(DataGridButtons.SelectedItem is ButtonSetting buttonSetting))
        {
            MessageBox.Show("削除するボタンを選択してください。");
            return;
        }
        if (MessageBox.Show(buttonSetting.Name + "を削除しますか？\n赤外線情報も削除されます。", "ボタンの削除", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
        {
            return;
        }
        // The row is removed only after the main window reports that the button was deleted, so a
        // failed delete leaves the grid and the window in step.
        if (!mainWindow.DeleteButton(buttonSetting.Name))
        {
            MessageBox.Show("ボタンを削除できませんでした。");
            return;
        }
        buttonSettings.Remove(buttonSetting);
        // Only the three text fields are cleared; the visibility check box keeps its last state.
        TextBoxNo.Clear();
        TextBoxButtonName.Clear();
        TextBoxIR.Clear();
    }

    private void DecreaseHeightButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        // Height is NaN when the button is sized automatically, so the rendered ActualHeight is
        // used as the base. For example, an auto button drawn 32 high becomes 22 after a normal
        // step.
        double currentHeight = (double.IsNaN(targetButton.Height) ? targetButton.ActualHeight : targetButton.Height);
        // The height is clamped at 10: a height of 15 minus a step of 10 gives 10, not 5.
        targetButton.Height = Math.Max(10.0, currentHeight - changeAmount);
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void IncreaseHeightButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        double currentHeight = (double.IsNaN(targetButton.Height) ? targetButton.ActualHeight : targetButton.Height);
        // Growing has no upper limit.
        targetButton.Height = currentHeight + changeAmount;
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void DecreaseWidthButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        double currentWidth = (double.IsNaN(targetButton.Width) ? targetButton.ActualWidth : targetButton.Width);
        // Same floor of 10 as the height: width 18 minus 10 gives 10.
        targetButton.Width = Math.Max(10.0, currentWidth - changeAmount);
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void IncreaseWidthButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        double currentWidth = (double.IsNaN(targetButton.Width) ? targetButton.ActualWidth : targetButton.Width);
        targetButton.Width = currentWidth + changeAmount;
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void MoveDownButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        // Canvas.GetTop returns NaN when Top was never set on the button, and that case is treated
        // as 0.
        double currentTop = Canvas.GetTop(targetButton);
        if (double.IsNaN(currentTop))
        {
            currentTop = 0.0;
        }
        // Moving down or right has no upper clamp, so a button can be pushed past the visible
        // canvas.
        Canvas.SetTop(targetButton, currentTop + changeAmount);
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void MoveUpButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        double currentTop = Canvas.GetTop(targetButton);
        if (double.IsNaN(currentTop))
        {
            currentTop = 0.0;
        }
        // Moving up stops at 0: a top of 4 with a step of 10 ends at 0.
        Canvas.SetTop(targetButton, Math.Max(0.0, currentTop - changeAmount));
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void MoveRightButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        double currentLeft = Canvas.GetLeft(targetButton);
        if (double.IsNaN(currentLeft))
        {
            currentLeft = 0.0;
        }
        Canvas.SetLeft(targetButton, currentLeft + changeAmount);
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void MoveLeftButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }
        double changeAmount = GetChangeAmount();
        double currentLeft = Canvas.GetLeft(targetButton);
        if (double.IsNaN(currentLeft))
        {
            currentLeft = 0.0;
        }
        // Left is clamped at 0 in the same way as Top.
        Canvas.SetLeft(targetButton, Math.Max(0.0, currentLeft - changeAmount));
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    /// <summary>
    /// Step size for every move and resize handler, read at click time: 1 while Shift is held,
    /// otherwise 10.
    /// </summary>
    private double GetChangeAmount()
    {
        return ((Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift) ? 1 : 10;
    }

    protected override void OnClosed(EventArgs e)
    {
        // Detaching keeps the main window from calling into, or holding on to, this closed window
        // through its event.
        mainWindow.ButtonStateChanged -= MainWindow_ButtonStateChanged;
        base.OnClosed(e);
    }

    private void DataGridButtons_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs e)
    {
        // Cancelled edits are ignored; only committed cell edits are applied.
        if (e.EditAction != DataGridEditAction.Commit)
        {
            return;
        }
        object item = e.Row.Item;
        ButtonSetting setting = item as ButtonSetting;
        if (setting == null)
        {
            return;
        }
        // CellEditEnding runs before the binding writes the new cell value to the row object.
        // Queueing the work at Background priority lets that write happen first, so the setting
        // applied is the edited one.
        Dispatcher.BeginInvoke(new Action(delegate
        {
            try
            {
                // Pushes the row's values to the live button and stores them. On an exception the
                // row is reloaded from the main window by RefreshDataGridRow, so the grid shows
                // what the button really has.
                mainWindow.ApplyAndSaveButtonSetting(setting);
                if (DataGridButtons.SelectedItem is ButtonSetting buttonSetting)
                {
                    // The guard is not set here, so writing TextBoxButtonName raises TextChanged,
                    // which also copies the text onto the live button. TextBoxIR is left as it is.
                    TextBoxNo.Text = buttonSetting.Name;
                    TextBoxButtonName.Text = buttonSetting.NameContent;
                    CheckBoxVisible.IsChecked = buttonSetting.IsVisible;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("編集内容を反映できませんでした。\n" + ex.Message, "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
                RefreshDataGridRow(setting.Name);
            }
        }), DispatcherPriority.Background);
    }

    /// <summary>
    /// Runs when the main window reports a change to a named button. If the main window throws
    /// while reading that button, for example for a name it no longer has, the event is ignored.
    /// </summary>
    private void MainWindow_ButtonStateChanged(string buttonName)
    {
        ButtonSetting freshSetting;
        try
        {
            freshSetting = mainWindow.GetButtonSetting(buttonName);
        }
        catch
        {
            return;
        }
        // Buttons that are not yet listed are appended; otherwise the row is replaced at the same
        // index.
        ButtonSetting existingSetting = buttonSettings.FirstOrDefault((ButtonSetting x) => string.Equals(x.Name, buttonName, StringComparison.OrdinalIgnoreCase));
        if (existingSetting == null)
        {
            buttonSettings.Add(freshSetting);
            return;
        }
        int index = buttonSettings.IndexOf(existingSetting);
        bool wasSelected = DataGridButtons.SelectedItem == existingSetting;
        try
        {
            isUpdatingEditor = true;
            // Replacing the item drops the grid's selection of the old object, so it is selected
            // again below and the side fields, IR text included, are refilled under the guard.
            buttonSettings[index] = freshSetting;
            if (wasSelected)
            {
                DataGridButtons.SelectedItem = freshSetting;
                TextBoxNo.Text = freshSetting.Name;
                TextBoxButtonName.Text = freshSetting.NameContent;
                CheckBoxVisible.IsChecked = freshSetting.IsVisible;
                TextBoxIR.Text = freshSetting.Data1;
            }
        }
        finally
        {
            isUpdatingEditor = false;
        }
    }

    /// <summary>
    /// Reloads one row from the main window and does nothing if the button no longer exists. The
    /// name match here is exact and case-sensitive.
    /// </summary>
    private void RefreshDataGridRow(string buttonName)
    {
        if (mainWindow.GetButton(buttonName) == null)
        {
            return;
        }
        ButtonSetting existingSetting = buttonSettings.FirstOrDefault((ButtonSetting item) => item.Name == buttonName);
        ButtonSetting freshSetting = mainWindow.GetButtonSetting(buttonName);
        if (existingSetting == null)
        {
            buttonSettings.Add(freshSetting);
            return;
        }
        int index = buttonSettings.IndexOf(existingSetting);
        bool wasSelected = DataGridButtons.SelectedItem == existingSetting;
        // No guard is set, so selecting the replacement row raises SelectionChanged, which refills
        // the side fields.
        buttonSettings[index] = freshSetting;
        if (wasSelected)
        {
            DataGridButtons.SelectedItem = freshSetting;
        }
    }

    private void ButtonFontWeightToggle_Click(object sender, RoutedEventArgs e)
    {
        string buttonName = TextBoxNo.Text.Trim();
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            MessageBox.Show("編集するボタンが選択されていません。", "確認", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }
        Button button = mainWindow.GetButton(buttonName);
        if (button == null)
        {
            MessageBox.Show("「" + buttonName + "」というボタンはありません。", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        try
        {
            // Compares OpenType weights against Bold (700). Any weight below it becomes Bold and
            // any at or above it becomes Normal: SemiBold (600) turns bold, while ExtraBold (800)
            // turns normal.
            if (button.FontWeight.ToOpenTypeWeight() < FontWeights.Bold.ToOpenTypeWeight())
            {
                button.FontWeight = FontWeights.Bold;
                ButtonFontWeightToggle.Content = "太字 ON";
            }
            else
            {
                button.FontWeight = FontWeights.Normal;
                ButtonFontWeightToggle.Content = "太字 OFF";
            }
            mainWindow.SaveButtonSetting(buttonName);
        }
        catch (Exception ex)
        {
            MessageBox.Show("変更の保存に失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
    /// <summary>
    /// Sets the toggle label from the named button's weight, using the same threshold of 700. A
    /// missing button shows the off label.
    /// </summary>
    private void UpdateFontWeightToggle(string buttonName)
    {
        Button targetButton = mainWindow.GetButton(buttonName);
        if (targetButton == null)
        {
            ButtonFontWeightToggle.Content = "太字：OFF";
            return;
        }
        bool isBold = targetButton.FontWeight.ToOpenTypeWeight() >= FontWeights.Bold.ToOpenTypeWeight();
        ButtonFontWeightToggle.Content = isBold ? "太字：ON" : "太字：OFF";
    }

    /// <summary>
    /// Replaces each character that is invalid in a file name with '_' and trims the result. "A/B"
    /// becomes "A_B", and a name that is empty after trimming falls back to "N-Remo".
    /// </summary>
    private static string MakeValidFileName(string value)
    {
        char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
        foreach (char oldChar in invalidFileNameChars)
        {
            value = value.Replace(oldChar, '_');
        }
        value = value.Trim();
        return string.IsNullOrWhiteSpace(value) ? "N-Remo" : value;
    }

    /// <summary>
    /// Creates the .lnk through the WScript.Shell COM object, bound late by ProgID and driven
    /// through dynamic calls. The shortcut runs the executable with --send and the button name. Its
    /// icon is given as "path,index", the form IconLocation expects. Both COM objects are released
    /// in finally, even if saving fails.
    /// </summary>
    private static void CreateWindowsShortcut(string shortcutPath, string executablePath, string buttonName, string iconPath, int iconIndex)
    {
        Type shellType = Type.GetTypeFromProgID("WScript.Shell");
        if (shellType == null)
        {
            throw new InvalidOperationException("Windows Script Hostを利用できません。");
        }
        object shell = Activator.CreateInstance(shellType);
        if (shell == null)
        {
            throw new InvalidOperationException("WScript.Shellを作成できません。");
        }
        dynamic shortcut = ((dynamic)shell).CreateShortcut(shortcutPath);
        try
        {
            shortcut.TargetPath = executablePath;
            // The name is wrapped in quotes so a name containing spaces arrives as a single
            // argument.
            shortcut.Arguments = "--send \"" + buttonName + "\"";
            shortcut.WorkingDirectory = Path.GetDirectoryName(executablePath);
            shortcut.Description = buttonName + "の赤外線を送信";
            shortcut.IconLocation = $"{iconPath},{iconIndex}";
            shortcut.Save();
        }
        finally
        {
            if (Marshal.IsComObject(shortcut))
            {
                Marshal.FinalReleaseComObject(shortcut);
            }
            if (Marshal.IsComObject(shell))
            {
                Marshal.FinalReleaseComObject(shell);
            }
        }
    }

    /// <summary>
    /// Shell icon picker. The path buffer is both input and output, the index is returned by
    /// reference, and a return value of 0 means the user cancelled.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int PickIconDlg(IntPtr hwndOwner, StringBuilder iconPath, uint iconPathLength, ref int iconIndex);

    /// <summary>
    /// Runs a chain of checks before writing anything. It needs a name, a live button, and a stored
    /// setting with non-empty Data1, read from ButtonDatabase rather than the grid. It also needs
    /// the executable path and a picked icon. Only then is the shortcut written to the desktop.
    /// </summary>
    private void CreateShortcutButton_Click(object sender, RoutedEventArgs e)
    {
        string buttonName = TextBoxNo.Text.Trim();
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            MessageBox.Show("TextBoxNOにボタン名がありません。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        Button button = mainWindow.GetButton(buttonName);
        if (button == null)
        {
            MessageBox.Show("「" + buttonName + "」というボタンはありません。", "入力エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ButtonDatabase buttonDatabase = new ButtonDatabase();
        ButtonSetting buttonSetting = buttonDatabase.Load(buttonName);
        if (buttonSetting == null || string.IsNullOrWhiteSpace(buttonSetting.Data1))
        {
            MessageBox.Show(buttonName + "に赤外線情報がありません。", "設定エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        string executablePath = Process.GetCurrentProcess().MainModule?.FileName ?? "";
        if (string.IsNullOrWhiteSpace(executablePath))
        {
            MessageBox.Show("実行ファイルのパスを取得できません。");
            return;
        }
        // The buffer starts with the executable path, so the picker opens on the application's own
        // icons. Its capacity of 1024 is passed as the buffer length.
        StringBuilder iconPath = new StringBuilder(executablePath, 1024);
        int iconIndex = 0;
        if (PickIconDlg(new WindowInteropHelper(this).Handle, iconPath, (uint)iconPath.Capacity, ref iconIndex) == 0)
        {
            return;
        }
        try
        {
            // The file is named after the button's displayed content and falls back to the button
            // name when the content is null.
            string shortcutFileName = MakeValidFileName(button.Content?.ToString() ?? buttonName);
            string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), shortcutFileName + ".lnk");
            CreateWindowsShortcut(shortcutPath, executablePath, buttonName, iconPath.ToString(), iconIndex);
            MessageBox.Show("ショートカットを作成しました。\n" + shortcutPath, "作成完了", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            MessageBox.Show("ショートカットの作成に失敗しました。\n" + ex.Message, "エラー", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }

    private void MouseOverEffectButton_Click(object sender, RoutedEventArgs e)
    {
        string buttonName = TextBoxNo.Text.Trim();
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            MessageBox.Show("ボタン名を入力してください。");
            return;
        }
        // This handler reads the main window from Owner rather than from the field, so it only
        // works when the window was opened with a MainWindow as Owner.
        MainWindow mainWindow = Owner as MainWindow;
        if (mainWindow == null)
        {
            MessageBox.Show("MainWindowを取得できません。");
            return;
        }
        // A null result means the button was not found; otherwise the value is the new state,
        // which drives the label.
        bool? isEnabled = mainWindow.ToggleMouseOverEffect(buttonName);
        if (!isEnabled.HasValue)
        {
            MessageBox.Show(buttonName + "が見つかりません。");
            return;
        }
        MouseOverEffectButton.Content = (isEnabled.Value ? "マウスオーバー装飾：ON" : "マウスオーバー装飾：OFF");
    }

    private void ToggleStyleButton_Click(object sender, RoutedEventArgs e)
    {
        string buttonName = TextBoxNo.Text.Trim();
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            MessageBox.Show("ボタン名が入力されていません。");
            return;
        }
        // A null result means the name is unknown; on success the label is left unchanged.
        bool? isRounded = mainWindow.ToggleButtonStyle(buttonName);
        if (!isRounded.HasValue)
        {
            MessageBox.Show("「" + buttonName + "」というボタンはありません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    private void BringToFrontButton_Click(object sender, RoutedEventArgs e)
    {
        string buttonName = TextBoxNo.Text.Trim();
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            MessageBox.Show("ボタン名を入力してください。");
            return;
        }
        if (!mainWindow.BringButtonToFront(buttonName))
        {
            MessageBox.Show("「" + buttonName + "」というボタンはありません。", "エラー", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        // Activates the main window so the change in stacking can be seen.
        mainWindow.Activate();
    }

    /// <summary>
    /// Exposes the IR text box's current text to callers.
    /// </summary>
    public string IRText => TextBoxIR.Text;

    /// <summary>
    /// Selects the first row whose name matches exactly and brings it into view. The selection
    /// raises SelectionChanged, which fills the side fields.
    /// </summary>
    public void SelectDataGridItem(string buttonName)
    {
        if (DataGridButtons.ItemsSource == null)
        {
            return;
        }
        foreach (object item in DataGridButtons.Items)
        {
            if (item is ButtonSetting buttonSetting && buttonSetting.Name == buttonName)
            {
                DataGridButtons.SelectedItem = buttonSetting;
                DataGridButtons.ScrollIntoView(buttonSetting);
                break;
            }
        }
    }

    private void DataGridButtons_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // The one place where picking a row fills all four fields and the bold label. The guard
        // also stops TextChanged on the name box from writing the old content back to the button.
        if (!isUpdatingEditor && DataGridButtons.SelectedItem is ButtonSetting buttonSetting)
        {
            try
            {
                isUpdatingEditor = true;
                TextBoxNo.Text = buttonSetting.Name;
                TextBoxButtonName.Text = buttonSetting.NameContent;
                CheckBoxVisible.IsChecked = buttonSetting.IsVisible;
                TextBoxIR.Text = buttonSetting.Data1;
                currentButtonName = buttonSetting.Name;
                UpdateFontWeightToggle(buttonSetting.Name);
            }
            finally
            {
                isUpdatingEditor = false;
            }
        }
    }

    private void Edit_Loaded(object sender, RoutedEventArgs e)
    {
        // Selecting the first row afterwards fills the side fields through SelectionChanged. With
        // no rows the fields stay empty.
        LoadDataGrid();
        if (DataGridButtons.Items.Count > 0)
        {
            DataGridButtons.SelectedIndex = 0;
            DataGridButtons.ScrollIntoView(DataGridButtons.SelectedItem);
            DataGridButtons.Focus();
        }
    }

    /// <summary>
    /// Clears the list first so repeated loads do not duplicate rows. It then reads every setting
    /// from a new ButtonDatabase in ascending ZIndex order.
    /// </summary>
    private void LoadDataGrid()
    {
        buttonSettings.Clear();
        ButtonDatabase buttonDatabase = new ButtonDatabase();
        IEnumerable<ButtonSetting> settings = buttonDatabase.LoadAll().OrderBy((ButtonSetting setting) => setting.ZIndex);
        foreach (ButtonSetting item in settings)
        {
            buttonSettings.Add(item);
        }
    }

    /// <summary>
    /// Records the name only; the fields and grid selection are not changed.
    /// </summary>
    public void SetButtonName(string buttonName)
    {
        currentButtonName = buttonName;
    }

    private void ButtonSave_Click(object sender, RoutedEventArgs e)
    {
        string buttonName = TextBoxNo.Text.Trim();
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            MessageBox.Show("編集するButtonが選択されていません。", "確認", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        else if (mainWindow.GetButton(buttonName) == null)
        {
            MessageBox.Show("「" + buttonName + "」というボタンはありません。", "確認", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        else
        {
            try
            {
                // Saves the named button together with the IR text exactly as typed in TextBoxIR.
                mainWindow.SaveAllButtonSettings(buttonName, TextBoxIR.Text);
                MessageBox.Show("ボタン状態を保存しました。", "保存", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("保存に失敗しました。\n" + ex.Message, "保存エラー", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }

    public void ReloadAfterImport()
    {
        try
        {
            // SelectionChanged is suppressed while the grid is refilled. Selecting the first row
            // afterwards fills the side fields through SelectionChanged.
            isUpdatingEditor = true;
            LoadDataGrid();
            isUpdatingEditor = false;

            if (DataGridButtons.Items.Count > 0)
            {
                DataGridButtons.SelectedIndex = 0;
                DataGridButtons.ScrollIntoView(DataGridButtons.SelectedItem);
            }
            else
            {
                TextBoxNo.Clear();
                TextBoxButtonName.Clear();
                TextBoxIR.Clear();
            }
        }
        finally
        {
            isUpdatingEditor = false;
        }

        // Refresh re-reads the displayed values of every row after the reload.
        DataGridButtons.Items.Refresh();
    }

    private Button? GetTargetButton()
    {
        // Guards against handlers that fire before the named controls are assigned.
        if (mainWindow == null || TextBoxNo == null)
        {
            return null;
        }

        string? buttonName = TextBoxNo.Text.Trim();
        if (string.IsNullOrWhiteSpace(buttonName))
        {
            return null;
        }

        return mainWindow.GetButton(buttonName);
    }

    /// <summary>
    /// Sets only TextBoxNo and the bold label; the grid selection and the other fields do not
    /// follow.
    /// </summary>
    public void SetText(string text)
    {
        if (TextBoxNo != null)
        {
            TextBoxNo.Text = text;
            UpdateFontWeightToggle(text);
        }
    }

    /// <summary>
    /// Live preview: each keystroke copies the text onto the button's content without saving. The
    /// save happens when the box loses focus.
    /// </summary>
    private void TextBoxButtonName_TextChanged(object sender, TextChangedEventArgs e)
    {
        if (!isUpdatingEditor)
        {
            string buttonName = TextBoxNo.Text.Trim();

            if (string.IsNullOrWhiteSpace(buttonName))
            {
                return;
            }

            Button button = mainWindow.GetButton(buttonName);
            if (button == null)
            {
                return;
            }

            button.Content = TextBoxButtonName.Text;
        }
    }

    /// <summary>
    /// Commits the content on focus loss: it updates the button, the listed row's NameContent and
    /// stored data, in that order.
    /// </summary>
    private void TextBoxButtonName_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!isUpdatingEditor)
        {
            string buttonName = TextBoxNo.Text.Trim();
            if (string.IsNullOrWhiteSpace(buttonName))
            {
                return;
            }
            Button button = mainWindow.GetButton(buttonName);
            if (button == null)
            {
                return;
            }
            string nameContent = TextBoxButtonName.Text;
            button.Content = nameContent;
            ButtonSetting listedSetting = buttonSettings.FirstOrDefault((ButtonSetting x) => string.Equals(x.Name, buttonName, StringComparison.OrdinalIgnoreCase));
            if (listedSetting != null)
            {
                listedSetting.NameContent = nameContent;
            }
            mainWindow.SaveButtonSetting(buttonName);
        }
    }

    private void TextBoxButtonName_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter moves focus to the grid, and the resulting focus loss saves the name through
        // LostKeyboardFocus. Marking the key handled keeps the text box from processing Return.
        if (e.Key == Key.Return)
        {
            DataGridButtons.Focus();
            e.Handled = true;
        }
    }

    private void IncreaseFontSizeButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }

        // The font grows by one unit with no cap; shrinking stops at 1.
        targetButton.FontSize += 1.0;
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    private void DecreaseFontSizeButton_Click(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            return;
        }

        targetButton.FontSize = Math.Max(1.0, targetButton.FontSize - 1.0);
        mainWindow.SaveButtonSetting(targetButton.Name);
    }

    /// <summary>
    /// Picks the background colour through the Windows Forms dialog, converting ARGB between
    /// System.Drawing and WPF colours in both directions. When the background is not a solid brush,
    /// the dialog opens on its default colour.
    /// </summary>
    private void Button_Click_10(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            MessageBox.Show("対象のボタンが見つかりません。");
            return;
        }
        using System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();

        if (targetButton.Background is SolidColorBrush solidColorBrush)
        {
            Color color = solidColorBrush.Color;
            colorDialog.Color = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            System.Drawing.Color selectedColor = colorDialog.Color;
            targetButton.Background = new SolidColorBrush(System.Windows.Media.Color.FromArgb(selectedColor.A, selectedColor.R, selectedColor.G, selectedColor.B));
            mainWindow.SaveButtonSetting(targetButton.Name);
        }
    }

    /// <summary>
    /// Same flow as the background picker, applied to the foreground brush.
    /// </summary>
    private void Button_Click_11(object sender, RoutedEventArgs e)
    {
        Button targetButton = GetTargetButton();
        if (targetButton == null)
        {
            MessageBox.Show("対象のボタンが見つかりません。");
            return;
        }
        using System.Windows.Forms.ColorDialog colorDialog = new System.Windows.Forms.ColorDialog();

        if (targetButton.Foreground is SolidColorBrush solidColorBrush)
        {
            Color color = solidColorBrush.Color;
            colorDialog.Color = System.Drawing.Color.FromArgb(color.A, color.R, color.G, color.B);
        }
        if (colorDialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
        {
            System.Drawing.Color selectedColor = colorDialog.Color;
            targetButton.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromArgb(selectedColor.A, selectedColor.R, selectedColor.G, selectedColor.B));
            mainWindow.SaveButtonSetting(targetButton.Name);
        }
    }

    private void CheckBoxVisible_Changed(object sender, RoutedEventArgs e)
    {
        // Checked and Unchecked events raised while the window is still being built are ignored.
        if (!IsLoaded)
        {
            return;
        }
        if (!isUpdatingEditor)
        {
            Button targetButton = GetTargetButton();
            if (targetButton != null)
            {
                // An unchecked box hides the button with Hidden, so it keeps its place in the
                // canvas layout.
                targetButton.Visibility = (CheckBoxVisible.IsChecked.GetValueOrDefault() ? Visibility.Visible : Visibility.Hidden);
                mainWindow.SaveButtonSetting(targetButton.Name);
            }
        }
    }

    private void Button_Click_12(object sender, RoutedEventArgs e)
    {
        // Saves the main window's current setting for the name straight to a new ButtonDatabase.
        // The name is taken untrimmed here, and nothing is shown when the lookup fails.
        if (mainWindow != null && TextBoxNo != null && mainWindow.GetButton(TextBoxNo.Text) != null && mainWindow.GetButtonSetting(TextBoxNo.Text) is ButtonSetting setting)
        {
            new ButtonDatabase().Save(setting);
        }
    }

    /// <summary>
    /// Fetches IR text from the messages endpoint of the URL1 setting and shows it in TextBoxIR.
    /// Any exception, network errors included, is shown in that box as well.
    /// </summary>
    private async void GetIrButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            TextBoxIR.Text = "取得中...";

            string url =
                Settings.Default.URL1.Trim();

            if (!url.StartsWith("http://") &&
                !url.StartsWith("https://"))
            {
                url = "http://" + url;
            }

            url = url.TrimEnd('/') + "/messages";

            using HttpClient client = new HttpClient();

            using HttpRequestMessage request =
                new HttpRequestMessage(
                    HttpMethod.Get,
                    url
                );

            request.Headers.TryAddWithoutValidation(
                "X-Requested-With",
                "local"
            );

            using HttpResponseMessage response =
                await client.SendAsync(
                    request
                );

            string text =
                await response.Content.ReadAsStringAsync();

            // The body is read before the status check, so for an error status the exception
            // message replaces the body in the text box.
            response.EnsureSuccessStatusCode();

            TextBoxIR.Text = text;
        }
        catch (Exception ex)
        {
            TextBoxIR.Text = "取得エラー: " + ex.Message;
        }
    }

    private void Edit_Closed(object sender, EventArgs e)
    {
        // Detaches from ButtonStateChanged on Closed, as OnClosed also does.
        mainWindow.ButtonStateChanged -= MainWindow_ButtonStateChanged;
    }
}
