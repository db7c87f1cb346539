/*
 * Works the tab control through its context menu, real key presses and its drag handlers.
 * shell.Click selects tabs, with ctrl adding to the selection, and shell.Menu fires a menu item.
 * Tests also check closed-path recording, sorting, breakout, the Ctrl+B, Ctrl+T and Alt+arrow
 * keys, and dropping pages or files on tabs. Several tests assert windowsThreadEnabled afterwards,
 * because the sort and breakout paths switch the windows thread off while they run.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The tab menu, the keys the key thread watches, and dragging onto the tabs.
/// </summary>
[Collection("Shell")]
public class MenuTests
{
	private readonly Shell shell;

	public MenuTests(Shell shell)
	{
		this.shell = shell;
		shell.Reset();
	}

	[Fact]
	public void CloseSelectedTabsRecordsThemAndRestoreReopensTheNewest()
	{
		string first = Shell.Unique("close"), second = Shell.Unique("close"), kept = Shell.Unique("kept");
		shell.Open(first);
		shell.Open(second);
		shell.Open(kept);
		// A plain click selects the first tab; the ctrl-click adds the second.
		shell.Click(shell.OnTab(1, 8), 1, null);
		shell.Click(shell.OnTab(2, 8), 1, "ctrl");

		shell.Menu(1, tabs => tabs.deleteTabToolStripMenuItem);
		Assert.Equal(new[] { shell.StartPage.Text, kept, "" }, shell.Texts());
		// Closed paths are kept in closing order, with the newest last.
		Assert.Equal(new object[] { first, second }, Form1.arClosedPaths.ToArray());
		Shell.WaitFor(() => !Shell.ExplorerRunning(first) && !Shell.ExplorerRunning(second), "the closed tabs' explorers to end");

		shell.Menu(1, tabs => tabs.restoreTabToolStripMenuItem);
		Shell.WaitFor(() => shell.Page(second) != null, "the restored tab");
		// Restore reopens second, the newest, and leaves first on the list.
		Assert.Equal(new object[] { first }, Form1.arClosedPaths.ToArray());
	}

	[Fact]
	public void SortSelectedTabsSortsByTextAndKeepsTheLastPageLast()
	{
		shell.Open("/tmp/tabshell-sort-c");
		shell.Open("/tmp/tabshell-sort-a");
		shell.Open("/tmp/tabshell-sort-b");

		shell.Menu(1, tabs => tabs.sortTabToolStripMenuItem);
		string[] texts = shell.Texts();
		// The start page and the three opened pages are compared against their culture order.
		Assert.Equal(texts.Take(4).OrderBy(text => text, StringComparer.CurrentCulture), texts.Take(4));
		Assert.Equal("", texts[4]);
		// Sorting switches the windows thread back on when it is done.
		Assert.True(shell.Form.windowsThreadEnabled);
	}

	[Fact]
	public void BreakoutPutsTheWindowBackOnTheDesktopForGood()
	{
		string path = Shell.Unique("free");
		TabPage page = shell.Open(path);
		ApplicationControl hosted = shell.On(() => Shell.Hosted(page));
		shell.Click(shell.OnTab(1, 8), 1, null);

		shell.Menu(1, tabs => tabs.tabBreakoutToolStripMenuItem);
		Assert.Null(shell.Page(path));
		// With no parent and its old style back, the explorer is an ordinary desktop window again.
		Assert.Equal(IntPtr.Zero, Shell.GetParent(hosted.appWin));
		Assert.Equal(hosted.PreviousStyle, Shell.GetWindowLong(hosted.appWin, Shell.GWL_STYLE));
		Assert.True(shell.Form.windowsThreadEnabled);
		// Two of the longest pauses give the windows thread at least one full pass, and it still
		// must not take the window back.
		Thread.Sleep(2 * shell.Form.windowsThreadMaxPause);
		Assert.Null(shell.Page(path));
		Assert.Contains(hosted.appWin, Shell.TopLevelExplorers());
	}

	[Fact]
	public void CtrlBOpensATabAndBreaksItOut()
	{
		int count = shell.On(() => shell.Tabs.TabCount);
		var before = Shell.TopLevelExplorers();
		shell.Hold("ctrl+b");
		// The tab count first rises by one as the window is adopted, then drops back as it is
		// broken out.
		Shell.WaitFor(() => shell.On(() => shell.Tabs.TabCount) == count + 1, "Ctrl+B's tab");
		Shell.WaitFor(() => shell.On(() => shell.Tabs.TabCount) == count, "the tab to break out");
		IntPtr hWnd = Shell.TopLevelExplorers().Except(before).Single();
		// The freed handle stays in WindowHandles, so the windows thread does not adopt it again.
		Assert.Contains(hWnd, ApplicationControl.WindowHandles.Cast<IntPtr>());
		Assert.True(shell.Form.windowsThreadEnabled);

		// A tab that closes while Ctrl+B's opens leaves no more pages than before: after its wait
		// the key thread breaks nothing out, and the keys act again.
		Shell.PostMessage(hWnd, Shell.WM_CLOSE, IntPtr.Zero, IntPtr.Zero);
		Shell.WaitFor(() => Shell.TopLevelExplorers().Count == 0, "the free window to close");
		// The closing tab is removed after Ctrl+B's window appears, while the windows thread is
		// held off.
		TabPage closing = shell.Open(Shell.Unique("closing"));
		count = shell.On(() => shell.Tabs.TabCount);
		shell.Form.windowsThreadEnabled = false;
		shell.Hold("ctrl+b");
		Shell.WaitFor(() => Shell.TopLevelExplorers().Count == 1, "Ctrl+B's window");
		shell.On(delegate
		{
			shell.Tabs.TabPages.Remove(closing);
			closing.Dispose();
		});
		shell.Form.windowsThreadEnabled = true;
		// When adoption resumes, the new tab takes the removed page's place, so the count is back
		// to what it was.
		Shell.WaitFor(() => shell.On(() => shell.Tabs.TabCount) == count, "Ctrl+B's tab");
		// Six seconds outlasts RunExec's wait of 100 tries at 50 ms, so any late breakout would
		// already have happened.
		Thread.Sleep(6000);
		Assert.Equal(count, shell.On(() => shell.Tabs.TabCount));
		// Ctrl+T adding a tab shows the keys work again.
		shell.Hold("ctrl+t");
		Shell.WaitFor(() => shell.On(() => shell.Tabs.TabCount) == count + 1, "Ctrl+T's tab");
	}

	[Fact]
	public void AltLeftAndAltRightStayWithinTheFirstAndTheOneBeforeTheLast()
	{
		shell.Open(Shell.Unique("left"));
		shell.Open(Shell.Unique("right"));

		bool offTheUiThread = false;
		EventHandler changed = delegate { offTheUiThread |= shell.Tabs.InvokeRequired; };
		shell.On(() => shell.Tabs.SelectedIndexChanged += changed);

		// A selection box takes the focus: Mono's tab control moves on the arrows itself.
		Action<int, string> hold = delegate(int index, string keys)
		{
			shell.On(() => shell.Tabs.SelectedIndex = index);
			shell.On(() => Shell.Box(shell.Tabs.SelectedTab).Focus());
			shell.Hold(keys);
		};
		hold(1, "alt+Left");
		Shell.WaitFor(() => shell.On(() => shell.Tabs.SelectedIndex) == 0, "Alt+Left");
		// Alt+Left on the first tab stays put.
		hold(0, "alt+Left");
		Thread.Sleep(300);
		Assert.Equal(0, shell.On(() => shell.Tabs.SelectedIndex));
		hold(1, "alt+Right");
		Shell.WaitFor(() => shell.On(() => shell.Tabs.SelectedIndex) == 2, "Alt+Right");
		// Alt+Right on index 2, the one before the new-tab page, stays put.
		hold(2, "alt+Right");
		Thread.Sleep(300);
		Assert.Equal(2, shell.On(() => shell.Tabs.SelectedIndex));
		shell.On(() => shell.Tabs.SelectedIndexChanged -= changed);
		// Every selection change the keys caused ran on the UI thread.
		Assert.False(offTheUiThread);
	}

	[Fact]
	public void APageDroppedOnTheLastGoesBeforeItAndAFileDraggedOverATabSelectsIt()
	{
		TabPage a = shell.Open(Shell.Unique("a"));
		TabPage b = shell.Open(Shell.Unique("b"));
		TabPage c = shell.Open(Shell.Unique("c"));
		TabPage last = shell.On(() => shell.Tabs.TabPages[4]);

		Cursor.Position = shell.OnTab(4, 8);
		// Dropping page a on the new-tab page moves a just before it and selects it.
		Drag("OnDragDrop", new DataObject(a));
		Assert.Equal(new[] { shell.StartPage, b, c, a, last }, shell.On(() => shell.Tabs.TabPages.Cast<TabPage>().ToArray()));
		Assert.Equal(a, shell.On(() => shell.Tabs.SelectedTab));

		Cursor.Position = shell.OnTab(1, 8);
		DataObject file = new DataObject(DataFormats.FileDrop, new[] { "/tmp" });
		// Index 1 now holds b, so dragging a file over it selects b and offers a copy.
		Assert.Equal(DragDropEffects.Copy, Drag("OnDragOver", file));
		Assert.Equal(b, shell.On(() => shell.Tabs.SelectedTab));
		Cursor.Position = shell.OnTab(4, 8);
		// Over the new-tab page, a file drag is refused.
		Assert.Equal(DragDropEffects.None, Drag("OnDragOver", file));
	}

	/// <summary>
	/// What the control does when the drag reaches it at the pointer.
	/// </summary>
	private DragDropEffects Drag(string handler, IDataObject data)
	{
		// The event carries the pointer's screen position, allows every effect, and starts with
		// None, so the returned effect is whatever the handler set.
		DragEventArgs e = new DragEventArgs(data, 0, Cursor.Position.X, Cursor.Position.Y, DragDropEffects.All, DragDropEffects.None);
		MethodInfo method = typeof(CustomTabControl).GetMethod(handler, BindingFlags.Instance | BindingFlags.NonPublic);
		shell.On(() => method.Invoke(shell.Tabs, new object[] { e }));
		return e.Effect;
	}
}
