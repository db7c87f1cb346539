/*
 * Embeds the top-level window of another program inside this panel so it appears as part of Form1.
 * Start gets a window handle, either by launching through the calling form's RunExec or from a
 * handle passed in, saves its style, clears it, reparents the window into the panel and sizes it
 * to fit. Resizes refit the hosted window, and SetWindowFree restores the saved style and detaches
 * it. Destroying the panel's handle or double-clicking posts a close message to the hosted window,
 * except that handle destruction leaves a freed window open.
 */
using System;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Collections;

[ToolboxBitmap(typeof(ApplicationControl), "AppControl.bmp")]
public class ApplicationControl : Panel
{
	private const int GWL_STYLE = -16;
	private const int SW_SHOWNORMAL = 1;
	private const uint WM_CLOSE = 0x0010;
	/// <summary>
	/// Pixels the hosted window is moved up and grown by when the OS major version is 6 with minor
	/// 2 or above and a certain child window is found, pushing its top strip out of view.
	/// </summary>
	private const int BorderFixupOffset = 31;

	//
	//  User32 API imports and declarations
	//
	private bool isInitialized;
	public IntPtr appWin;
	public IntPtr appControlHandle;
	private string exeName;
	private string exeArgument;
	private int creationOrder;
	public UInt32 procId;
	public bool isBreakout;
	public IntPtr previousStyle;

	public static ArrayList WindowHandles = new ArrayList();

	[DllImport("user32.dll", SetLastError = true)]

	public static extern UInt32 GetWindowThreadProcessId(IntPtr hWnd, out UInt32 lpdwProcessId);

	[DllImport("user32.dll")]
	private static extern int SetWindowLong(IntPtr hWnd, int nIndex, int dwNewLong);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtr")]
    private static extern IntPtr SetWindowLongPtr64(IntPtr hWnd, int nIndex, IntPtr dwNewLong);
    /// <summary>
    /// Chooses the entry point by pointer size: 64-bit processes call SetWindowLongPtr, 32-bit ones
    /// use SetWindowLong with the value cut to 32 bits.
    /// </summary>
    public static IntPtr SetWindowLongPtr(IntPtr hWnd, int nIndex, IntPtr dwNewLong)
    {
        if (IntPtr.Size == 8)
            return SetWindowLongPtr64(hWnd, nIndex, dwNewLong);
        else
            return new IntPtr(SetWindowLong(hWnd, nIndex, dwNewLong.ToInt32()));
    }

