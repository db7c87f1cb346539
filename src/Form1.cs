using System;
using System.Collections;
using System.Diagnostics;
using System.Drawing;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using BrightExplorer.Properties;

/// <summary>
/// The main window: each tab hosts an explorer window, and the last tab opens new ones and holds
/// the favourites.
/// </summary>
public class Form1 : Form
{
	private const string ExplorerClass = "CabinetWClass";

	public static ArrayList arClosedPaths = new ArrayList();
	public ArrayList theExe = new ArrayList();
	public CustomTabControl tabControl1;
	public Label lblBrakes;
	public int windowsThreadMinPause = 50;
	public int windowsThreadMaxPause = 1000;
	public int MaxExplorerTabs = 30;
	public bool windowsThreadSleeping;
	public bool windowsThreadEnabled = true;
	public bool busyDraggingaTab;
	public bool cancelDrag;

	private Favourites favourites;
	private DateTime lastAdoption = DateTime.Now;

	public Form1()
	{
		theExe.Add("explorer.exe");
		InitializeComponent();
	}

	private void InitializeComponent()
	{
		ImageList imageList1 = new ImageList();
		TabPage newTabPage = new TabPage();
		this.lblBrakes = new Label();
		this.tabControl1 = new CustomTabControl(this);
		this.SuspendLayout();
		// A blank placeholder: the new-tab page's art is missing.
		imageList1.Images.Add(new Bitmap(16, 16));
		newTabPage.ImageIndex = 0;
		newTabPage.Controls.Add(NewSelectionBox());
		this.tabControl1.Dock = DockStyle.Fill;
		this.tabControl1.AllowDrop = true;
		this.tabControl1.ServiceMouseClicks = true;
		this.tabControl1.ImageList = imageList1;
		this.tabControl1.TabPages.Add(newTabPage);
		this.tabControl1.TabImageClick += new EventHandler<TabControlEventArgs>(this.tabControl1_TabImageClick);
		this.lblBrakes.Dock = DockStyle.Bottom;
		this.ClientSize = new Size(800, 600);
		this.Controls.Add(this.tabControl1);
		this.Controls.Add(this.lblBrakes);
		this.ResumeLayout(false);
	}

	protected override void OnLoad(EventArgs e)
	{
		base.OnLoad(e);
		TabPage newTabPage = tabControl1.TabPages[tabControl1.TabCount - 1];
		favourites = new Favourites(this);
		favourites.FormBorderStyle = FormBorderStyle.None;
		tabControl1.IsTabClosing(favourites.Handle, Handle);
		favourites.Show();
		newTabPage.Resize += new EventHandler(newTabPage_Resize);
		newTabPage_Resize(newTabPage, EventArgs.Empty);
		Thread windowsThread = new Thread(WindowsThread);
		windowsThread.IsBackground = true;
		windowsThread.Start();
		tabControl1.tabControlMonitor();
		RunExec(theExe[0].ToString(), Settings.Default.strFirstPath, true);
	}

	protected override void OnFormClosed(FormClosedEventArgs e)
	{
		// The tabs close while the message loop still runs: their hosted windows get WM_CLOSE.
		tabControl1.CloseAllTabs();
		base.OnFormClosed(e);
	}

	protected override void OnResize(EventArgs e)
	{
		windowsThreadSleeping = WindowState == FormWindowState.Minimized;
		base.OnResize(e);
	}

	private void newTabPage_Resize(object sender, EventArgs e)
	{
		favourites.Bounds = ((TabPage)sender).ClientRectangle;
	}

