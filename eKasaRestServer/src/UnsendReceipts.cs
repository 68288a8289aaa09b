/*
 * Windows Forms dialog that lists the receipts SQLDriver reports as unsent and lets the user print
 * or send them all through a PrireTiaDriver, or delete one of them. LoadGridTable rebuilds the
 * grid from the database on load, after a delete and after a failed print. Both toolbar actions
 * create a new PrireTiaDriver, call Init(true, false), then run the bulk operation while the
 * progress bar moves through fixed steps. Deleting takes two steps: a right-click on a row stores
 * its ID in rowId, and the context menu item then deletes that ID.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace eKasaRestServer
{
    public class UnsendReceipts : Form
    {
        private IContainer components;
        private DataGridView dataGridView;
        private DataGridViewTextBoxColumn ID;
        private DataGridViewTextBoxColumn Dátum;
        private DataGridViewTextBoxColumn UID;
        private DataGridViewTextBoxColumn Status;
        private DataGridViewTextBoxColumn Tlač;
        private ToolStrip toolStrip1;
        private ToolStripButton toolStripButton1;
        private ToolStripSeparator toolStripSeparator1;
        private ToolStripButton toolStripButton2;
        private StatusStrip statusStrip;
        private ToolStripStatusLabel toolStripStatusLabel1;
        private ToolStripProgressBar progressBar;
        private ContextMenuStrip contextMenuStrip;
        private ToolStripMenuItem odstrániťToolStripMenuItem;

        /// <summary>
        /// Static, so the stored ID is shared by all instances of this form; it stays empty until a
        /// right-click on a data row stores one.
        /// </summary>
        private static string rowId = string.Empty;

        public UnsendReceipts()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Each call replaces the grid contents with a fresh query result, and the array's second
        /// index maps one-to-one onto the five columns.
        /// </summary>
        private void LoadGridTable()
        {
            SQLDriver sqlDriver = new SQLDriver();
            dataGridView.Rows.Clear();
            string[,] receipts = sqlDriver.GetAllUnsentReceipts();
            for (int i = 0; i < receipts.GetLength(0); i++)
            {
                // Rows[i] is the row just added only because the grid was cleared above and
                // AllowUserToAddRows is false, so no placeholder row sits at the end.
                dataGridView.Rows.Add();
                dataGridView.Rows[i].Cells[0].Value = receipts[i, 0];
                dataGridView.Rows[i].Cells[1].Value = receipts[i, 1];
                dataGridView.Rows[i].Cells[2].Value = receipts[i, 2];
                dataGridView.Rows[i].Cells[3].Value = receipts[i, 3];
                // Only the exact string "true" counts as printed; "True", "false", an empty string
                // or null all show the second label.
                dataGridView.Rows[i].Cells[4].Value = receipts[i, 4] == "true" ? "Vytlačené" : "Nevytlačené";
            }
        }

        private void UnsendReceipts_Load(object sender, EventArgs e)
        {
            LoadGridTable();
        }

        private void ButtonSend_Click(object sender, EventArgs e)
        {
            statusStrip.Visible = true;
            progressBar.Visible = true;
            // The progress values 10, 30, 50 and 100 are fixed milestones set between steps, not a
            // measure of the work done.
            progressBar.Value = 10;
            PrireTiaDriver taxisDriver = new PrireTiaDriver();
            progressBar.Value = 30;
            taxisDriver.Init(true, false);
            progressBar.Value = 50;
            taxisDriver.SendUnsent();
            progressBar.Value = 100;
            dataGridView.Refresh();
            Close();
            LoadGridTable();
            statusStrip.Visible = false;
            progressBar.Visible = false;
            progressBar.Value = 0;
        }

        private void ButtonPrint_Click(object sender, EventArgs e)
        {
            statusStrip.Visible = true;
            progressBar.Visible = true;
            progressBar.Value = 10;
            PrireTiaDriver taxisDriver = new PrireTiaDriver();
            progressBar.Value = 30;
            taxisDriver.Init(true, false);
            progressBar.Value = 50;
            // On success every unsent receipt is flagged as printed in the database and the dialog
            // closes; on failure the grid is reloaded to show the current rows and an error box
            // appears.
            if (taxisDriver.PrintUnsent())
            {
                SQLDriver sqlDriver = new SQLDriver();
                progressBar.Value = 70;
                sqlDriver.UpdatePrintToAllUnsendReceipts();
                progressBar.Value = 100;
                MessageBox.Show("Všetky dokumenty boli úspešne vytlačené", "PrintUnsent", MessageBoxButtons.OK, MessageBoxIcon.Information);
                dataGridView.Refresh();
                Close();
            }
            else
            {
                LoadGridTable();
                MessageBox.Show("Pri spracovaní sa vyskytla chyba", "PrintUnsent", MessageBoxButtons.OK, MessageBoxIcon.Error);
                statusStrip.Visible = false;
                progressBar.Visible = false;
                progressBar.Value = 0;
            }
            statusStrip.Visible = false;
            progressBar.Visible = false;
            progressBar.Value = 0;
        }

        private void dataGridView_CellMouseClick(object sender, DataGridViewCellMouseEventArgs e)
        {
            SQLDriver sqlDriver = new SQLDriver();
            // The menu opens only when the "Servis" setting's second value is "true", the right
            // button was used and a data row was clicked; the header row has index -1.
            if (sqlDriver.Get("Servis")[1].Equals("true") && e.Button == MouseButtons.Right && e.RowIndex >= 0)
            {
                int currentMouseOverRow = e.RowIndex;
                // Column 0 holds the ID, which the delete menu item later uses as its key.
                rowId = dataGridView.Rows[currentMouseOverRow].Cells[0].Value.ToString();
                contextMenuStrip.Show(Cursor.Position.X, Cursor.Position.Y);
            }
        }

        private void odstrániťToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // Nothing is deleted while no ID has been stored.
            if (rowId.Length > 0)
            {
                SQLDriver sqlDriver = new SQLDriver();
                sqlDriver.DeleteUnsendReceipt(rowId);
                LoadGridTable();
            }
        }

        /// <summary>
        /// Disposes the designer container, which owns the context menu strip, before the base form
        /// disposes its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the grid with five read-only fill columns, the two toolbar buttons, the hidden
        /// status strip and the context menu, and wires their click handlers and the form's Load
        /// event.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            DataGridViewCellStyle headerStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle cellStyle = new DataGridViewCellStyle();
            DataGridViewCellStyle rowsStyle = new DataGridViewCellStyle();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(UnsendReceipts));
            dataGridView = new DataGridView();
            ID = new DataGridViewTextBoxColumn();
            Dátum = new DataGridViewTextBoxColumn();
            UID = new DataGridViewTextBoxColumn();
            Status = new DataGridViewTextBoxColumn();
            Tlač = new DataGridViewTextBoxColumn();
            toolStrip1 = new ToolStrip();
            toolStripButton1 = new ToolStripButton();
            toolStripSeparator1 = new ToolStripSeparator();
            toolStripButton2 = new ToolStripButton();
            statusStrip = new StatusStrip();
            toolStripStatusLabel1 = new ToolStripStatusLabel();
            progressBar = new ToolStripProgressBar();
            contextMenuStrip = new ContextMenuStrip(components);
            odstrániťToolStripMenuItem = new ToolStripMenuItem();
            ((ISupportInitialize)dataGridView).BeginInit();
            toolStrip1.SuspendLayout();
            statusStrip.SuspendLayout();
            contextMenuStrip.SuspendLayout();
            SuspendLayout();
            // 
            // dataGridView
            // 
            dataGridView.AllowUserToAddRows = false;
            dataGridView.AllowUserToDeleteRows = false;
            dataGridView.AllowUserToResizeRows = false;
            dataGridView.BackgroundColor = SystemColors.Control;
            dataGridView.BorderStyle = BorderStyle.None;
            dataGridView.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.Single;
            headerStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            headerStyle.BackColor = Color.RoyalBlue;
            headerStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            headerStyle.ForeColor = SystemColors.Window;
            headerStyle.SelectionBackColor = Color.RoyalBlue;
            headerStyle.SelectionForeColor = SystemColors.Window;
            headerStyle.WrapMode = DataGridViewTriState.True;
            dataGridView.ColumnHeadersDefaultCellStyle = headerStyle;
            dataGridView.ColumnHeadersHeight = 25;
            dataGridView.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            dataGridView.Columns.AddRange(new DataGridViewColumn[] { ID, Dátum, UID, Status, Tlač });
            dataGridView.Cursor = Cursors.Arrow;
            cellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            cellStyle.BackColor = SystemColors.Window;
            cellStyle.Font = new Font("Microsoft Sans Serif", 8.25F, FontStyle.Regular, GraphicsUnit.Point, 0);
            cellStyle.ForeColor = SystemColors.ControlText;
            cellStyle.SelectionBackColor = SystemColors.HighlightText;
            cellStyle.SelectionForeColor = SystemColors.Desktop;
            cellStyle.WrapMode = DataGridViewTriState.False;
            dataGridView.DefaultCellStyle = cellStyle;
            dataGridView.EditMode = DataGridViewEditMode.EditProgrammatically;
            dataGridView.EnableHeadersVisualStyles = false;
            dataGridView.GridColor = SystemColors.Control;
            dataGridView.Location = new Point(1, 28);
            dataGridView.Name = "dataGridView";
            dataGridView.ReadOnly = true;
            dataGridView.RowHeadersVisible = false;
            rowsStyle.BackColor = SystemColors.Window;
            rowsStyle.ForeColor = Color.Black;
            rowsStyle.SelectionBackColor = SystemColors.Window;
            rowsStyle.SelectionForeColor = Color.Black;
            dataGridView.RowsDefaultCellStyle = rowsStyle;
            dataGridView.Size = new Size(798, 297);
            dataGridView.TabIndex = 8;
            dataGridView.CellMouseClick += new DataGridViewCellMouseEventHandler(dataGridView_CellMouseClick);
            // 
            // ID
            // 
            ID.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            ID.HeaderText = "ID";
            ID.Name = "ID";
            ID.ReadOnly = true;
            // 
            // Dátum
            // 
            Dátum.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Dátum.HeaderText = "Dátum";
            Dátum.Name = "Dátum";
            Dátum.ReadOnly = true;
            // 
            // UID
            // 
            UID.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            UID.HeaderText = "Číslo dokladu";
            UID.Name = "UID";
            UID.ReadOnly = true;
            // 
            // Status
            // 
            Status.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Status.HeaderText = "Status";
            Status.Name = "Status";
            Status.ReadOnly = true;
            // 
            // Tlač
            // 
            Tlač.AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill;
            Tlač.HeaderText = "Tlač";
            Tlač.Name = "Tlač";
            Tlač.ReadOnly = true;
            // 
            // toolStrip1
            // 
            toolStrip1.Items.AddRange(new ToolStripItem[] { toolStripButton1, toolStripSeparator1, toolStripButton2 });
            toolStrip1.Location = new Point(0, 0);
            toolStrip1.Name = "toolStrip1";
            toolStrip1.RenderMode = ToolStripRenderMode.System;
            toolStrip1.Size = new Size(800, 25);
            toolStrip1.TabIndex = 15;
            toolStrip1.Text = "toolStrip1";
            // 
            // toolStripButton1
            // 
            toolStripButton1.Image = Properties.Resources.print;
            toolStripButton1.ImageTransparentColor = Color.Magenta;
            toolStripButton1.Name = "toolStripButton1";
            toolStripButton1.Size = new Size(176, 22);
            toolStripButton1.Text = "Vytlačiť neodoslané doklady";
            toolStripButton1.Click += new EventHandler(ButtonPrint_Click);
            // 
            // toolStripSeparator1
            // 
            toolStripSeparator1.Name = "toolStripSeparator1";
            toolStripSeparator1.Size = new Size(6, 25);
            // 
            // toolStripButton2
            // 
            toolStripButton2.Image = Properties.Resources.send_mass_email;
            toolStripButton2.ImageTransparentColor = Color.Magenta;
            toolStripButton2.Name = "toolStripButton2";
            toolStripButton2.Size = new Size(178, 22);
            toolStripButton2.Text = "Odoslať neodoslané doklady";
            toolStripButton2.Click += new EventHandler(ButtonSend_Click);
            // 
            // statusStrip
            // 
            statusStrip.Items.AddRange(new ToolStripItem[] { toolStripStatusLabel1, progressBar });
            statusStrip.Location = new Point(0, 326);
            statusStrip.Name = "statusStrip";
            statusStrip.Size = new Size(800, 22);
            statusStrip.TabIndex = 16;
            statusStrip.Text = "statusStrip1";
            statusStrip.Visible = false;
            // 
            // toolStripStatusLabel1
            // 
            toolStripStatusLabel1.Name = "toolStripStatusLabel1";
            toolStripStatusLabel1.Size = new Size(200, 17);
            toolStripStatusLabel1.Text = "Spracovanie neodoslaných dokladov";
            // 
            // progressBar
            // 
            progressBar.Name = "progressBar";
            progressBar.Size = new Size(100, 16);
            // 
            // contextMenuStrip
            // 
            contextMenuStrip.Items.AddRange(new ToolStripItem[] { odstrániťToolStripMenuItem });
            contextMenuStrip.Name = "contextMenuStrip";
            contextMenuStrip.Size = new Size(164, 26);
            // 
            // odstrániťToolStripMenuItem
            // 
            odstrániťToolStripMenuItem.Image = Properties.Resources.delete_forever;
            odstrániťToolStripMenuItem.Name = "odstrániťToolStripMenuItem";
            odstrániťToolStripMenuItem.Size = new Size(163, 22);
            odstrániťToolStripMenuItem.Text = "Odstrániť doklad";
            odstrániťToolStripMenuItem.Click += new EventHandler(odstrániťToolStripMenuItem_Click);
            // 
            // UnsendReceipts
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 348);
            Controls.Add(statusStrip);
            Controls.Add(toolStrip1);
            Controls.Add(dataGridView);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "UnsendReceipts";
            StartPosition = FormStartPosition.CenterParent;
            Text = "EvleVex | Neodoslané doklady";
            Load += new EventHandler(UnsendReceipts_Load);
            ((ISupportInitialize)dataGridView).EndInit();
            toolStrip1.ResumeLayout(false);
            toolStrip1.PerformLayout();
            statusStrip.ResumeLayout(false);
            statusStrip.PerformLayout();
            contextMenuStrip.ResumeLayout(false);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
