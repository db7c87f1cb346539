/*
 * Drives the shared shell's tab control from the test thread. Every call that touches controls
 * goes through shell.On, and non-public members are reached by reflection. All classes in the
 * "Shell" collection run one after another, and each test starts from shell.Reset, which leaves
 * the start page first and the new-tab page last. These tests check the paint throttle, hiding and
 * showing pages, closing and breaking out all tabs, horizontal scroll messages and mnemonics.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The paint throttle and the tab control's other public calls.
/// </summary>
[Collection("Shell")]
public class ControlTests
{
	/// <summary>
	/// Reaches the control's non-public instance members: the Spause field, WndProc and
	/// ProcessMnemonic.
	/// </summary>
	private const BindingFlags Inside = BindingFlags.Instance | BindingFlags.NonPublic;
	private readonly Shell shell;

	public ControlTests(Shell shell)
	{
		this.shell = shell;
		shell.Reset();
	}

	private CustomTabControl Tabs
	{
		get { return shell.Tabs; }
	}

	[Fact]
	public void TheMonitorTurnsTheLabelIntoItsPauseAndPausesLongestWhileSleeping()
	{
		FieldInfo pause = typeof(CustomTabControl).GetField("Spause", Inside);
		Action<string, int> pauseFor = (text, expected) =>
		{
			shell.On(() => shell.Form.lblBrakes.Text = text);
			Shell.WaitFor(() => (int)pause.GetValue(Tabs) == expected, expected + " ms for " + text);
		};
		// The windows thread writes the label too: it is held until its pass is over.
		shell.Form.windowsThreadEnabled = false;
		Thread.Sleep(shell.Form.windowsThreadMaxPause + 300);

		// The label 1505.7 is read as 1505 ms since the last adoption; a tenth of that is 150.5,
		// which becomes 150.
		pauseFor("1505.7", 150);
		// Text that does not parse leaves the last pause in place.
		shell.On(() => shell.Form.lblBrakes.Text = "not a number");
		Thread.Sleep(1000);
		Assert.Equal(150, (int)pause.GetValue(Tabs));
		// A tenth of 99999 is 9999, which is capped at the maximum pause.
		pauseFor("99999", shell.Form.windowsThreadMaxPause);
		// A tenth of 1 is 0, which is raised to the minimum pause.
		pauseFor("1", shell.Form.windowsThreadMinPause);
		shell.Form.windowsThreadSleeping = true;
		// While the form is minimised, the pause is the maximum whatever the label says.
		pauseFor("1505.7", shell.Form.windowsThreadMaxPause);
		shell.Form.windowsThreadSleeping = false;
	}

	[Fact]
	public void HideTabAndShowTabPutPagesBackWhereTheyWere()
	{
		TabPage a = shell.Open(Shell.Unique("hide"));
		TabPage b = shell.Open(Shell.Unique("hide"));
		shell.On(() => b.Name = "hidden");
		// Holds the start page, a, b and the new-tab page, in that order.
		string[] all = shell.Texts();

		shell.On(() => Tabs.HideTab(a));
		Assert.Equal(new[] { all[0], all[2], "" }, shell.Texts());
		shell.On(() => Tabs.ShowTab(a));
		Assert.Equal(all, shell.Texts());

		shell.On(() => Tabs.HideTab("hidden"));
		Assert.Equal(new[] { all[0], all[1], "" }, shell.Texts());
		// Looking a page up by name ignores case.
		shell.On(() => Tabs.ShowTab("HIDDEN"));
		Assert.Equal(all, shell.Texts());

		// By index, 1 is page a again.
		shell.On(() => Tabs.HideTab(1));
		Assert.Equal(new[] { all[0], all[2], "" }, shell.Texts());
		shell.On(() => Tabs.ShowTab(1));
		Assert.Equal(all, shell.Texts());
	}

	[Fact]
	public void CloseAllTabsClosesEveryPageAndItsExplorer()
	{
		string first = Shell.Unique("all"), second = Shell.Unique("all");
		shell.Open(first);
		shell.Open(second);
		// Index 3 is the new-tab page, after the start page, first and second.
		TabPage last = shell.On(() => Tabs.TabPages[3]);
		// The start page and the new-tab page stay out of it, for the other tests.
		shell.Form.windowsThreadEnabled = false;
		shell.On(delegate
		{
			Tabs.TabPages.Remove(shell.StartPage);
			Tabs.TabPages.Remove(last);
		});
		try
		{
			shell.On(() => Tabs.CloseAllTabs());
			// No pages are left, not even the hosted ones.
			Assert.Equal(0, shell.On(() => Tabs.TabCount));
			Shell.WaitFor(() => !Shell.ExplorerRunning(first) && !Shell.ExplorerRunning(second), "the explorers to end");
		}
		finally
		{
			shell.On(delegate
			{
				Tabs.TabPages.Add(shell.StartPage);
				Tabs.TabPages.Add(last);
			});
		}
	}

	[Fact]
	public void BreakoutAllKeepsTheFirstPathAndComputer()
	{
		string first = Shell.Unique("out"), second = Shell.Unique("out");
		List<IntPtr> before = Shell.TopLevelExplorers();
		shell.Open("Computer");
		shell.Open(first);
		shell.Open(second);

		shell.On(() => Tabs.tabBreakoutAll());
		Assert.Equal(new[] { shell.StartPage.Text, "Computer", "" }, shell.Texts());
		// Exactly two windows are back on the desktop: the ones for first and second.
		Assert.Equal(2, Shell.TopLevelExplorers().Except(before).Count());
		// Breaking out frees the windows and does not end the explorers.
		Assert.True(Shell.ExplorerRunning(first) && Shell.ExplorerRunning(second));
	}

	[Fact]
	public void WmHScrollRaisesHScrollWithThePositionWhereTheLastScrollEnded()
	{
		List<ScrollEventArgs> scrolls = new List<ScrollEventArgs>();
		ScrollEventHandler record = (sender, e) => scrolls.Add(e);
		Tabs.HScroll += record;
		try
		{
			HScroll(ScrollEventType.EndScroll, 5);
			HScroll(ScrollEventType.ThumbTrack, 9);
			HScroll(ScrollEventType.ThumbTrack, 12);
		}
		finally
		{
			Tabs.HScroll -= record;
		}
		Assert.Equal(new[] { ScrollEventType.EndScroll, ScrollEventType.ThumbTrack, ScrollEventType.ThumbTrack }, scrolls.Select(e => e.Type).ToArray());
		Assert.Equal(new[] { 5, 9, 12 }, scrolls.Select(e => e.NewValue).ToArray());
		// Both ThumbTrack messages report 5 as their old value, which is where the EndScroll
		// stopped, and not 9 from the thumb's previous step.
		Assert.Equal(new[] { 5, 5 }, scrolls.Skip(1).Select(e => e.OldValue).ToArray());
	}

	private void HScroll(ScrollEventType type, int position)
	{
		MethodInfo wndProc = typeof(CustomTabControl).GetMethod("WndProc", Inside);
		// The message is WM_HSCROLL, whose wParam packs the scroll type in the low word and the
		// position in the high word. Position 5 with EndScroll (8) gives (5 << 16) | 8.
		Message m = Message.Create(shell.On(() => Tabs.Handle), 0x114, (IntPtr)((position << 16) | (int)type), IntPtr.Zero);
		shell.On(() => wndProc.Invoke(Tabs, new object[] { m }));
	}

	[Fact]
	public void AMnemonicSelectsItsPage()
	{
		// The ampersand makes m the mnemonic in the page's text.
		TabPage page = shell.Open("/tmp/tabshell-&mnemonic");
		MethodInfo processMnemonic = typeof(CustomTabControl).GetMethod("ProcessMnemonic", Inside);
		// Starting from index 0 makes the selection change visible.
		shell.On(() => Tabs.SelectedIndex = 0);
		Assert.True(shell.On(() => (bool)processMnemonic.Invoke(Tabs, new object[] { 'm' })));
		Assert.Equal(page, shell.On(() => Tabs.SelectedTab));
	}
}