    [DllImport("user32.dll")]
	private static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);

	[DllImport("user32.dll", SetLastError = true)]

	private static extern bool MoveWindow(IntPtr hwnd, int x, int y, int cx, int cy, bool repaint);

	[DllImport("user32.dll", SetLastError = true)]

	private static extern bool ShowWindow(IntPtr hwnd, int x);

	[DllImport("user32.dll", SetLastError = true)]

	public static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

	[DllImport("user32.dll", SetLastError = true)]

	private static extern IntPtr SetParent(IntPtr hWndChild, IntPtr hWndNewParent);

	[DllImport("user32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]

	private static extern IntPtr GetParent(IntPtr hWnd);

	[Category("Data"), Description("Name of the executable to launch")]
	[DesignerSerializationVisibility(System.ComponentModel.DesignerSerializationVisibility.Visible)]

	public string ExeName {
		get {
			return exeName;
		}
		set {
			exeName = value;
		}
	}

	public string Argument {
		get {
			return exeArgument;
		}
		set {
			exeArgument = value;
		}
	}

	public int CreationOrder {
		get {
			return creationOrder;
		}
		set {
			creationOrder = value;
		}
	}

	public UInt32 ProcId {
		get {
			return procId;
		}
		set {
			procId = value;
		}
	}

	public bool IsBreakout {
		get {
			return isBreakout;
		}
		set {
			isBreakout = value;
		}
	}

	public IntPtr PreviousStyle {
		get {
			return previousStyle;
		}
		set {
			previousStyle = value;
		}
	}

	public Form1 CallingForm;

	//
	//  Control constructor
	//
	public ApplicationControl(Form1 Caller)
	{
		exeName = "";
		exeArgument = "";
		previousStyle = IntPtr.Zero;

		CallingForm = Caller;

		this.SuspendLayout();
		this.ResumeLayout(false);
	}

	/// <summary>
	/// Puts back the style saved in Start and detaches the window to the desktop; isBreakout then
	/// stops OnHandleDestroyed from closing it.
	/// </summary>
	public void SetWindowFree(IntPtr hWnd)
	{
		SetWindowLongPtr(hWnd, GWL_STYLE, previousStyle);
		SetParent(hWnd, IntPtr.Zero);
		isBreakout = true;
		ShowWindow(hWnd, SW_SHOWNORMAL);
	}

	//
	//  Locate and launch the process
	//
	public void Start(string strPath, bool nonExplorer, IntPtr nonExplorerWin)
	{
		IntPtr hwnd;
		IntPtr ctlWin;

		// Runs once per control: later calls do nothing, even when the first call found no window.
		if (this.isInitialized == false) {
			isInitialized = true;

			appWin = IntPtr.Zero;
			hwnd = IntPtr.Zero;

            // With nonExplorer true and a zero handle, hwnd stays zero and nothing is embedded.
            if (!nonExplorer)
			{
				hwnd = CallingForm.RunExec(CallingForm.theExe[0].ToString(), strPath, true);
			}
			else if (nonExplorerWin != IntPtr.Zero)
			{
				hwnd = nonExplorerWin;
			}

			if (hwnd != IntPtr.Zero) {
				appWin = hwnd;
				appControlHandle = this.Handle;

				procId = 0;

				isBreakout = false;

				// Saved before the style is cleared so that SetWindowFree can restore it.
				previousStyle = GetWindowLong(appWin, GWL_STYLE);

				try {
					hwnd = GetParent(appWin);

					// A zero style drops the caption and borders so the window can sit inside the
					// panel.
					SetWindowLongPtr(appWin, GWL_STYLE, IntPtr.Zero);
					GetParent(appWin);

					int highfixup = 0;

					if ((System.Environment.OSVersion.Version.Major == 6) && (System.Environment.OSVersion.Version.Minor >= 2))
                    {
                        ctlWin = CallingForm.FindControlWindowHandle(appWin, g.a("", 7), "");

                        if (ctlWin != IntPtr.Zero)
                            highfixup = BorderFixupOffset;
					}

					ShowWindow(appWin, SW_SHOWNORMAL);

					SetParent(appWin, this.Handle);
					// Example: with a 400x300 panel and the offset applied, the window goes to
					// (0,-31) at 400x331, so its top 31 pixels lie above the panel.
					MoveWindow(appWin, 0, -highfixup, this.ClientSize.Width, this.ClientSize.Height + highfixup, true);
				} catch (Exception e) {
					// Any failure while reparenting is reported in a message box instead of being
					// thrown.
					MessageBox.Show(string.Format(g.a("", 0), e.Message));
				}
			}
		}
	}

    protected override void OnVisibleChanged(EventArgs e)
    {
        base.OnVisibleChanged(e);
    }

	protected override void OnSizeChanged(EventArgs e)
	{
		this.Invalidate();
		base.OnSizeChanged(e);
	}

	//
	//  Destroy the desktop hosted window
	//
	protected override void OnHandleDestroyed(EventArgs e)
	{
		// Otherwise the close is posted, the handle cleared, and the message loop pumped with a
		// short pause so the hosted window can react before the panel goes away.
		if (appWin != IntPtr.Zero && isBreakout != true) {
			PostMessage(appWin, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
			appWin = IntPtr.Zero;

			this.Refresh();
			Application.DoEvents();
			System.Threading.Thread.Sleep(100);
		}
		base.OnHandleDestroyed(e);
	}

	//
	//  On a double click send the WM_CLOSE to the hosted application
	//
	protected override void OnDoubleClick(EventArgs e)
	{
		// Clearing appWin makes later resizes and handle destruction skip this window.
		if (appWin != IntPtr.Zero) {
			PostMessage(appWin, WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
			appWin = IntPtr.Zero;
		}
		base.OnDoubleClick(e);
	}

	public void myResize(EventArgs e)
	{
		IntPtr ctlWin;
		int offset;

        if (appWin != IntPtr.Zero)
        {
            offset = 0;

            if ((System.Environment.OSVersion.Version.Major == 6) && (System.Environment.OSVersion.Version.Minor >= 2))
            {
                ctlWin = CallingForm.FindControlWindowHandle(appWin, "WorkerW", g.a("", 7));

                if (ctlWin != IntPtr.Zero)
                    offset = BorderFixupOffset;
            }

            // Fits the window to the parent's client area, with the same upward shift as in Start.
            MoveWindow(appWin, 0, -offset, this.Parent.ClientSize.Width, this.Parent.ClientSize.Height + offset, true);
        }
	}

	protected override void OnResize(EventArgs e)
	{
		myResize(e);
		base.OnResize(e);
	}
}
