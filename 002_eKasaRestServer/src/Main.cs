using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;

namespace eKasaRestServer
{
    /// <summary>
    /// Hlavné okno s ikonou v oblasti oznámení. Pri štarte pripraví databázu, sieť a ovládač CHDU,
    /// inicializuje eKasa ovládač a spustí REST server a sledovanie súborov Pohody.
    /// </summary>
    public class Main : Form
    {
        private IContainer components;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;
        private MenuStrip menuStrip;
        private Label labelStatus;

        /// <summary>
        /// Set by "Koniec"; closing the window otherwise only hides it to the tray.
        /// </summary>
        private bool exiting;

        private Thread watcher;

        public Main()
        {
            InitializeComponent();

            SQLDriver sql = new SQLDriver();
            sql.UpdateDatabase();

            // File ACLs exist only on Windows; elsewhere the framework cannot read them.
            if (Environment.OSVersion.Platform == PlatformID.Win32NT)
            {
                SetPerms.ToDatabase();
            }

            NetAclChecker.PrepareNetSh(Program.address);

            FirewallPortChecker firewall = new FirewallPortChecker();
            firewall.setPort(Program.PORT);
            firewall.Run();

            if (!DriverCheck.CheckDriverStatus())
            {
                DriverCheck.InstallDriver();
            }

            Program.RunOnStartup(sql.Get("OnStartup")[1].Equals("true"));

            new PrireTiaDriver().Init(true, true);
            PrireTia.PrireTia.ChduDriver.StopDevice();

            if (sql.Get("InitSetup")[1].Equals("true"))
            {
                FirstRun(sql);
            }

            new Thread(Program.RestAPI) { IsBackground = true, Name = "RestAPI" }.Start();
            RestartWatcher();

            labelStatus.Text = "Server beží na porte " + Program.PORT + " (" + getIP() + ")";
            Show();
        }

        /// <summary>
        /// Prvé spustenie: inicializácia nového CHDU a nahratie identifikačných a autentifikačných
        /// údajov zo súborov, ktoré vyberie používateľ. InitSetup sa vypne, keď sú oba nahraté.
        /// </summary>
        private void FirstRun(SQLDriver sql)
        {
            PrireTiaDriver driver = new PrireTiaDriver();
            driver.Init(true, true);
            driver.InitializeChdu();

            if (sql.Get("IUInitSetup")[1].Equals("true"))
            {
                LoadIdentificationData(driver);
            }

            if (sql.Get("AUInitSetup")[1].Equals("true"))
            {
                LoadAuthificationData(driver, sql);
            }

            if (sql.Get("IUInitSetup")[1].Equals("false") && sql.Get("AUInitSetup")[1].Equals("false"))
            {
                sql.Update("InitSetup", null, "false");
            }
        }

        private void LoadIdentificationData(PrireTiaDriver driver)
        {
            string file = PickFile("Identifikačné údaje");
            if (file != null)
            {
                driver.Init(true, true);
                driver.SetIdentificationData(file);
            }
        }

        /// <summary>
        /// The password is saved as DriverPass before the driver starts, so the driver reads the
        /// stored key store with it.
        /// </summary>
        private void LoadAuthificationData(PrireTiaDriver driver, SQLDriver sql)
        {
            string file = PickFile("Autentifikačné údaje");
            string password = file == null ? null : AskPassword();
            if (password != null)
            {
                sql.Update("DriverPass", password, null);
                driver.Init(true, true);
                driver.SetAuthificationDataFromFile(file, password);
            }
        }

        private string PickFile(string title)
        {
            using (OpenFileDialog dialog = new OpenFileDialog { Title = title, Filter = "XML súbory (*.xml)|*.xml|Všetky súbory (*.*)|*.*" })
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private string AskPassword()
        {
            return AskText("Autentifikačné údaje", "Heslo k autentifikačným údajom:", true);
        }

        /// <summary>
        /// A small modal prompt; null when it is closed without OK.
        /// </summary>
        private string AskText(string title, string prompt, bool password)
        {
            using (Form form = new Form())
            {
                Label label = new Label { Text = prompt, Location = new Point(12, 12), AutoSize = true };
                TextBox textBox = new TextBox { Location = new Point(12, 32), Size = new Size(276, 20), UseSystemPasswordChar = password };
                Button buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(213, 62) };
                form.Controls.AddRange(new Control[] { label, textBox, buttonOK });
                form.AcceptButton = buttonOK;
                form.ClientSize = new Size(300, 95);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Text = title;
                return form.ShowDialog() == DialogResult.OK ? textBox.Text : null;
            }
        }

