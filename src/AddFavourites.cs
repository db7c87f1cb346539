/*
 * Collects a name and a path for a favourites entry, new or edited, and hands it back to the
 * Favourites form that opened it. DisplayMessage must be called first: it stores the calling form
 * and the edit or sibling flags, then shows the window. On OK the input is checked, the matching
 * Favourites method runs, the form's data is reloaded and the dialog closes.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.IO;

public class AddFavourites : Form
{
	public bool isEdit;
	public Favourites origform;
	public bool MakeSib;
	public bool selectNewNode;

	private IContainer components;
	private TextBox txtName;
	private Button btnOk;
	private Label lblName;
	private TextBox txtPath;
	private Label lblPath;
	private FolderBrowserDialog folderBrowserDialog;
	private Button btnBrowse;
	private OpenFileDialog openFileDialog;
	private CheckBox chkMustExist;

	public AddFavourites()
	{
		InitializeComponent();
			// This call is required by the Windows Form Designer.
	}

	/// <summary>
	/// Fills both text boxes only; the mode still comes from DisplayMessage, so an edit needs both
	/// calls.
	/// </summary>
	public void SetValues(string Name, string path)
	{
		txtName.Text = Name;
		this.txtPath.Text = path;
	}

	public void DisplayMessage(string sLabelText, Favourites frm, bool MakeSibling, bool ToEdit, bool selectNew)
	{
		lblName.Text = sLabelText;
		selectNewNode = selectNew;

		origform = frm;
		MakeSib = MakeSibling;
		isEdit = ToEdit;
		if (ToEdit)
		{
			this.Text = g.a("", 2);
		}
		else
		{
			this.Text = g.a("", 6);
		}
		this.btnOk.Focus();

		base.Show();
	}

	private void btnOk_Click(object sender, EventArgs e)
	{
		// Rejects an empty name, certain texts in the name or path, or an empty path while the
		// must-exist box is ticked; with the box cleared an empty path passes.
		if (txtName.Text.Contains(g.a("", 6)) || txtName.Text.Contains(g.a("", 0)) || this.txtPath.Text.Contains(g.a("", 8)) || txtName.Text.Length == 0 || (this.txtPath.Text.Length == 0 && chkMustExist.Checked))
		{
			MessageBox.Show(g.a("", 7));
		}
		else if (!Directory.Exists(this.txtPath.Text) && !File.Exists(this.txtPath.Text) && chkMustExist.Checked)
		{
			MessageBox.Show(g.a("", 6));
		}
		else
		{
			// Reaching here, the path exists as a folder or file, or the must-exist box is
			// cleared. Edit wins over MakeSib, and the edit values go through the form's sEditName
			// and sEditPath fields, set before EditNode is called.
			if (this.isEdit)
			{
				this.origform.sEditName = txtName.Text;
				this.origform.sEditPath = this.txtPath.Text;
				this.origform.EditNode();
			}
			else if (this.MakeSib)
			{
				this.origform.AddToTree(txtName.Text, this.txtPath.Text, true, false);
			}
			else
			{
				this.origform.AddToTree(txtName.Text, this.txtPath.Text, false, false);
			}

			// The reload runs after every successful add or edit, before the dialog closes.
			this.origform.LoadData();
			Close();
		}
	}

	private void btnBrowse_Click(object sender, EventArgs e)
	{
		// Browsing picks folders only; a file path has to be typed or dropped.
		DialogResult dialogResult = this.folderBrowserDialog.ShowDialog();
		if (dialogResult == DialogResult.OK)
		{
			this.txtPath.Text = this.folderBrowserDialog.SelectedPath;
		}
	}

	private void txtPath_DragEnter(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			e.Effect = DragDropEffects.Copy;
		}
		else
		{
			e.Effect = DragDropEffects.None;
		}
	}

	private void txtPath_DragDrop(object sender, DragEventArgs e)
	{
		if (e.Data.GetDataPresent(DataFormats.FileDrop))
		{
			string[] sourceFileNames = (string[])e.Data.GetData(DataFormats.FileDrop);
			// Only the first dropped item is kept; any others are ignored.
			this.txtPath.Text = sourceFileNames[0];
		}
	}

	protected override void Dispose(bool disposing)
	{
		if (disposing && this.components != null)
		{
			this.components.Dispose();
		}
		base.Dispose(disposing);
	}

	private void InitializeComponent()
	{
		this.txtName = new TextBox();
		this.btnOk = new Button();
		this.lblName = new Label();
		this.txtPath = new TextBox();
		this.lblPath = new Label();
		this.folderBrowserDialog = new FolderBrowserDialog();
		this.btnBrowse = new Button();
		this.openFileDialog = new OpenFileDialog();
		this.chkMustExist = new CheckBox();
		base.SuspendLayout();
		this.txtName.Location = new Point(12, 25);
		this.txtName.Name = g.a("", 7);
		this.txtName.Size = new System.Drawing.Size(264, 20);
		this.txtName.TabIndex = 0;
		this.btnOk.DialogResult = DialogResult.OK;
		this.btnOk.Location = new Point(12, 113);
		this.btnOk.Name = g.a("", 1);
		this.btnOk.Size = new System.Drawing.Size(264, 23);
		this.btnOk.TabIndex = 1;
		this.btnOk.Text = g.a("", 7);
		this.btnOk.UseVisualStyleBackColor = true;
		this.btnOk.Click += new EventHandler(this.btnOk_Click);
		this.lblName.AutoSize = true;
		this.lblName.Location = new Point(9, 9);
		this.lblName.Name = g.a("", 0);
		this.lblName.Size = new System.Drawing.Size(39, 13);
		this.lblName.TabIndex = 2;
		this.lblName.Text = g.a("", 2);
		this.txtPath.AllowDrop = true;
		this.txtPath.Location = new Point(12, 64);
		this.txtPath.Name = g.a("", 6);
		this.txtPath.Size = new System.Drawing.Size(224, 20);
		this.txtPath.TabIndex = 3;
		this.txtPath.Text = g.a("", 2);
		this.txtPath.DragDrop += new DragEventHandler(this.txtPath_DragDrop);
		this.txtPath.DragEnter += new DragEventHandler(this.txtPath_DragEnter);
		this.lblPath.AutoSize = true;
		this.lblPath.Location = new Point(9, 48);
		this.lblPath.Name = g.a("", 3);
		this.lblPath.Size = new System.Drawing.Size(29, 13);
		this.lblPath.TabIndex = 4;
		this.lblPath.Text = g.a("", 8);
		this.folderBrowserDialog.SelectedPath = g.a("", 5);
		this.btnBrowse.AllowDrop = true;
		this.btnBrowse.Location = new Point(242, 64);
		this.btnBrowse.Name = g.a("", 3);
		this.btnBrowse.Size = new System.Drawing.Size(34, 21);
		this.btnBrowse.TabIndex = 5;
		this.btnBrowse.Text = g.a("", 8);
		this.btnBrowse.UseVisualStyleBackColor = true;
		this.btnBrowse.Click += new EventHandler(this.btnBrowse_Click);
		this.openFileDialog.FileName = g.a("", 1);
		this.chkMustExist.AutoSize = true;
		this.chkMustExist.Checked = true;
		this.chkMustExist.CheckState = CheckState.Checked;
		this.chkMustExist.Location = new Point(12, 90);
		this.chkMustExist.Name = g.a("", 5);
		this.chkMustExist.Size = new System.Drawing.Size(89, 17);
		this.chkMustExist.TabIndex = 6;
		this.chkMustExist.Text = g.a("", 6);
		this.chkMustExist.UseVisualStyleBackColor = true;
		this.AutoScaleDimensions = new SizeF(6f, 13f);
		this.AutoScaleMode = AutoScaleMode.Font;
		base.ClientSize = new System.Drawing.Size(288, 146);
		base.Controls.Add(this.chkMustExist);
		base.Controls.Add(this.btnBrowse);
		base.Controls.Add(this.lblPath);
		base.Controls.Add(this.txtPath);
		base.Controls.Add(this.lblName);
		base.Controls.Add(this.btnOk);
		base.Controls.Add(this.txtName);
		base.FormBorderStyle = FormBorderStyle.FixedToolWindow;
		base.MaximizeBox = false;
		base.MinimizeBox = false;
		base.Name = g.a("", 4);
		base.ShowIcon = false;
		base.StartPosition = FormStartPosition.CenterParent;
		this.Text = g.a("", 0);
		base.CenterToParent();
		base.ResumeLayout(false);
		base.PerformLayout();
	}
}
