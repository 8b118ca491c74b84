/*
 * Installs a low-level mouse hook through user32 and turns mouse events into one gesture callback.
 * The action, corner, margin and long-press values are read from application settings on every
 * event. Start installs the hook, HookCallback inspects move and button messages and then passes
 * each one on with CallNextHookEx, and Stop or Dispose removes the hook. Shared fields track
 * corner entry, whether the right button is held, and click counts. Every match goes through
 * RaiseGesture, which drops a gesture that comes within 500 ms of the last one.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Forms;

namespace N_Remo;

public sealed class MouseGestureMonitor : IDisposable
{
    private const int WhMouseLl = 14;
    private const int WmMouseMove = 0x0200;
    private const int WmLButtonDown = 0x0201;
    private const int WmRButtonDown = 0x0204;
    private const int WmRButtonUp = 0x0205;
    private readonly Action gestureDetected;
    /// <summary>
    /// The delegate is held in a field so the garbage collector keeps it alive while unmanaged code
    /// holds a pointer to it.
    /// </summary>
    private readonly LowLevelMouseProc mouseProc;
    private nint hookHandle = IntPtr.Zero;
    /// <summary>
    /// Holds the corner state from the previous move, so MoveToCorner fires only when the cursor
    /// enters the corner, not on every move inside it.
    /// </summary>
    private bool wasInCorner;
    private bool rightButtonDown;
    private int rightClickCount;
    private DateTime lastRightClickTime;
    private DateTime rightButtonDownTime;
    private DateTime lastGestureTime;

    public MouseGestureMonitor(Action gestureDetected)
    {
        this.gestureDetected = gestureDetected;
        this.mouseProc = HookCallback;
    }

    public void Start()
    {
        // A second Start call does nothing, so only one hook is ever installed.
        if (this.hookHandle != IntPtr.Zero)
        {
            return;
        }

        using var currentProcess = Process.GetCurrentProcess();
        using var currentModule = currentProcess.MainModule;
        nint moduleHandle = GetModuleHandle(currentModule?.ModuleName);
        // Thread id 0 makes the hook see mouse input from all threads on the desktop.
        this.hookHandle = SetWindowsHookEx(WhMouseLl, this.mouseProc, moduleHandle, 0);
        if (this.hookHandle == IntPtr.Zero)
        {
            throw new InvalidOperationException("マウス監視を開始できませんでした。");
        }
    }

    public void Stop()
    {
        if (this.hookHandle == IntPtr.Zero)
        {
            return;
        }

        _ = UnhookWindowsHookEx(this.hookHandle);
        // Clearing the handle lets Start install the hook again later.
        this.hookHandle = IntPtr.Zero;
    }

    private nint HookCallback(int nCode, nint wParam, nint lParam)
    {
        // Negative codes must be passed on without processing.
        if (nCode >= 0)
        {
            var hookData = Marshal.PtrToStructure<MouseHookStruct>(lParam);
            bool inCorner = this.IsTargetCorner(hookData.Point.X, hookData.Point.Y);
            string action = Properties.Settings.Default.MouseGestureAction ?? "MoveToCorner";
            int message = wParam.ToInt32();

            if (message == WmMouseMove)
            {
                string corner = Properties.Settings.Default.MouseGestureCorner ?? "BottomRight";
                if (action == "MoveToCorner")
                {
                    // With Anywhere, every move is a match, and only the 500 ms throttle in
                    // RaiseGesture limits how often the gesture fires.
                    if (corner == "Anywhere")
                    {
                        this.RaiseGesture();
                    }
                    else if (inCorner && !this.wasInCorner)
                    {
                        this.RaiseGesture();
                    }
                }

                this.wasInCorner = inCorner;
            }
            else if (message == WmRButtonDown)
            {
                this.rightButtonDown = true;
                this.rightButtonDownTime = DateTime.Now;
            }
            else if (message == WmLButtonDown)
            {
                if (inCorner)
                {
                    if (action == "LeftClick")
                    {
                        this.RaiseGesture();
                    }
                    else if (action == "RightLeftClick" && this.rightButtonDown)
                    {
                        this.RaiseGesture();
                    }
                }
            }
            else if (message == WmRButtonUp)
            {
                var pressTime = DateTime.Now - this.rightButtonDownTime;
                this.rightButtonDown = false;

                // The hold time is measured from the last right-button press, so a press of 800 ms
                // meets a 600 ms setting.
                if (inCorner && action == "RightLongPress" && pressTime.TotalMilliseconds >= Properties.Settings.Default.MouseLongPressMilliseconds)
                {
                    this.RaiseGesture();
                }

                this.ProcessRightClick(action, inCorner);
            }
        }

        return CallNextHookEx(this.hookHandle, nCode, wParam, lParam);
    }

    private void ProcessRightClick(string action, bool inCorner)
    {
        // Any right-button release outside the corner resets the count, so every click in a
        // sequence must land in the corner.
        if (!inCorner)
        {
            this.rightClickCount = 0;
            return;
        }

        var now = DateTime.Now;
        // With a 500 ms double-click time, releases at 0, 300 and 700 ms give counts 1, 2 and 3,
        // and a gap longer than 500 ms starts again at 1.
        if ((now - this.lastRightClickTime).TotalMilliseconds <= SystemInformation.DoubleClickTime)
        {
            this.rightClickCount++;
        }
        else
        {
            this.rightClickCount = 1;
        }

        this.lastRightClickTime = now;

        if (action == "RightDoubleClick" && this.rightClickCount == 2)
        {
            // The count is reset after firing, so the next click starts a new sequence.
            this.rightClickCount = 0;
            this.RaiseGesture();
        }
        else if (action == "RightTripleClick" && this.rightClickCount == 3)
        {
            this.rightClickCount = 0;
            this.RaiseGesture();
        }
    }

    private bool IsTargetCorner(int x, int y)
    {
        string corner = Properties.Settings.Default.MouseGestureCorner ?? "BottomRight";
        if (corner == "Anywhere")
        {
            return true;
        }

        // The corner is tested on the monitor that contains the cursor, so each monitor has its
        // own corners.
        var bounds = Screen.FromPoint(new System.Drawing.Point(x, y)).Bounds;
        // A margin below 1 is raised to 1. For example, with 1920x1080 bounds at the origin, a
        // margin of 5 and BottomRight, the test is x >= 1915 and y >= 1075.
        int margin = Math.Max(1, Properties.Settings.Default.MouseCornerMargin);

        // Any corner name that is not listed here never matches.
        return corner switch
        {
            "TopLeft" => x <= bounds.Left + margin && y <= bounds.Top + margin,
            "TopRight" => x >= bounds.Right - margin && y <= bounds.Top + margin,
            "BottomLeft" => x <= bounds.Left + margin && y >= bounds.Bottom - margin,
            "BottomRight" => x >= bounds.Right - margin && y >= bounds.Bottom - margin,
            _ => false
        };
    }

    private void RaiseGesture()
    {
        // lastGestureTime starts at DateTime.MinValue, so the first gesture always passes this
        // check.
        if ((DateTime.Now - this.lastGestureTime).TotalMilliseconds < 500)
        {
            return;
        }

        this.lastGestureTime = DateTime.Now;
        this.gestureDetected();
    }

    public void Dispose()
    {
        this.Stop();
    }

    private delegate nint LowLevelMouseProc(int nCode, nint wParam, nint lParam);

    private struct MousePoint
    {
        public int X;
        public int Y;
    }

    /// <summary>
    /// The fields follow the order the hook writes them in lParam, and PtrToStructure reads them in
    /// that sequence.
    /// </summary>
    private struct MouseHookStruct
    {
        public MousePoint Point;
        public uint MouseData;
        public uint Flags;
        public uint Time;
        public nint ExtraInfo;
    }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern nint SetWindowsHookEx(int hookId, LowLevelMouseProc hookFunction, nint moduleHandle, uint threadId);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnhookWindowsHookEx(nint hookHandle);

    [DllImport("user32.dll")]
    private static extern nint CallNextHookEx(nint hookHandle, int nCode, nint wParam, nint lParam);

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern nint GetModuleHandle(string moduleName);
}
