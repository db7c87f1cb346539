using System;
using System.IO;
using System.Text;
using System.Windows.Forms;

/// <summary>
/// The favourites tree on the main window's last page: each node shows a name and keeps a
/// folder path, which a double-click opens in a new tab.
/// </summary>
public class Favourites : Form
{
	public string sEditName;
	public string sEditPath;
	public Form1 CallingForm;

	private TreeView treeView1;
	private ContextMenuStrip contextMenuStrip1;

	public Favourites(Form1 Caller)
	{
		CallingForm = Caller;
		InitializeComponent();
		LoadData();
	}

	/// <summary>
	/// A plain text file in the user's application-data folder, one line a favourite: a tab for
	/// each level below the top, the name, a tab, the path.
	/// </summary>
	private static string DataFile
	{
		get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TabShell.Favourites.txt"); }
	}

	public void LoadData()
	{
		treeView1.Nodes.Clear();
		if (!File.Exists(DataFile))
			return;
		foreach (string line in File.ReadAllLines(DataFile))
		{
			string entry = line.TrimStart('\t');
			string[] fields = entry.Split('\t');
			TreeNodeCollection nodes = treeView1.Nodes;
			// A line one level deeper than the one before goes under the last node of that level.
			for (int level = line.Length - entry.Length; level > 0 && nodes.Count > 0; level--)
				nodes = nodes[nodes.Count - 1].Nodes;
			nodes.Add(fields[0]).Tag = fields.Length > 1 ? fields[1] : "";
		}
		treeView1.ExpandAll();
	}

	private void SaveData()
	{
		StringBuilder text = new StringBuilder();
		WriteNodes(treeView1.Nodes, 0, text);
		Directory.CreateDirectory(Path.GetDirectoryName(DataFile));
		File.WriteAllText(DataFile, text.ToString());
	}

	private static void WriteNodes(TreeNodeCollection nodes, int level, StringBuilder text)
	{
		foreach (TreeNode node in nodes)
		{
			text.Append('\t', level).Append(node.Text).Append('\t').Append(node.Tag).AppendLine();
			WriteNodes(node.Nodes, level + 1, text);
		}
	}

	/// <summary>
	/// Adds a favourite under the selected node, or beside it with makeSibling, and saves.
	/// </summary>
	public void AddToTree(string name, string path, bool makeSibling, bool selectNewNode)
	{
		TreeNode selected = treeView1.SelectedNode;
		TreeNodeCollection nodes = treeView1.Nodes;
		if (selected != null && !makeSibling)
			nodes = selected.Nodes;
		else if (selected != null && selected.Parent != null)
			nodes = selected.Parent.Nodes;
		TreeNode node = nodes.Add(name);
		node.Tag = path;
		if (selectNewNode)
			treeView1.SelectedNode = node;
		SaveData();
	}

	public void EditNode()
	{
		treeView1.SelectedNode.Text = sEditName;
		treeView1.SelectedNode.Tag = sEditPath;
		SaveData();
	}

	private void ShowAddFavourites(bool MakeSibling, bool ToEdit)
	{
		AddFavourites addFavourites = new AddFavourites();
		if (ToEdit)
			addFavourites.SetValues(treeView1.SelectedNode.Text, (string)treeView1.SelectedNode.Tag);
		addFavourites.DisplayMessage("Name", this, MakeSibling, ToEdit, false);
	}

	private void treeView1_NodeMouseDoubleClick(object sender, TreeNodeMouseClickEventArgs e)
	{
		string path = e.Node.Tag as string;
		if (!String.IsNullOrEmpty(path))
			CallingForm.RunExec(CallingForm.theExe[0].ToString(), path, true);
	}

	private void InitializeComponent()
	{
		this.treeView1 = new TreeView();
		this.contextMenuStrip1 = new ContextMenuStrip();
		this.SuspendLayout();
		this.contextMenuStrip1.Items.Add("Add Favourite", null, delegate { ShowAddFavourites(false, false); });
		this.contextMenuStrip1.Items.Add("Add Sibling", null, delegate { ShowAddFavourites(true, false); });
		this.contextMenuStrip1.Items.Add("Edit", null, delegate
		{
			if (treeView1.SelectedNode != null)
				ShowAddFavourites(false, true);
		});
		this.treeView1.Dock = DockStyle.Fill;
		this.treeView1.ContextMenuStrip = this.contextMenuStrip1;
		this.treeView1.NodeMouseDoubleClick += new TreeNodeMouseClickEventHandler(this.treeView1_NodeMouseDoubleClick);
		this.Controls.Add(this.treeView1);
		this.ResumeLayout(false);
	}
}
