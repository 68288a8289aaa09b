/*
 * Lets the user edit the stored settings named in Names, one grid row each in that order, showing
 * the two values SQLDriver.Get returns as a value and an enabled flag. The constructor reads all
 * of them, so the database must be reachable when the window is created. Uložiť commits the open
 * edit, passes each row to SQLDriver.Update and closes with OK. Zrušiť closes with Cancel and
 * writes nothing.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;

namespace eKasaRestServer
{
    /// <summary>
    /// Nastavenia programu: hodnota a príznak zapnutia každého nastavenia z databázy.
    /// </summary>
    public class SettingsWindow : Form
    {
        /// <summary>
        /// The settings the program reads and nothing else edits (the first run also sets DriverPass).
        /// </summary>
        public static readonly string[] Names =
        {
            "Vystavil", "Zakaznik", "AfterFooter", "DriverPass", "LineLength", "ProtocolID", "OnStartup", "DeveloperMode", "SendErrors",
            "UseReverse", "UseLogo", "EnablePohoda", "PohodaIn", "PohodaOut", "PohodaPath", "PohodaUser", "PohodaPass", "PohodaIco",
            "PohodaDbName", "EnableTerminal", "TerminalGET", "TerminalPOST", "TerminalDelete", "EnableVydajka", "VydajkaAuto",
            "EnableStore", "EnableNexo", "NexoUrl", "NexoUser", "NexoPass"
        };

        private IContainer components;
        private DataGridView dataGridView;
        private Button buttonSave;
        private Button buttonCancel;

        public SettingsWindow()
        {
            InitializeComponent();

            SQLDriver sql = new SQLDriver();
            foreach (string name in Names)
            {
                // Get must return at least two items: the first fills the value cell and the
                // second the enabled cell.
                string[] setting = sql.Get(name);
                dataGridView.Rows.Add(name, setting[0], setting[1]);
            }
        }

        /// <summary>
        /// Writes every row back to the database.
        /// </summary>
        public void Save()
        {
            SQLDriver sql = new SQLDriver();
            foreach (DataGridViewRow row in dataGridView.Rows)
            {
                // The name column is read-only, so cell 0 stays the key. Convert.ToString turns an
                // emptied (null) cell into an empty string rather than null.
                sql.Update((string)row.Cells[0].Value, Convert.ToString(row.Cells[1].Value), Convert.ToString(row.Cells[2].Value));
            }
        }

        private void ButtonSave_Click(object sender, EventArgs e)
        {
            // Commits a cell that is still being edited; without this, the last typed value would
            // not yet be in its Value and would not be saved.
            dataGridView.EndEdit();
            Save();
            // Setting DialogResult closes a window shown with ShowDialog, and the caller receives
            // OK.
            DialogResult = DialogResult.OK;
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
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(SettingsWindow));
            dataGridView = new DataGridView();
            buttonSave = new Button();
            buttonCancel = new Button();
            ((ISupportInitialize)dataGridView).BeginInit();
            SuspendLayout();
            // 
            // dataGridView
            // 
            dataGridView.AllowUserToAddRows = false;
            dataGridView.AllowUserToDeleteRows = false;
            dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridView.ColumnCount = 3;
            dataGridView.Columns[0].HeaderText = "Nastavenie";
            dataGridView.Columns[0].ReadOnly = true;
            dataGridView.Columns[1].HeaderText = "Hodnota";
            dataGridView.Columns[2].HeaderText = "Zapnuté";
            dataGridView.Location = new Point(0, 0);
            dataGridView.Name = "dataGridView";
            dataGridView.RowHeadersVisible = false;
            dataGridView.Size = new Size(640, 420);
            // 
            // buttonSave
            // 
            buttonSave.Location = new Point(452, 428);
            buttonSave.Name = "buttonSave";
            buttonSave.Size = new Size(90, 23);
            buttonSave.Text = "Uložiť";
            buttonSave.Click += new EventHandler(ButtonSave_Click);
            // 
            // buttonCancel
            // 
            buttonCancel.DialogResult = DialogResult.Cancel;
            buttonCancel.Location = new Point(548, 428);
            buttonCancel.Name = "buttonCancel";
            buttonCancel.Size = new Size(90, 23);
            buttonCancel.Text = "Zrušiť";
            // 
            // SettingsWindow
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            CancelButton = buttonCancel;
            ClientSize = new Size(640, 460);
            Controls.Add(buttonCancel);
            Controls.Add(buttonSave);
            Controls.Add(dataGridView);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "SettingsWindow";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "EvleVex | Nastavenia";
            ((ISupportInitialize)dataGridView).EndInit();
            ResumeLayout(false);
        }
    }
}