	private void tabControl1_TabImageClick(object sender, TabControlEventArgs e)
	{
		RunExec(theExe[0].ToString(), @"C:\", true);
	}

	private static CheckBox NewSelectionBox()
	{
		CheckBox cbSelected = new CheckBox();
		cbSelected.Name = "cbSelected";
		cbSelected.AutoSize = true;
		return cbSelected;
	}

	/// <summary>
	/// The top-level explorer windows that no tab has taken yet.
	/// </summary>
	private ArrayList FindExplorerWindows()
	{
		ArrayList windows = new ArrayList();
		IntPtr hWnd = IntPtr.Zero;
		while ((hWnd = NativeMethods.FindWindowEx(IntPtr.Zero, hWnd, ExplorerClass, null)) != IntPtr.Zero)
		{
			if (!ApplicationControl.WindowHandles.Contains(hWnd))
				windows.Add(hWnd);
		}
		return windows;
	}

	/// <summary>
	/// Adopts each new explorer window into a tab, then sleeps a tenth of the time since the last
	/// adoption, within the form's pauses; tabControlMonitor reads that time from lblBrakes.
	/// </summary>
	private void WindowsThread()
	{
		try
		{
			while (true)
			{
				int pause = windowsThreadMaxPause;
				if (windowsThreadEnabled && !windowsThreadSleeping)
				{
					foreach (IntPtr hWnd in FindExplorerWindows())
						this.Invoke(new Action<IntPtr>(AdoptWindow), hWnd);
					double sinceAdoption = (DateTime.Now - lastAdoption).TotalMilliseconds;
					this.Invoke((MethodInvoker)delegate { lblBrakes.Text = sinceAdoption.ToString(); });
					pause = Math.Min(Math.Max((int)((int)sinceAdoption * .1f), windowsThreadMinPause), windowsThreadMaxPause);
				}
				Thread.Sleep(pause);
			}
		}
		catch (InvalidOperationException)
		{
			// Invoke fails once the window has closed: the thread ends with it.
		}
	}

	private void AdoptWindow(IntPtr hWnd)
	{
		StringBuilder title = new StringBuilder(260);
		NativeMethods.GetWindowText(hWnd, title, title.Capacity);

		busyDraggingaTab = true;
		TabPage page = new TabPage(title.ToString());
		ApplicationControl appControl = new ApplicationControl(this);
		appControl.Name = "appControl";
		appControl.Dock = DockStyle.Fill;
		page.Controls.Add(NewSelectionBox());
		page.Controls.Add(appControl);
		tabControl1.TabPages.Insert(tabControl1.TabCount - 1, page);
		// Mono's TabControl keeps showing the old page when a page is inserted at the selected
		// index, so the selection goes to the last page before it comes to the new one.
		tabControl1.SelectedIndex = tabControl1.TabCount - 1;
		tabControl1.SelectedTab = page;
		appControl.Start(title.ToString(), true, hWnd);
		ApplicationControl.WindowHandles.Add(hWnd);
		lastAdoption = DateTime.Now;
		busyDraggingaTab = false;
	}

	/// <summary>
	/// Starts exe with the path as its one argument. With wait, returns the new explorer window
	/// once it is there (waiting 5 s at the most), else IntPtr.Zero.
	/// </summary>
	public IntPtr RunExec(string exe, string path, bool wait)
	{
		ArrayList before = FindExplorerWindows();
		// A backslash before the closing quote would escape it, so a trailing one is doubled.
		ProcessStartInfo info = new ProcessStartInfo(exe, "\"" + path + (path.EndsWith("\\") ? "\\" : "") + "\"");
		info.UseShellExecute = false;
		Process.Start(info);
		for (int tries = 0; wait && tries < 100; tries++)
		{
			foreach (IntPtr hWnd in FindExplorerWindows())
			{
				if (!before.Contains(hWnd))
					return hWnd;
			}
			Thread.Sleep(50);
		}
		return IntPtr.Zero;
	}

	public IntPtr FindControlWindowHandle(IntPtr parent, string className, string windowName)
	{
		return NativeMethods.FindWindowEx(parent, IntPtr.Zero, className, windowName);
	}

	/// <summary>
	/// Sets the page's window free on the desktop and removes the page. Its handle stays in
	/// WindowHandles, so the windows thread leaves it there.
	/// </summary>
	public void tabBreakout(int index, bool threadPaused)
	{
		// Ctrl+B calls this from the key thread: Mono's controls change on the UI thread only.
		if (InvokeRequired)
		{
			this.Invoke(new Action<int, bool>(tabBreakout), index, threadPaused);
			return;
		}
		if (!threadPaused)
			BeforeTabBreakout();
		TabPage page = tabControl1.TabPages[index];
		ApplicationControl appControl = page.Controls.Find("appControl", true)[0] as ApplicationControl;
		appControl.SetWindowFree(appControl.appWin);
		tabControl1.TabPages.Remove(page);
		page.Dispose();
		if (!threadPaused)
			AfterTabBreakout();
	}

	public void BeforeTabBreakout()
	{
		windowsThreadEnabled = false;
	}

	public void AfterTabBreakout()
	{
		windowsThreadEnabled = true;
	}

	public void BeforeSortingTabs()
	{
		windowsThreadEnabled = false;
	}

	public void AfterSortingTabs()
	{
		windowsThreadEnabled = true;
	}

	public void OnFormBorderHoveringOverTab(CustomTabControl ctc, int index, Point pt, MouseButtons mb, IntPtr hWnd)
	{
		if (mb == MouseButtons.Left && index < ctc.TabCount - 1)
			ctc.SelectedIndex = index;
	}
}
