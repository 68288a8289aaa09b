/*
 * A Windows Forms dialog collects an output folder, file name, file type and separator, then
 * passes them to SQLDriver.ExportDatabase. The inputs appear one after another: typing a path
 * shows the name box, typing a name shows the type combo, and choosing a type shows the separator.
 * On OK the inputs are checked in order, the separator is padded with spaces, the full path is
 * built into two static fields, and the export runs.
 */
using System;
using System.ComponentModel;
using System.Windows.Forms;

namespace eKasaRestServer
{
	public class ExportDB : Form
	{
		private IContainer components;

		private Panel panel2;

		private Button buttonOK;

		private Label labelExt;

		private Label label1;

		private Panel panel1;

		private ComboBox comboBoxExt;

		private Label labelSeparator;

		private TextBox textBoxSeparator;

		private Label label3;

		private FolderBrowserDialog folderBrowserDialog;

		private Button button1;

		private TextBox textBoxPath;

		private TextBox textBoxFileName;

		private Label labelFileName;

		private StatusStrip statusStrip;

		private ToolStripStatusLabel toolStripStatusLabel1;

		private ToolStripProgressBar progressBar;

		public static string exportPath = string.Empty;

		public static string exportSeparator = " ,";

		public ExportDB()
		{
			InitializeComponent();
		}

		private void ExportDB_Load(object sender, EventArgs e)
		{
			// The comma is filled in at load, before any type is chosen, so the separator check
			// passes by default.
			textBoxSeparator.Text = ",";
		}

		private void ComboBoxExt_SelectedIndexChanged(object sender, EventArgs e)
		{
			labelSeparator.Visible = true;
			textBoxSeparator.Visible = true;
			// Index 0 (CSV) puts back the comma and locks the separator box.
			if (comboBoxExt.SelectedIndex == 0)
			{
				textBoxSeparator.Text = ",";
				textBoxSeparator.ReadOnly = true;
			}
			else
			{
				textBoxSeparator.ReadOnly = false;
			}
		}

