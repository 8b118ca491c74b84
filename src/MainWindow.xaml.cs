/*
 * Hosts a canvas of user-placed buttons, each backed by a ButtonSetting record in ButtonDatabase,
 * and runs the tray icon, close-to-tray behaviour, a global hotkey and a mouse-gesture monitor
 * that bring the window back. Settings flow from the database into WPF Buttons through
 * CreateButton and ApplySettingToButton, and back through GetButtonSetting and database.Save, with
 * ButtonStateChanged raised after most changes. While no Edit window is open, pressing a button
 * sends its Name through NatureRemoSender.SendAsync; while one is open, buttons are dragged
 * instead and their new position is saved on release. The hotkey can only be registered once
 * SourceInitialized has supplied a window handle, and importing a backup reloads settings, window
 * state and every button.
 */
using N_Remo.Models;
using N_Remo.Properties;
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using winforms = System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Media;
using System.Runtime.InteropServices;
using N_Remo.Utilities;

namespace N_Remo
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Non-null only while an Edit window is open; its presence switches button presses from
        /// sending to dragging, and its Closed handler resets it to null.
        /// </summary>
        private Edit? editWindow;
        private Setting? settingWindow;
        private readonly ButtonDatabase database;
        /// <summary>
        /// Set on a press in edit mode and cleared on release; Button_MouseMove does nothing while
        /// it is null.
        /// </summary>
        private Button? draggingButton = null;
        /// <summary>
        /// Pointer position inside the pressed button, subtracted during the drag so the button
        /// keeps its grip point instead of jumping its corner to the cursor.
        /// </summary>
        private Point mouseOffset;
        private winforms.NotifyIcon? notifyIcon;
        /// <summary>
        /// Set just before a real shutdown so OnClosing lets the close through instead of hiding to
        /// the tray.
        /// </summary>
        private bool isReallyClosing = false;
        /// <summary>
        /// Keeps the tray balloon to one showing per run, however many times the window is hidden
        /// by closing.
        /// </summary>
        private bool balloonTipShown = false;
        /// <summary>
        /// Single id used for every RegisterHotKey and UnregisterHotKey call, so only one global
        /// hotkey exists at a time.
        /// </summary>
        private const int HotkeyId = 1001;
        /// <summary>
        /// Win32 WM_HOTKEY message, checked in WindowMessageHook.
        /// </summary>
        private const int WmHotkey = 0x0312;
        /// <summary>
        /// Win32 modifier flags for RegisterHotKey; callers combine them in the modifiers value
        /// given to TryApplyGlobalHotkey.
        /// </summary>
        private const uint ModAlt = 0x0001;
        private const uint ModControl = 0x0002;
        private const uint ModShift = 0x0004;
        private const uint ModWin = 0x0008;
        /// <summary>
        /// MOD_NOREPEAT, always ORed in so that holding the keys down does not toggle the window
        /// repeatedly.
        /// </summary>
        private const uint ModNoRepeat = 0x4000;

        private HwndSource? hwndSource;
        private nint windowHandle = nint.Zero;
        /// <summary>
        /// Last combination registered successfully; TryApplyGlobalHotkey uses it to restore the
        /// previous hotkey when a new one fails.
        /// </summary>
        private uint currentModifiers = 0;
        private Key currentKey = Key.None;
        private bool hotkeyRegistered = false;
        /// <summary>
        /// Z-order the button had before dragging raised it to int.MaxValue; restored on release so
        /// the saved ZIndex is the real one.
        /// </summary>
        private int draggingOriginalZIndex;
        private MouseGestureMonitor? mouseGestureMonitor;

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool RegisterHotKey(
            nint hWnd,
            int id,
            uint fsModifiers,
            uint vk);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool UnregisterHotKey(
            nint hWnd,
            int id);

        /// <summary>
        /// Migration runs here, ahead of Loaded, so LoadAllButtons reads migrated ids. The gesture
        /// monitor is always created, so ReloadMouseGestureSettings can start it later, but it is
        /// started only when the setting is on.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            Title = "N-Remo";
            SourceInitialized += MainWindow_SourceInitialized;
            InitializeNotifyIcon();
            database = new ButtonDatabase();
            database.MigrateButtonIds();

            Loaded += MainWindow_Loaded;
            LoadBackgroundColor();
            LoadWindowSize();
            mouseGestureMonitor = new MouseGestureMonitor(ShowMainWindowFromMouseGesture);

            if (Settings.Default.MouseGestureEnabled)
                mouseGestureMonitor.Start();
        }
        /// <summary>
        /// Closes the Edit window and clears the field so buttons go back to sending on press; no
        /// effect when none is open.
        /// </summary>
        public void CloseEditWindow()
        {
            if (editWindow == null)
                return;

            editWindow.Close();
            editWindow = null;
        }
        /// <summary>
        /// Work is queued on the window's dispatcher so the window calls run on its thread whatever
        /// thread raised the gesture. An already visible window, even a minimized one, is left as
        /// it is.
        /// </summary>
        private void ShowMainWindowFromMouseGesture()
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (IsVisible)
                    return;

                Show();

                WindowState = WindowState.Normal;

                Activate();
                // Setting Topmost and clearing it again lifts the window above others without
                // leaving it pinned on top.
                Topmost = true;
                Topmost = false;
                Focus();
            }));
        }
        /// <summary>
        /// Stops the monitor and restarts it only when the setting is on, so calling this after a
        /// settings change both enables and disables it.
        /// </summary>
        public void ReloadMouseGestureSettings()
        {
            if (mouseGestureMonitor == null)
                return;

            mouseGestureMonitor.Stop();

            if (Settings.Default.MouseGestureEnabled)
                mouseGestureMonitor.Start();
        }
        /// <summary>
        /// Runs after a successful send when CloseAfterButtonClick is set. With CloseToTray the
        /// window is only hidden; otherwise isReallyClosing is set before Shutdown so OnClosing
        /// does not cancel the close.
        /// </summary>
        private void CloseAfterButtonClick()
        {
            if (Settings.Default.CloseToTray)
            {
                // 終了しない場合、ウィンドウを隠して、タスクトレイアイコンを表示する
                Hide();

                if (notifyIcon != null)
                {
                    notifyIcon.Visible = true;
                }

                return;
            }

            // それ以外は終了
            isReallyClosing = true;

            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                notifyIcon = null;
            }

            Application.Current.Shutdown();
        }
        /// <summary>
        /// Removes the button from the canvas and then from the database; returns false and leaves
        /// the database untouched when no button matches.
        /// </summary>
        public bool DeleteButton(string buttonName)
        {
            Button? button = GetButton(buttonName);

            if (button == null)
                return false;

            MainCanvas.Children.Remove(button);
            database.Delete(buttonName);

            return true;
        }
        /// <summary>
        /// New buttons get default look and position and sit above all existing canvas children.
        /// Example: child ZIndex values 0, 2 and 5 give 6; an empty canvas gives 0 + 1 = 1. The
        /// record is saved before the button is built, then listeners are notified.
        /// </summary>
        public ButtonSetting AddNewButton()
        {
            string newName = CreateNextButtonName();

            int maxZIndex = MainCanvas.Children
                .OfType<UIElement>()
                .Select(element => Canvas.GetZIndex(element))
                .DefaultIfEmpty(0)
                .Max();

            var setting = new ButtonSetting
            {
                Name = newName,
                NameContent = "新しいボタン",
                IsVisible = true,
                Left = 20,
                Top = 20,
                Width = 90,
                Height = 35,
                FontSize = 12,
                FontColor = "#FF000000",
                FontWeight = "Normal",
                BackgroundColor = "#FFE0E0E0",
                HorizontalAlignment = "Center",
                VerticalAlignment = "Center",
                IsMouseOverEffectEnabled = true,
                ZIndex = maxZIndex + 1,
                Data1 = "",
                Data2 = "",
                Data3 = ""
            };

            database.Save(setting);
            CreateButton(setting);
            NotifyButtonStateChanged(setting.Name);

            return setting;
        }
        /// <summary>
        /// Takes the largest number found after a "Button" or "No" prefix, ignoring case, and adds
        /// one, padded to at least three digits. Example: "No003", "Button7" and "Foo" give 3, 7
        /// and 0, so the result is "No008"; an empty database gives "No001", and 1000 gives
        /// "No1001".
        /// </summary>
        private string CreateNextButtonName()
        {
            int maxNumber = database.LoadAll()
                .Select(setting =>
                {
                    string name = setting.Name.Trim();

                    if (name.StartsWith("Button", StringComparison.OrdinalIgnoreCase))
                        name = name["Button".Length..];
                    else if (name.StartsWith("No", StringComparison.OrdinalIgnoreCase))
                        name = name["No".Length..];

                    return int.TryParse(name, out int number)
                        ? number
                        : 0;
                })
                .DefaultIfEmpty(0)
                .Max();

            return $"No{maxNumber + 1:000}";
        }
        /// <summary>
        /// Size and font fall back to 90, 35 and 12 when the setting holds non-positive values.
        /// Preview mouse events are used so the drag and send logic runs before the Button's own
        /// click handling. The button is added to the canvas before the setting is applied.
        /// </summary>
        private Button CreateButton(ButtonSetting setting)
        {
            Button button = new Button
            {
                Name = setting.Name,
                Tag = setting.Name,
                Content = setting.NameContent,
                Width = setting.Width > 0 ? setting.Width : 90,
                Height = setting.Height > 0 ? setting.Height : 35,
                FontSize = setting.FontSize > 0 ? setting.FontSize : 12
            };

            button.Style = TryFindResource("RoundedButtonStyle") as Style;
            button.PreviewMouseLeftButtonDown += Button_MouseLeftButtonDown;
            button.PreviewMouseMove += Button_MouseMove;
            button.PreviewMouseLeftButtonUp += Button_MouseLeftButtonUp;

            MainCanvas.Children.Add(button);
            ApplySettingToButton(button, setting);

            return button;
        }
        /// <summary>
        /// Every check throws before anything changes, so a bad width, height or font size leaves
        /// both the button and the database as they were. NaN and infinity are rejected along with
        /// zero and negatives.
        /// </summary>
        public void ApplyAndSaveButtonSetting(ButtonSetting setting)
        {
            Button? button = GetButton(setting.Name);

            if (button == null)
                throw new InvalidOperationException("Buttonが見つかりません: " + setting.Name);

            if (double.IsNaN(setting.Width) ||
                double.IsInfinity(setting.Width) ||
                setting.Width <= 0)
            {
                throw new InvalidOperationException("幅は0より大きい数値にしてください。");
            }

            if (double.IsNaN(setting.Height) ||
                double.IsInfinity(setting.Height) ||
                setting.Height <= 0)
            {
                throw new InvalidOperationException("高さは0より大きい数値にしてください。");
            }

            if (double.IsNaN(setting.FontSize) ||
                double.IsInfinity(setting.FontSize) ||
                setting.FontSize <= 0)
            {
                throw new InvalidOperationException("フォントサイズは0より大きい数値にしてください。");
            }

            ApplyButtonSetting(setting);
            database.Save(setting);
            NotifyButtonStateChanged(setting.Name);
        }
        public event Action<string>? ButtonStateChanged;

        /// <summary>
        /// Raises ButtonStateChanged synchronously with the button's Name.
        /// </summary>
        public void NotifyButtonStateChanged(string buttonName)
        {
            ButtonStateChanged?.Invoke(buttonName);
        }
        /// <summary>
        /// Puts RoundedButtonStyle on the button if it carries another style, flips the attached
        /// mouse-over flag, saves and notifies. Returns the new flag, or null when no button
        /// matches.
        /// </summary>
        public bool? ToggleMouseOverEffect(string buttonName)
        {
            Button? button = GetButton(buttonName);
            if (button == null)
                return null;

            var roundedStyle = TryFindResource("RoundedButtonStyle") as Style;
            if (roundedStyle != null && button.Style != roundedStyle)
                button.Style = roundedStyle;

            bool newValue = !ButtonEffects.GetIsMouseOverEffectEnabled(button);
            ButtonEffects.SetIsMouseOverEffectEnabled(button, newValue);

            SaveButtonSetting(buttonName);
            NotifyButtonStateChanged(buttonName);
            button.InvalidateVisual();
            return newValue;
        }
        /// <summary>
        /// Switches between RoundedButtonStyle and the default Button style by clearing the local
        /// value. Returns true when the rounded style is now applied, false when it was removed,
        /// null when no button matches, and throws if the resource cannot be found.
        /// </summary>
        public bool? ToggleButtonStyle(string buttonName)
        {
            var button = GetButton(buttonName);
            if (button == null)
                return null;

            var roundedButtonStyle = TryFindResource("RoundedButtonStyle") as Style;

            if (roundedButtonStyle == null)
                throw new InvalidOperationException("RoundedButtonStyleが見つかりません。");

            if (ReferenceEquals(button.Style, roundedButtonStyle))
            {
                // 角丸を外して、Button既定スタイルに戻す
                button.ClearValue(FrameworkElement.StyleProperty);
                return false;
            }

            button.Style = roundedButtonStyle;

            return true;
        }
        /// <summary>
        /// The scan starts at 0, so negative ZIndex values are ignored and the result is at least
        /// 1. Example: children at -3, 2 and 4 put this button at 5.
        /// </summary>
        public bool BringButtonToFront(string buttonName)
        {
            var button = GetButton(buttonName);
            if (button == null)
                return false;

            int maxZIndex = 0;

            foreach (UIElement child in MainCanvas.Children)
            {
                int z = Canvas.GetZIndex(child);

                if (z > maxZIndex)
                    maxZIndex = z;
            }

            Canvas.SetZIndex(button, maxZIndex + 1);

            SaveButtonSetting(buttonName);
            return true;
        }
        /// <summary>
        /// The hotkey is unregistered while windowHandle is still set, because DisableGlobalHotkey
        /// does nothing without a handle. The hook, the child windows and the tray icon are then
        /// released.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            DisableGlobalHotkey();

            if (hwndSource != null)
            {
                hwndSource.RemoveHook(WindowMessageHook);
                hwndSource = null;
            }

            editWindow?.Close();
            settingWindow?.Close();

            if (notifyIcon != null)
            {
                notifyIcon.Visible = false;
                notifyIcon.Dispose();
                notifyIcon = null;
            }

            base.OnClosed(e);
        }
        /// <summary>
        /// Called by the hotkey: a visible, non-minimized window is hidden, and in any other state
        /// the window is shown, restored and brought to the front.
        /// </summary>
        private void ToggleMainWindow()
        {
            if (IsVisible && WindowState != WindowState.Minimized)
            {
                Hide(); // タスクトレイアイコンをタスクトレイを格納するアイコンとして表示してる場合は、Hideに。
                return;
            }

            Show();

            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            Activate();
            Topmost = true;
            Topmost = false;
            Focus();
        }
        /// <summary>
        /// Handles only WM_HOTKEY carrying this window's HotkeyId; every other message is left
        /// unhandled and passes on to WPF.
        /// </summary>
        private nint WindowMessageHook(
            nint hwnd,
            int message,
            nint wParam,
            nint lParam,
            ref bool handled)
        {
            if (message == WmHotkey &&
                wParam.ToInt32() == HotkeyId)
            {
                ToggleMainWindow();
                handled = true;
            }

            return nint.Zero;
        }
        /// <summary>
        /// Does nothing unless a hotkey is registered and a handle exists; otherwise it unregisters
        /// and clears the stored combination.
        /// </summary>
        public void DisableGlobalHotkey()
        {
            if (!hotkeyRegistered || windowHandle == nint.Zero)
                return;

            UnregisterHotKey(windowHandle, HotkeyId);

            hotkeyRegistered = false;
            currentModifiers = 0;
            currentKey = Key.None;
        }
        /// <summary>
        /// The old hotkey has to be unregistered first because the new one reuses HotkeyId. If the
        /// new registration fails, the previous combination is registered again and
        /// hotkeyRegistered records whether that worked, while currentModifiers and currentKey keep
        /// the old values. Returns false with a message when there is no handle, no key or the
        /// registration fails.
        /// </summary>
        public bool TryApplyGlobalHotkey(
            uint modifiers,
            Key key,
            out string errorMessage)
        {
            errorMessage = "";

            if (windowHandle == nint.Zero)
            {
                errorMessage = "MainWindowの準備が完了していません。";
                return false;
            }

            if (key == Key.None)
            {
                errorMessage = "キーを選択してください。";
                return false;
            }

            uint oldModifiers = currentModifiers;
            Key oldKey = currentKey;
            bool oldRegistered = hotkeyRegistered;

            if (hotkeyRegistered)
            {
                UnregisterHotKey(windowHandle, HotkeyId);
                hotkeyRegistered = false;
            }

            // RegisterHotKey expects a Win32 virtual-key code, not a WPF Key value.
            uint virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);

            bool registered = RegisterHotKey(
                windowHandle,
                HotkeyId,
                modifiers | ModNoRepeat,
                virtualKey);

            if (!registered)
            {
                if (oldRegistered && oldKey != Key.None)
                {
                    uint oldVirtualKey = (uint)KeyInterop.VirtualKeyFromKey(oldKey);

                    hotkeyRegistered = RegisterHotKey(
                        windowHandle,
                        HotkeyId,
                        oldModifiers | ModNoRepeat,
                        oldVirtualKey);
                }

                errorMessage =
                    "ホットキーを登録できませんでした。\n" +
                    "ほかのアプリですでに使用されている可能性があります。";

                return false;
            }

            currentModifiers = modifiers;
            currentKey = key;
            hotkeyRegistered = true;

            return true;
        }
        /// <summary>
        /// Reads the enabled flag, key name and modifiers from Settings.Default. It returns quietly
        /// when the key does not parse or is None, and a failed registration is ignored.
        /// </summary>
        private void LoadGlobalHotkey()
        {
            if (!Settings.Default.HotkeyEnabled)
                return;

            if (!Enum.TryParse<Key>(Settings.Default.HotkeyKey, out Key key) || key == Key.None)
                return;

            uint modifiers = (uint)Settings.Default.HotkeyModifiers;

            TryApplyGlobalHotkey(modifiers, key, out _);
        }
        /// <summary>
        /// The window handle first exists at this point, so the message hook and the saved hotkey
        /// can only be set up here and not in the constructor.
        /// </summary>
        private void MainWindow_SourceInitialized(object? sender, EventArgs e)
        {
            WindowInteropHelper windowInteropHelper = new WindowInteropHelper(this);
            windowHandle = windowInteropHelper.Handle;

            hwndSource = HwndSource.FromHwnd(windowHandle);
            hwndSource?.AddHook(WindowMessageHook);

            LoadGlobalHotkey();
        }
        /// <summary>
        /// The icon stays visible from startup. Its menu and double-click handlers go through
        /// Dispatcher.Invoke so the window is shown or closed on its own thread. The exe's
        /// associated icon is used when the module path is known.
        /// </summary>
        private void InitializeNotifyIcon()
        {
            notifyIcon = new winforms.NotifyIcon
            {
                Text = "N-Remo",
                Visible = true
            };

            {
                string? exePath = Process.GetCurrentProcess().MainModule?.FileName;

                if (!string.IsNullOrWhiteSpace(exePath))
                {
                    var icon = System.Drawing.Icon.ExtractAssociatedIcon(exePath);

                    if (icon != null)
                    {
                        notifyIcon.Icon = icon;
                    }
                }
            }

            var menu = new winforms.ContextMenuStrip();

            var showItem = new winforms.ToolStripMenuItem("表示");

            showItem.Click += (_, _) =>
            {
                Dispatcher.Invoke(() =>
                {
                    ShowMainWindow();
                });
            };

            var exitItem = new winforms.ToolStripMenuItem("終了");

            exitItem.Click += (_, _) =>
            {
                Dispatcher.Invoke(() =>
                {
                    ExitApplication();
                });
            };

            menu.Items.Add(showItem);
            menu.Items.Add(new winforms.ToolStripSeparator());
            menu.Items.Add(exitItem);

            notifyIcon.ContextMenuStrip = menu;
            
            // トレイのダブルクリックを有効に - 20260501 追加
            notifyIcon.DoubleClick += (_, _) =>
            {
                Dispatcher.Invoke(() =>
                {
                    ShowMainWindow();
                });
            };
        }
        /// <summary>
        /// When CloseToTray is set and no real exit is under way, the close is cancelled and the
        /// window is hidden. The first hide in a run shows a 3000 ms balloon. ExitApplication and
        /// CloseAfterButtonClick set isReallyClosing to let the close through.
        /// </summary>
        protected override void OnClosing(CancelEventArgs e)
        {
            if (Settings.Default.CloseToTray && !isReallyClosing)
            {
                e.Cancel = true;
                Hide();

                if (!balloonTipShown && notifyIcon != null)
                {
                    notifyIcon.ShowBalloonTip(3000, "N-Remo", "N-Remoはタスクトレイで動作しています。", winforms.ToolTipIcon.Info);
                    balloonTipShown = true;
                }

                return;
            }

            base.OnClosing(e);
        }
        private void ShowMainWindow()
        {
            Show();

            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            Activate();
            Topmost = true;    // これ重要！別ウィンドウが表示されるのを防ぐ - 20260503
            Topmost = false;   // これ重要
            Focus();
        }
        /// <summary>
        /// Sets isReallyClosing before Close so OnClosing does not turn the close into a hide.
        /// Stops the gesture monitor; OnClosed then disposes the tray icon and unregisters the
        /// hotkey.
        /// </summary>
        private void ExitApplication()
        {
            isReallyClosing = true;

            if (notifyIcon != null)
                notifyIcon.Visible = false;

            mouseGestureMonitor?.Dispose();
            mouseGestureMonitor = null;

            Close();
        }
        /// <summary>
        /// Keeps the XAML size when the saved values fail IsValidWindowSize.
        /// </summary>
        private void LoadWindowSize()
        {
            double width = Settings.Default.MainWindowWidth;
            double height = Settings.Default.MainWindowHeight;

            if (IsValidWindowSize(width, height))
            {
                Width = width;
                Height = height;
            }
        }
        /// <summary>
        /// Restores the window to Normal before setting Width and Height; unlike LoadWindowSize, it
        /// does not check the values.
        /// </summary>
        public void ChangeWindowSize(double width, double height)
        {
            if (WindowState != WindowState.Normal)
                WindowState = WindowState.Normal;

            Width = width;
            Height = height;
        }
        /// <summary>
        /// Accepts finite sizes from 300 x 200 up to 10000 x 10000, both ends included; for example
        /// 299 x 500 is rejected.
        /// </summary>
        private static bool IsValidWindowSize(double width, double height)
        {
            if (double.IsNaN(width) || double.IsInfinity(width))
                return false;

            if (double.IsNaN(height) || double.IsInfinity(height))
                return false;

            if (width < 300 || height < 200)
                return false;

            if (width > 10000 || height > 10000)
                return false;

            return true;
        }
        private class CurlResult
        {
            public int ExitCode { get; set; }
            public string Output { get; set; } = "";
            public string Error { get; set; } = "";
        }
        /// <summary>
        /// An empty setting or one that cannot be parsed as a color falls back to white. The brush
        /// is frozen because it is never changed after it is created.
        /// </summary>
        public void LoadBackgroundColor()
        {
            string backgroundHex = Settings.Default.BackgroundColor;

            try
            {
                if (string.IsNullOrWhiteSpace(backgroundHex))
                {
                    MainCanvas.Background = Brushes.White;
                    return;
                }

                var brush = new SolidColorBrush(
                    (Color)ColorConverter.ConvertFromString(backgroundHex)!);
                brush.Freeze();

                MainCanvas.Background = brush;
            }
            catch
            {
                MainCanvas.Background = Brushes.White;
            }

            MainCanvas.InvalidateVisual();
        }
        public void ChangeBackgroundColor(Color color)
        {
            var brush = new SolidColorBrush(color);
            MainCanvas.Background = brush;
        }
        /// <summary>
        /// Without an Edit window the press sends the button's Name and is not marked handled. Send
        /// failures are swallowed so the window stays usable, and the window closes only after a
        /// successful send. With an Edit window the press starts a drag: the editor selects this
        /// button, the mouse is captured so moves still arrive outside the button, and the button
        /// is raised above everything.
        /// </summary>
        private async void Button_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Listenモードでない場合は、NatureRemoSender.SendAsyncを行う - 20260417
            if (editWindow == null)
            {
                if (sender is not Button button)
                    return;

                string buttonId = button.Name;

                try
                {
                    await NatureRemoSender.SendAsync(buttonId);

                    if (Settings.Default.CloseAfterButtonClick)
                        CloseAfterButtonClick();
                }
                catch (Exception)
                {
                    // 送信に失敗しても、とりあえず画面表示は継続する - 20260417
                }

                return;
            }

            // ドラッグ前に Edit Window を更新する
            if (sender is Button capturedButton)
            {
                editWindow?.SetText(capturedButton.Name);
                if (editWindow != null)
                    editWindow.SelectDataGridItem(capturedButton.Name);
            }

            draggingButton = (Button)sender;
            draggingOriginalZIndex = Canvas.GetZIndex(draggingButton);
            mouseOffset = e.GetPosition(draggingButton);
            
            draggingButton.CaptureMouse();

            draggingButton.Cursor = Cursors.SizeAll;
            
            Canvas.SetZIndex(draggingButton, int.MaxValue);
            
            e.Handled = true;
        }
        /// <summary>
        /// Example: canvas 400 wide, button 90 wide, so maxLeft is 310; the pointer at X 350 with a
        /// grip offset of 20 gives 330, which is clamped to 310. A button larger than the canvas is
        /// pinned at 0.
        /// </summary>
        private void Button_MouseMove(object sender, MouseEventArgs e)
        {
            if (draggingButton == null || e.LeftButton != MouseButtonState.Pressed)
                return;

            Point pos = e.GetPosition(MainCanvas);

            double newLeft = pos.X - mouseOffset.X;
            double newTop = pos.Y - mouseOffset.Y;

            double maxLeft = Math.Max(0, MainCanvas.ActualWidth - draggingButton.ActualWidth);
            double maxTop = Math.Max(0, MainCanvas.ActualHeight - draggingButton.ActualHeight);

            newLeft = Math.Clamp(newLeft, 0, maxLeft);
            newTop = Math.Clamp(newTop, 0, maxTop);

            Canvas.SetLeft(draggingButton, newLeft);
            Canvas.SetTop(draggingButton, newTop);
        }
        /// <summary>
        /// The original ZIndex is restored before saving, because SaveButtonSetting reads the live
        /// ZIndex and would otherwise store int.MaxValue.
        /// </summary>
        private void Button_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (draggingButton == null)
                return;

            draggingButton.ReleaseMouseCapture();
            draggingButton.Cursor = Cursors.Arrow;

            Canvas.SetZIndex(draggingButton, draggingOriginalZIndex);

            SaveButtonSetting(draggingButton.Name);

            draggingButton = null;
            e.Handled = true;
        }
        /// <summary>
        /// Walks up the visual tree from the element under the pointer to the canvas. If any
        /// ancestor is a Button, the canvas menu is suppressed, so it opens only on empty canvas.
        /// </summary>
        private void MainCanvas_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            var hit = MainCanvas.InputHitTest(Mouse.GetPosition(MainCanvas)) as DependencyObject;

            while (hit != null && hit != MainCanvas)
            {
                if (hit is Button)
                {
                    e.Handled = true;
                    return;
                }

                hit = System.Windows.Media.VisualTreeHelper.GetParent(hit);
            }
        }
        /// <summary>
        /// Keeps a single Edit window. It is positioned on Loaded because ActualWidth and
        /// ActualHeight are zero before layout. Its Closed handler clears the field and restores
        /// focus at ApplicationIdle, after the closing window has given up focus.
        /// </summary>
        private void EditMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (editWindow == null)
            {
                editWindow = new Edit(this)
                {
                    Owner = this,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.Manual
                };

                editWindow.Loaded += (_, _) =>
                {
                    SetEditWindowPosition();
                };

                editWindow.Closed += (_, _) =>
                {
                    editWindow = null;

                    // Edit画面が閉じた後、Keyboard.Focus() は
                    // WindowがIsKeyboardFocusWithin == falseの場合は動作しない
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        RestoreMainWindowFocus();
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                };

                editWindow.Show();
                return;
            }

            // ShowInTaskbar=false固有の奇妙な挙動の対応 - 20260503 追加
            SetEditWindowPosition();

            if (editWindow.WindowState == WindowState.Minimized)
                editWindow.WindowState = WindowState.Normal;

            editWindow.Activate();
            editWindow.Focus();
        }
        /// <summary>
        /// Keyboard.Focus(this) targets the window itself, so no button ends up holding keyboard
        /// focus after a child window closes.
        /// </summary>
        private void RestoreMainWindowFocus()
        {
            if (!IsVisible)
                return;

            if (WindowState == WindowState.Minimized)
                WindowState = WindowState.Normal;

            Activate();
            Focus();

            // Canvas / Button などの内部要素にFocusを渡さない
            // MainWindow自身にキーボードフォーカスを戻す - 20260509
            Keyboard.Focus(this);
        }
        /// <summary>
        /// When the window is maximized or minimized, Left and Top do not give its normal position,
        /// so RestoreBounds is used.
        /// </summary>
        private Point GetMainWindowPosition()
        {
            if (WindowState == WindowState.Normal)
                return new Point(Left, Top);

            return new Point(RestoreBounds.Left, RestoreBounds.Top);
        }
        /// <summary>
        /// Keeps a single Setting window, placed at the main window's normal top-left each time it
        /// is opened or brought back.
        /// </summary>
        private void SettingMenuItem_Click(object sender, RoutedEventArgs e)
        {
            if (settingWindow == null)
            {
                // MainWindowと場所を一緒にしちゃう - 20260501
                Point pos = GetMainWindowPosition();

                settingWindow = new Setting(this)
                {
                    Owner = this,
                    ShowInTaskbar = false,
                    WindowStartupLocation = WindowStartupLocation.Manual,
                    Left = pos.X,
                    Top = pos.Y
                };

                settingWindow.Closed += (_, _) =>
                {
                    settingWindow = null;

                    // Setting画面が閉じた後、Keyboard.Focus() は
                    // WindowがIsKeyboardFocusWithin == falseの場合は動作しない
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                       RestoreMainWindowFocus();
                    }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                };

                settingWindow.Show();
                return;
            }

            // MainWindowと場所を一緒にしちゃう - 20260501
            Point currentPos = GetMainWindowPosition();

            settingWindow.Left = currentPos.X;
            settingWindow.Top = currentPos.Y;

            if (settingWindow.WindowState == WindowState.Minimized)
                settingWindow.WindowState = WindowState.Normal;

            settingWindow.Show();
            settingWindow.Activate();
            settingWindow.Focus();
        }
        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            LoadAllButtons();
        }
        /// <summary>
        /// Both the requested id and each button's Name go through ButtonDatabase.NormalizeButtonId
        /// and are compared ignoring case; the first match wins, and null means none.
        /// </summary>
        public Button? GetButton(string buttonId)
        {
            string normalizedId = ButtonDatabase.NormalizeButtonId(buttonId);

            return MainCanvas.Children
                .OfType<Button>()
                .FirstOrDefault(button => string.Equals(
                        ButtonDatabase.NormalizeButtonId(button.Name),
                        normalizedId,
                        StringComparison.OrdinalIgnoreCase));
        }
        /// <summary>
        /// The children are copied to a list first, then each button's state is read back from the
        /// UI and saved. Only the button whose Name matches editedButtonName, ignoring case, gets
        /// editedIrData in Data1. Returns how many records were saved.
        /// </summary>
        public int SaveAllButtonSettings(string editedButtonName, string editedIrData)
        {
            int savedCount = 0;

            var buttons = MainCanvas.Children
                .OfType<Button>()
                .ToList();

            foreach (var button in buttons)
            {
                string buttonName = button.Name;

                ButtonSetting setting = GetButtonSetting(buttonName);

                if (string.Equals(buttonName, editedButtonName, StringComparison.OrdinalIgnoreCase))
                {
                    setting.Data1 = editedIrData;
                }

                database.Save(setting);
                savedCount++;
            }

            if (GetButton(editedButtonName) != null)
            {
                NotifyButtonStateChanged(editedButtonName);
            }
            return savedCount;
        }
        /// <summary>
        /// Rebuilds a record from the live Button. An unset Canvas position reads as NaN and is
        /// stored as 0. Data1 to Data3 are not held by the UI, so they come from the stored record
        /// or default to empty. Colors are stored through Brush.ToString, which
        /// ApplySettingToButton parses back. Throws when no button matches.
        /// </summary>
        public ButtonSetting GetButtonSetting(string buttonName)
        {
            var button = GetButton(buttonName);
            if (button == null)
                throw new Exception("Buttonが見つかりません: " + buttonName);

            string name = button.Name;
            double top = Canvas.GetTop(button);
            double left = Canvas.GetLeft(button);

            if (double.IsNaN(top))
                top = 0;

            if (double.IsNaN(left))
                left = 0;

            var old = database.Load(name);

            var setting = new ButtonSetting
            {
                Name = name,
                IsVisible = button.Visibility == Visibility.Visible,
                NameContent = button.Content?.ToString() ?? "",

                Top = top,
                Left = left,
                Width = button.Width,
                Height = button.Height,

                FontSize = button.FontSize,
                FontColor = button.Foreground?.ToString() ?? "",
                FontWeight = button.FontWeight.ToString(),
                BackgroundColor = button.Background?.ToString() ?? "",

                HorizontalAlignment = button.HorizontalAlignment.ToString(),
                VerticalAlignment = button.VerticalAlignment.ToString(),

                ZIndex = Canvas.GetZIndex(button),
                IsMouseOverEffectEnabled = ButtonEffects.GetIsMouseOverEffectEnabled(button),

                Data1 = old?.Data1 ?? "",
                Data2 = old?.Data2 ?? "",
                Data3 = old?.Data3 ?? ""
            };

            return setting;
        }
        /// <summary>
        /// Builds the button when none matches the setting's Name; otherwise updates the existing
        /// one.
        /// </summary>
        public void ApplyButtonSetting(ButtonSetting setting)
        {
            var button = GetButton(setting.Name);

            if (button == null)
            {
                CreateButton(setting);
                return;
            }

            ApplySettingToButton(button, setting);
        }
        /// <summary>
        /// Non-positive sizes leave the current values in place. A color string that cannot be
        /// parsed falls back to black text or a LightGray background, and an unknown weight falls
        /// back to Normal.
        /// </summary>
        private void ApplySettingToButton(Button button, ButtonSetting setting)
        {
            button.Visibility = setting.IsVisible ? Visibility.Visible : Visibility.Collapsed;

            button.Content = setting.NameContent;
            if (setting.Width > 0)
                button.Width = setting.Width;
            if (setting.Height > 0)
                button.Height = setting.Height;

            if (setting.FontSize > 0)
                button.FontSize = setting.FontSize;

            Canvas.SetLeft(button, setting.Left);
            Canvas.SetTop(button, setting.Top);
            Canvas.SetZIndex(button, setting.ZIndex);

            ButtonEffects.SetIsMouseOverEffectEnabled(button, setting.IsMouseOverEffectEnabled);

            try
            {
                button.Foreground = new SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(setting.FontColor)!);
            }
            catch
            {
                button.Foreground = Brushes.Black;
            }

            try
            {
                button.FontWeight = (FontWeight)new FontWeightConverter()
                    .ConvertFromString(setting.FontWeight)!;
            }
            catch
            {
                button.FontWeight = FontWeights.Normal;
            }

            try
            {
                button.Background = new SolidColorBrush(
                    (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(setting.BackgroundColor)!);
            }
            catch
            {
                button.Background = Brushes.LightGray;
            }

            ButtonEffects.SetIsMouseOverEffectEnabled(button, setting.IsMouseOverEffectEnabled);

            Canvas.SetLeft(button, setting.Left);
            Canvas.SetTop(button, setting.Top);
            Canvas.SetZIndex(button, setting.ZIndex);
        }
        /// <summary>
        /// Reads the button's current UI state, persists it and notifies listeners; throws through
        /// GetButtonSetting when the button does not exist.
        /// </summary>
        public void SaveButtonSetting(string buttonName)
        {
            var setting = GetButtonSetting(buttonName);
            database.Save(setting);
            NotifyButtonStateChanged(buttonName);
        }
        /// <summary>
        /// Only Button children are removed, so any other canvas elements stay. The list is copied
        /// before removal, and buttons are recreated in ascending ZIndex order.
        /// </summary>
        public void LoadAllButtons()
        {
            var currentButtons = MainCanvas.Children
                .OfType<Button>()
                .ToList();

            foreach (var button in currentButtons)
            {
                MainCanvas.Children.Remove(button);
            }

            var settings = database.LoadAll()
                .OrderBy(setting => setting.ZIndex)
                .ToList();

            foreach (var setting in settings)
            {
                CreateButton(setting);
            }
        }
        /// <summary>
        /// Does nothing when the database has no record for the name.
        /// </summary>
        public void LoadButton(string buttonName)
        {
            var setting = database.Load(buttonName);

            if (setting == null)
                return;

            ApplyButtonSetting(setting);
        }
        /// <summary>
        /// Prefers the right side of the main window with a 10-pixel gap, then the left, then the
        /// right edge of the work area. Example: Left 100 and ActualWidth 400 give 510; with an
        /// edit width of 300, 810 fits a work area ending at 1920. The top follows the main window,
        /// clamped to the work area; when the editor is taller than the work area, the bottom clamp
        /// is applied last.
        /// </summary>
        private void SetEditWindowPosition()
        {
            if (editWindow == null)
                return;

            Rect workArea = SystemParameters.WorkArea;

            double editWidth = editWindow.ActualWidth;
            double editHeight = editWindow.ActualHeight;

            double margin = 10;

            double rightSideLeft =
                Left + ActualWidth + margin;

            double leftSideLeft =
                Left - editWidth - margin;

            // 右側に表示できるならMainWindowの右側に出す
            if (rightSideLeft + editWidth <= workArea.Right)
            {
                editWindow.Left = rightSideLeft;
            }
            // 右側に入らない場合は左側に出す
            else if (leftSideLeft >= workArea.Left)
            {
                editWindow.Left = leftSideLeft;
            }
            // 左右どちらにも完全幅が入らない場合は、画面内へ収める
            else
            {
                editWindow.Left =
                    Math.Max(
                        workArea.Left,
                        workArea.Right - editWidth);
            }

            double top = Top;

            // 下にはみ出す場合は上へ戻す
            if (top < workArea.Top)
            {
                top = workArea.Top;
            }

            if (top + editHeight > workArea.Bottom)
            {
                top = workArea.Bottom - editHeight;
            }

            editWindow.Top = top;
        }
        public void ExportDatabaseBackup(string destinationPath)
        {
            database.ExportBackup(destinationPath);
        }
        public void ExportApplicationBackup(string destinationPath)
        {
            AppBackupService.Export(destinationPath, database);
        }
        /// <summary>
        /// Settings are reloaded after the import writes them, then applied, and every button is
        /// rebuilt from the imported database before layout is refreshed.
        /// </summary>
        public void ImportApplicationBackup(string sourcePath)
        {
            AppBackupService.Import(sourcePath, database);

            Settings.Default.Reload();
            ApplyImportedSettings();
            LoadAllButtons();

            MainCanvas.InvalidateMeasure();
            MainCanvas.InvalidateArrange();
            MainCanvas.InvalidateVisual();

            UpdateLayout();
        }
        /// <summary>
        /// Restores the window to Normal before reloading the saved size. The hotkey is always
        /// unregistered first, so a disabled setting leaves no hotkey and an enabled one registers
        /// the imported combination.
        /// </summary>
        private void ApplyImportedSettings()
        {
            if (WindowState != WindowState.Normal)
                WindowState = WindowState.Normal;

            LoadWindowSize();
            LoadBackgroundColor();

            ReloadMouseGestureSettings();

            DisableGlobalHotkey();

            if (Settings.Default.HotkeyEnabled)
                LoadGlobalHotkey();

            MainCanvas.InvalidateVisual();
        }
    }
}
