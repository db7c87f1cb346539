/*
 * Tests driving the real main window through the shared Shell fixture, which resets it before each
 * test to the start page and the new-tab page. A test opens explorer tabs with RunExec or with key
 * presses and clicks sent through xdotool, then checks the tab texts, the selection boxes, the
 * hosted window handles and whether the explorer processes still run. All tests share one form, so
 * each leans on that reset for its tab indexes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using BrightExplorer.Properties;
using Xunit;

/// <summary>
/// Starting, opening, closing and selecting tabs, and the windows they host.
/// </summary>
[Collection("Shell")]
public class TabTests
{
	/// <summary>
	/// The one fixture instance that xUnit hands to every class in the "Shell" collection.
	/// </summary>
	private readonly Shell shell;

	public TabTests(Shell shell)
	{
		this.shell = shell;
		// Each test starts from two pages, the start page at index 0 and the new-tab page at 1,
		// with no free explorer windows left over.
		shell.Reset();
	}

	[Fact]
	public void StartHostsTheFirstPathAndEndsWithTheNewTabPage()
	{
		ApplicationControl hosted = shell.On(() => Shell.Hosted(shell.StartPage));
		Assert.Equal(0, shell.IndexOf(shell.StartPage));
		Assert.Equal(Settings.Default.strFirstPath, shell.StartPage.Text);
		// The explorer must be a child of the hosted control, found by its class and by a title
		// equal to the first path.
		Assert.Equal(hosted.appWin, Shell.FindWindowEx(hosted.Handle, IntPtr.Zero, "CabinetWClass", Settings.Default.strFirstPath));

		TabPage newTabPage = shell.On(() => shell.Tabs.TabPages[1]);
		Assert.Equal("", newTabPage.Text);
		Assert.Equal(0, newTabPage.ImageIndex);
		Assert.Single(newTabPage.Controls.OfType<Favourites>());
	}

	[Fact]
	public void CtrlTTheImageAndRunExecEachOpenATabBeforeTheLast()
	{
		shell.Hold("ctrl+t");
		Shell.WaitFor(() => shell.Texts().Length > 2, "Ctrl+T's tab");
		// Held over several passes of the key thread, the keys still open one tab.
		Thread.Sleep(2 * shell.Form.windowsThreadMaxPause);
		// The new tab holds C:\ and sits between the start page and the new-tab page.
		Assert.Equal(new[] { shell.StartPage.Text, @"C:\", "" }, shell.Texts());

		int count = shell.On(() => shell.Tabs.TabCount);
		// A point 10 pixels into the last tab, the new-tab image, which opens another tab before
		// itself.
		shell.Click(shell.OnTab(count - 1, 10), 1, null);
		Shell.WaitFor(() => shell.Texts().Length > count, "the new-tab image's tab");

		string path = Shell.Unique("run");
		// On the UI thread, as ApplicationControl.Start calls it: the windows thread adopts the
		// window after it has been found.
		IntPtr hWnd = shell.On(() => shell.Form.RunExec(shell.Form.theExe[0].ToString(), path, true));
		Assert.NotEqual(IntPtr.Zero, hWnd);
		Shell.WaitFor(() => shell.Page(path) != null, "RunExec's tab");
		string[] texts = shell.Texts();
		Assert.Equal(new[] { path, "" }, texts.Skip(texts.Length - 2));
		Assert.Equal(hWnd, shell.On(() => Shell.Hosted(shell.Page(path)).appWin));
		Assert.Contains(hWnd, ApplicationControl.WindowHandles.Cast<IntPtr>());
	}

	[Fact]
	public void TheXClosesATabAndItsExplorerUnlessATabClosingHandlerCancels()
	{
		string first = Shell.Unique("first"), second = Shell.Unique("second");
		TabPage firstPage = shell.Open(first);
		TabPage secondPage = shell.Open(second);

		// The page before the last one closes, and the focus goes to the page before it.
		shell.Click(shell.On(() => shell.Tabs.PointToScreen(Center(shell.Tabs.GetTabCloserRect(2)))), 1, null);
		Shell.WaitFor(() => shell.Page(second) == null, "the tab to close");
		Assert.Equal(firstPage, shell.On(() => shell.Tabs.SelectedTab));
		Shell.WaitFor(() => !Shell.ExplorerRunning(second), "the explorer to end");

		EventHandler<TabControlCancelEventArgs> cancel = (sender, e) => e.Cancel = true;
		shell.Tabs.TabClosing += cancel;
		try
		{
			shell.Open(Shell.Unique("third"));
			// After the third opens, the pages are start 0, first 1, third 2, new-tab 3, so this
			// is the first tab's closer, and the cancelling handler keeps it at index 1.
			shell.Click(shell.On(() => shell.Tabs.PointToScreen(Center(shell.Tabs.GetTabCloserRect(1)))), 1, null);
			Assert.Equal(1, shell.IndexOf(firstPage));
			Assert.True(Shell.ExplorerRunning(first));
		}
		finally
		{
			shell.Tabs.TabClosing -= cancel;
		}
	}

	[Fact]
	public void ClickCtrlClickAndShiftClickSetTheSelectionBoxes()
	{
		shell.Open(Shell.Unique("a"));
		shell.Open(Shell.Unique("b"));
		shell.Open(Shell.Unique("c"));

		// Five pages: start 0, a 1, b 2, c 3, new-tab 4; each array gives their boxes in that
		// order.
		shell.Click(shell.OnTab(1, 8), 1, null);
		Assert.Equal(new[] { false, true, false, false, false }, shell.Checked());
		shell.Click(shell.OnTab(3, 8), 1, "ctrl");
		Assert.Equal(new[] { false, true, false, true, false }, shell.Checked());
		shell.Click(shell.OnTab(1, 8), 1, "ctrl");
		Assert.Equal(new[] { false, false, false, true, false }, shell.Checked());
		// A plain click makes its page the anchor; Shift+click selects from there to its page.
		shell.Click(shell.OnTab(2, 8), 1, null);
		shell.Click(shell.OnTab(0, 8), 1, "shift");
		Assert.Equal(new[] { true, true, true, false, false }, shell.Checked());
	}

	[Fact]
	public void TheHostedWindowFollowsThePageSizeAndClosesWithItsPage()
	{
		string path = Shell.Unique("sized");
		TabPage page = shell.Open(path);
		IntPtr hWnd = shell.On(() => Shell.Hosted(page).appWin);
		// Grows the form by 120 by 80; the pixel 3 in from the page's lower right corner must then
		// belong to the hosted window, which shows that it resized with the page.
		shell.On(() => shell.Form.ClientSize = new Size(shell.Form.ClientSize.Width + 120, shell.Form.ClientSize.Height + 80));
		Thread.Sleep(500);
		Point corner = shell.On(() => page.PointToScreen(new Point(page.ClientSize.Width - 3, page.ClientSize.Height - 3)));
		Assert.Equal(hWnd, Shell.WindowFromPhysicalPoint(corner));

		shell.On(delegate
		{
			// Removing and disposing the page, without its closer, must still end its explorer.
			shell.Tabs.TabPages.Remove(page);
			page.Dispose();
		});
		Shell.WaitFor(() => !Shell.ExplorerRunning(path), "the explorer to end with its page");
	}

	private static Point Center(Rectangle rectangle)
	{
		// Halves round down: a rectangle at X 10 with width 15 gives X 17.
		return new Point(rectangle.X + rectangle.Width / 2, rectangle.Y + rectangle.Height / 2);
	}
}