		private void ButtonOK_Click(object sender, EventArgs e)
		{
			SQLDriver sql = new SQLDriver();
			// The setting is read before validation, and its second element decides in the catch
			// whether the stack trace is shown.
			string[] developerMode = sql.Get("DeveloperMode");
			statusStrip.Visible = true;
			progressBar.Value = 20;
			// Only the first empty input is reported, in the order path, name, type, separator.
			// Control then falls through to the lines that hide the status strip.
			if (textBoxPath.Text.Length <= 0)
			{
				MessageBox.Show("Nieje zadaná cesta výstupného súboru", "Chybné údaje", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else if (textBoxFileName.Text.Length <= 0)
			{
				MessageBox.Show("Nieje zadaný názov výstupného súboru", "Chybné údaje", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else if (comboBoxExt.Text.Length <= 0)
			{
				MessageBox.Show("Nieje zadaný typ výstupného súboru", "Chybné údaje", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else if (textBoxSeparator.Text.Length <= 0)
			{
				MessageBox.Show("Nieje zadaný separátor", "Chybné údaje", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
			else
			{
				try
				{
					progressBar.Value = 50;
					// The separator is wrapped in single spaces, so "," becomes " , ", and this
					// padded form is what ExportDatabase receives.
					exportSeparator = " " + textBoxSeparator.Text + " ";
					// Any index other than 1 gives .csv, including -1 when text is typed into the
					// combo instead of picked from it.
					string extension = ".csv";
					if (comboBoxExt.SelectedIndex == 0)
					{
						extension = ".csv";
					}
					else if (comboBoxExt.SelectedIndex == 1)
					{
						extension = ".txt";
					}
					// For example, folder "C:/Data", name "db" and TXT give "C:/Data/db.txt".
					exportPath = textBoxPath.Text + "/" + textBoxFileName.Text + extension;
					progressBar.Value = 90;
					sql.ExportDatabase(exportSeparator, exportPath);
					progressBar.Value = 100;
					MessageBox.Show("Export databázy prebehol úspešne", "Export Databázy", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					// The dialog closes only on success. After an error it stays open so the user
					// can correct the inputs.
					Close();
				}
				catch (Exception ex)
				{
					new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
					if (developerMode[1].Equals("true"))
					{
						MessageBox.Show(ex.Message + Environment.NewLine + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
					else
					{
						MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Hand);
					}
				}
			}
			// This runs after a validation message, after success and after a caught error alike.
			progressBar.Value = 100;
			statusStrip.Visible = false;
		}

		private void Button1_Click(object sender, EventArgs e)
		{
			if (folderBrowserDialog.ShowDialog() == DialogResult.OK)
			{
				string selectedPath = folderBrowserDialog.SelectedPath;
				// Backslashes become forward slashes, matching the "/" used when exportPath is
				// built.
				textBoxPath.Text = selectedPath.Replace('\\', '/');
			}
		}

		private void TextBoxPath_TextChanged(object sender, EventArgs e)
		{
			labelFileName.Visible = true;
			textBoxFileName.Visible = true;
		}

		private void TextBoxFileName_Leave(object sender, EventArgs e)
		{
			// Only a warning is shown, and the name text is left unchanged.
			if (textBoxFileName.Text.Contains("."))
			{
				int startIndex = textBoxFileName.Text.LastIndexOf('.');
				string extension = textBoxFileName.Text.Substring(startIndex);
				MessageBox.Show(string.Format("Názov súboru nemôže obsahovať príponu súboru ({0}) !", extension), "Chybná prípona súboru", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
			}
		}

		private void TextBoxFileName_TextChanged(object sender, EventArgs e)
		{
			labelExt.Visible = true;
			comboBoxExt.Visible = true;
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ExportDB));
			panel2 = new System.Windows.Forms.Panel();
			statusStrip = new System.Windows.Forms.StatusStrip();
			toolStripStatusLabel1 = new System.Windows.Forms.ToolStripStatusLabel();
			progressBar = new System.Windows.Forms.ToolStripProgressBar();
			textBoxFileName = new System.Windows.Forms.TextBox();
			labelFileName = new System.Windows.Forms.Label();
			textBoxPath = new System.Windows.Forms.TextBox();
			button1 = new System.Windows.Forms.Button();
			label3 = new System.Windows.Forms.Label();
			labelSeparator = new System.Windows.Forms.Label();
			textBoxSeparator = new System.Windows.Forms.TextBox();
			comboBoxExt = new System.Windows.Forms.ComboBox();
			buttonOK = new System.Windows.Forms.Button();
			labelExt = new System.Windows.Forms.Label();
			label1 = new System.Windows.Forms.Label();
			panel1 = new System.Windows.Forms.Panel();
			folderBrowserDialog = new System.Windows.Forms.FolderBrowserDialog();
			panel2.SuspendLayout();
			statusStrip.SuspendLayout();
			panel1.SuspendLayout();
			SuspendLayout();
			panel2.BackColor = System.Drawing.Color.White;
			panel2.Controls.Add(statusStrip);
			panel2.Controls.Add(textBoxFileName);
			panel2.Controls.Add(labelFileName);
			panel2.Controls.Add(textBoxPath);
			panel2.Controls.Add(button1);
			panel2.Controls.Add(label3);
			panel2.Controls.Add(labelSeparator);
			panel2.Controls.Add(textBoxSeparator);
			panel2.Controls.Add(comboBoxExt);
			panel2.Controls.Add(buttonOK);
			panel2.Controls.Add(labelExt);
			panel2.Location = new System.Drawing.Point(0, 42);
			panel2.Name = "panel2";
			panel2.Size = new System.Drawing.Size(514, 160);
			panel2.TabIndex = 6;
			statusStrip.Dock = System.Windows.Forms.DockStyle.None;
			statusStrip.Items.AddRange(new System.Windows.Forms.ToolStripItem[2]
			{
				toolStripStatusLabel1,
				progressBar
			});
			statusStrip.Location = new System.Drawing.Point(0, 134);
			statusStrip.Name = "statusStrip";
			statusStrip.Size = new System.Drawing.Size(160, 22);
			statusStrip.TabIndex = 11;
			statusStrip.Text = "statusStrip1";
			statusStrip.Visible = false;
			toolStripStatusLabel1.Name = "toolStripStatusLabel1";
			toolStripStatusLabel1.Size = new System.Drawing.Size(41, 17);
			toolStripStatusLabel1.Text = "Export";
			progressBar.Name = "progressBar";
			progressBar.Size = new System.Drawing.Size(100, 16);
			textBoxFileName.Location = new System.Drawing.Point(103, 53);
			textBoxFileName.Name = "textBoxFileName";
			textBoxFileName.Size = new System.Drawing.Size(136, 20);
			textBoxFileName.TabIndex = 10;
			textBoxFileName.Visible = false;
			textBoxFileName.TextChanged += new System.EventHandler(TextBoxFileName_TextChanged);
			textBoxFileName.Leave += new System.EventHandler(TextBoxFileName_Leave);
			labelFileName.AutoSize = true;
			labelFileName.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			labelFileName.Location = new System.Drawing.Point(14, 55);
			labelFileName.Name = "labelFileName";
			labelFileName.Size = new System.Drawing.Size(82, 15);
			labelFileName.TabIndex = 9;
			labelFileName.Text = "Názov súboru";
			labelFileName.Visible = false;
			textBoxPath.Location = new System.Drawing.Point(76, 16);
			textBoxPath.Name = "textBoxPath";
			textBoxPath.Size = new System.Drawing.Size(324, 20);
			textBoxPath.TabIndex = 8;
			textBoxPath.TextChanged += new System.EventHandler(TextBoxPath_TextChanged);
			button1.Location = new System.Drawing.Point(415, 14);
			button1.Name = "button1";
			button1.Size = new System.Drawing.Size(89, 23);
			button1.TabIndex = 7;
			button1.Text = "Vybrať cestu";
			button1.UseVisualStyleBackColor = true;
			button1.Click += new System.EventHandler(Button1_Click);
			label3.AutoSize = true;
			label3.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			label3.Location = new System.Drawing.Point(14, 17);
			label3.Name = "label3";
			label3.Size = new System.Drawing.Size(56, 15);
			label3.TabIndex = 6;
			label3.Text = "Uložiť do";
			labelSeparator.AutoSize = true;
			labelSeparator.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			labelSeparator.Location = new System.Drawing.Point(14, 93);
			labelSeparator.Name = "labelSeparator";
			labelSeparator.Size = new System.Drawing.Size(61, 15);
			labelSeparator.TabIndex = 5;
			labelSeparator.Text = "Separátor";
			labelSeparator.Visible = false;
			textBoxSeparator.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			textBoxSeparator.Location = new System.Drawing.Point(103, 92);
			textBoxSeparator.Name = "textBoxSeparator";
			textBoxSeparator.Size = new System.Drawing.Size(29, 20);
			textBoxSeparator.TabIndex = 0;
			textBoxSeparator.Visible = false;
			comboBoxExt.FormattingEnabled = true;
			comboBoxExt.Items.AddRange(new object[2]
			{
				"CSV (.csv)",
				"TXT (.txt)"
			});
			comboBoxExt.Location = new System.Drawing.Point(345, 53);
			comboBoxExt.Name = "comboBoxExt";
			comboBoxExt.Size = new System.Drawing.Size(130, 21);
			comboBoxExt.TabIndex = 3;
			comboBoxExt.Visible = false;
			comboBoxExt.SelectedIndexChanged += new System.EventHandler(ComboBoxExt_SelectedIndexChanged);
			buttonOK.Location = new System.Drawing.Point(406, 120);
			buttonOK.Name = "buttonOK";
			buttonOK.Size = new System.Drawing.Size(89, 25);
			buttonOK.TabIndex = 2;
			buttonOK.Text = "Exportovať";
			buttonOK.UseVisualStyleBackColor = true;
			buttonOK.Click += new System.EventHandler(ButtonOK_Click);
			labelExt.AutoSize = true;
			labelExt.Font = new System.Drawing.Font("Microsoft Sans Serif", 9f, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, 0);
			labelExt.Location = new System.Drawing.Point(262, 55);
			labelExt.Name = "labelExt";
			labelExt.Size = new System.Drawing.Size(67, 15);
			labelExt.TabIndex = 1;
			labelExt.Text = "Typ súboru";
			labelExt.Visible = false;
			label1.AutoSize = true;
			label1.BackColor = System.Drawing.Color.Transparent;
			label1.Font = new System.Drawing.Font("Microsoft Sans Serif", 9.75f, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, 0);
			label1.ForeColor = System.Drawing.Color.Black;
			label1.Location = new System.Drawing.Point(10, 9);
			label1.Name = "label1";
			label1.Size = new System.Drawing.Size(122, 16);
			label1.TabIndex = 0;
			label1.Text = "Export Databázy";
			panel1.BackColor = System.Drawing.Color.FromArgb(242, 242, 255);
			panel1.Controls.Add(label1);
			panel1.Location = new System.Drawing.Point(0, 1);
			panel1.Name = "panel1";
			panel1.Size = new System.Drawing.Size(514, 35);
			panel1.TabIndex = 5;
			folderBrowserDialog.Description = "Vyberte cestu, kde sa uloží exportovaná databáza";
			folderBrowserDialog.Tag = "";
			base.AutoScaleDimensions = new System.Drawing.SizeF(6f, 13f);
			base.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			base.BackColor = System.Drawing.Color.White;
			base.ClientSize = new System.Drawing.Size(516, 199);
			base.Controls.Add(panel2);
			base.Controls.Add(panel1);
			base.Icon = (System.Drawing.Icon)resources.GetObject("$this.Icon");
			base.Name = "ExportDB";
			base.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
			Text = "EvleVex | Export Databázy";
			base.Load += new System.EventHandler(ExportDB_Load);
			panel2.ResumeLayout(false);
			panel2.PerformLayout();
			statusStrip.ResumeLayout(false);
			statusStrip.PerformLayout();
			panel1.ResumeLayout(false);
			panel1.PerformLayout();
			ResumeLayout(false);
		}
	}
}