        /// <summary>
        /// Asks for an amount and registers it as a deposit (VK) or withdrawal (VY) receipt.
        /// </summary>
        private void CashMovement(string title, Func<XmlHandler, string, string> create)
        {
            string text = AskText(title, "Suma v EUR:", false);
            double amount;
            if (text == null)
            {
                return;
            }
            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                MessageBox.Show("Neplatná suma", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            PrireTiaDriver driver = new PrireTiaDriver();
            driver.Init(true, false);
            driver.setXML(create(new XmlHandler(), XmlHandler.formatDouble(amount)));
            if (driver.Execute())
            {
                MessageBox.Show(title + " " + XmlHandler.formatDouble(amount) + " EUR bol zaevidovaný", title, MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void OpenDrawer_Click(object sender, EventArgs e)
        {
            PrireTiaDriver driver = new PrireTiaDriver();
            driver.Init(true, false);
            driver.OpenDrawer();
        }

        /// <summary>
        /// Starts the Pohoda file watcher anew, so that it reads the current settings.
        /// </summary>
        private void RestartWatcher()
        {
            if (watcher != null)
            {
                FileWatcher.stopWatcher = true;
                watcher.Join();
            }
            FileWatcher.stopWatcher = false;
            watcher = new Thread(FileWatcher.Run) { IsBackground = true, Name = "FileWatcher" };
            watcher.Start();
        }

        /// <summary>
        /// The first IPv4 address the machine's host name resolves to.
        /// </summary>
        public static string getIP()
        {
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
        }

        private void BuildMenu(ToolStripItemCollection items)
        {
            items.Add("Zobraziť", null, (s, e) => { Show(); Activate(); });
            items.Add(new ToolStripSeparator());
            items.Add("Doklady", null, (s, e) => { using (Receipts receipts = new Receipts("")) receipts.ShowDialog(this); });
            items.Add("Vklad", null, (s, e) => CashMovement("Vklad", (handler, amount) => handler.CreateVklad(amount)));
            items.Add("Výber", null, (s, e) => CashMovement("Výber", (handler, amount) => handler.CreateVyber(amount)));
            items.Add("Otvoriť zásuvku", null, OpenDrawer_Click);
            items.Add(new ToolStripSeparator());
            items.Add("Koniec", null, Exit_Click);
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            exiting = true;
            Program.serverEnabled = false;
            FileWatcher.stopWatcher = true;
            notifyIcon.Visible = false;
            Close();
            Application.Exit();
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            if (!exiting && e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Main));
            notifyIcon = new NotifyIcon(components);
            contextMenuStrip = new ContextMenuStrip(components);
            menuStrip = new MenuStrip();
            labelStatus = new Label();
            SuspendLayout();
            // 
            // notifyIcon
            // 
            BuildMenu(contextMenuStrip.Items);
            notifyIcon.ContextMenuStrip = contextMenuStrip;
            notifyIcon.Icon = (Icon)resources.GetObject("$this.Icon");
            notifyIcon.Text = "Ixletia Rest Server";
            notifyIcon.Visible = true;
            notifyIcon.DoubleClick += (s, e) => { Show(); Activate(); };
            // 
            // menuStrip
            // 
            ToolStripMenuItem menu = new ToolStripMenuItem("&Menu");
            BuildMenu(menu.DropDownItems);
            menuStrip.Items.Add(menu);
            menuStrip.Location = new Point(0, 0);
            menuStrip.Name = "menuStrip";
            menuStrip.Size = new Size(420, 24);
            // 
            // labelStatus
            // 
            labelStatus.AutoSize = true;
            labelStatus.Location = new Point(12, 40);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(100, 13);
            // 
            // Main
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(420, 160);
            Controls.Add(labelStatus);
            Controls.Add(menuStrip);
            Icon = (Icon)resources.GetObject("$this.Icon");
            MainMenuStrip = menuStrip;
            Name = "Main";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "Ixletia Rest Server";
            FormClosing += new FormClosingEventHandler(Main_FormClosing);
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
