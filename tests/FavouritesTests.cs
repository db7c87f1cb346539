/*
 * Checks that the favourites tree loads from its text file, changes through AddToTree and
 * EditNode, and reads back the same after saving. It also checks that double-clicking a node opens
 * the node's path in a new tab. Describe renders a tree as name=path pairs, with each node's
 * children in brackets, so a whole tree can be compared as one string.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The favourites tree on the new-tab page and its file.
/// </summary>
[Collection("Shell")]
public class FavouritesTests
{
	private readonly Shell shell;
	private readonly Favourites favourites;
	private readonly TreeView tree;

	public FavouritesTests(Shell shell)
	{
		this.shell = shell;
		shell.Reset();
		// Leading tabs give depth: Etc sits under Home, Deep under Etc, and Root is back at the
		// top.
		File.WriteAllText(shell.FavouritesFile, "Home\t/tmp\n\tEtc\t/etc\n\t\tDeep\t/etc/deep\nRoot\t/\n");
		// After the reset, index 1 is the new-tab page, which holds the favourites form.
		favourites = shell.On(() => shell.Tabs.TabPages[1].Controls.OfType<Favourites>().Single());
		tree = shell.On(() => favourites.Controls.OfType<TreeView>().Single());
		shell.On(() => favourites.LoadData());
	}

	private string Tree()
	{
		return shell.On(() => Describe(tree.Nodes));
	}

	private static string Describe(TreeNodeCollection nodes)
	{
		return string.Join(" ", nodes.Cast<TreeNode>().Select(node => node.Text + "=" + node.Tag + (node.Nodes.Count > 0 ? " (" + Describe(node.Nodes) + ")" : "")));
	}

	[Fact]
	public void LoadDataShowsTheFilesTree()
	{
		Assert.Equal("Home=/tmp (Etc=/etc (Deep=/etc/deep)) Root=/", Tree());
	}

	[Fact]
	public void AddToTreeAndEditNodeChangeTheTreeAndTheFile()
	{
		shell.On(delegate
		{
			tree.SelectedNode = tree.Nodes[0].Nodes[0];
			// With Etc selected, the new node goes under Etc, after Deep.
			favourites.AddToTree("Child", "/child", false, false);
			// The selection is still Etc, so makeSibling puts the node in Etc's parent, under
			// Home.
			favourites.AddToTree("Sibling", "/sibling", true, false);
			tree.SelectedNode = tree.Nodes[1];
			favourites.sEditName = "Top";
			favourites.sEditPath = "/top";
			// Root is selected, so the edit renames Root and changes its path.
			favourites.EditNode();
		});
		string expected = "Home=/tmp (Etc=/etc (Deep=/etc/deep Child=/child) Sibling=/sibling) Top=/top";
		Assert.Equal(expected, Tree());
		// Reloading from the file must give the same tree, so every change was saved.
		shell.On(() => favourites.LoadData());
		Assert.Equal(expected, Tree());
	}

	[Fact]
	public void DoubleClickingAFavouriteOpensItInANewTab()
	{
		File.WriteAllText(shell.FavouritesFile, "Favourite\t" + Shell.Unique("favourite") + "\n");
		string path = shell.On(delegate
		{
			favourites.LoadData();
			// The last page is selected so that the tree is on screen to click.
			shell.Tabs.SelectedIndex = shell.Tabs.TabCount - 1;
			return (string)tree.Nodes[0].Tag;
		});
		Point node = shell.On(() => tree.PointToScreen(new Point(tree.Nodes[0].Bounds.X + 5, tree.Nodes[0].Bounds.Y + tree.Nodes[0].Bounds.Height / 2)));
		// xdotool clicks twice, 80 ms apart, a few pixels into the node's label.
		Shell.Xdo("mousemove " + node.X + " " + node.Y + " click --repeat 2 --delay 80 1");
		Shell.WaitFor(() => shell.Page(path) != null, "the favourite's tab");
		// Only the favourite's tab is added between the start page and the new-tab page.
		Assert.Equal(new[] { path, "" }, shell.Texts().Skip(1));
	}
}
