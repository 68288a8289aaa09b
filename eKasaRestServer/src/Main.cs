/*
 * Runs as a tray application whose constructor performs the whole startup in order. It updates the
 * database, sets file permissions on Windows, prepares the network address and firewall port, and
 * installs the device driver if needed. It then applies start-on-login, initializes the CHDU
 * driver and runs first-run setup if required, before starting the REST server thread, the file
 * watcher thread and two status timers. The tray menu and the window menu are both built by
 * BuildMenu, and each action creates and initializes its own PrireTiaDriver. Settings are database
 * rows read as Get(name)[1] and compared with "true". Closing the window only hides it until
 * Koniec sets exiting.
 */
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
        /// <summary>
        /// Owns the tray icon, its context menu and the status timer, so Dispose releases them
        /// together.
        /// </summary>
        private IContainer components;
        private NotifyIcon notifyIcon;
        private ContextMenuStrip contextMenuStrip;
        private MenuStrip menuStrip;
        private Label labelStatus;
        private Label labelRequest;
        private Label labelPrinter;
        private Label labelInternet;
        private System.Windows.Forms.Timer statusTimer;
        /// <summary>
        /// Runs on a thread-pool thread and only writes the internet flag. The labels are updated
        /// by statusTimer on the UI thread.
        /// </summary>
        private System.Threading.Timer internetTimer;
        /// <summary>
        /// Volatile, so the UI thread sees the value last written by the pool thread.
        /// </summary>
        private volatile bool internet;

        /// <summary>
        /// Set by "Koniec"; closing the window otherwise only hides it to the tray.
        /// </summary>
        private bool exiting;

        /// <summary>
        /// Kept so RestartWatcher can wait for the old thread before starting a new one.
        /// </summary>
        private Thread watcher;

        /// <summary>
        /// Kept so RestartServer_Click can Join the running server thread.
        /// </summary>
        private Thread server;

        public Main()
        {
            // Must run first, because it creates the labels and the timer used at the end of the
            // constructor.
            InitializeComponent();

            SQLDriver sql = new SQLDriver();
            // Runs before any sql.Get below, since those calls read rows from the updated
            // database.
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

            // Installs the device driver only when the status check fails.
            if (!DriverCheck.CheckDriverStatus())
            {
                DriverCheck.InstallDriver();
            }

            // Get returns a row whose element 1 holds the value. The comparison is exact, so
            // "True" counts as false.
            Program.RunOnStartup(sql.Get("OnStartup")[1].Equals("true"));

            new PrireTiaDriver().Init(true, true);
            PrireTia.PrireTia.ChduDriver.StopDevice();

            // First-run setup repeats at every start for as long as InitSetup reads "true".
            if (sql.Get("InitSetup")[1].Equals("true"))
            {
                FirstRun(sql);
            }

            // The server starts before the watcher, and both run as background threads.
            StartServer();
            RestartWatcher();

            // getIP throws if there is no IPv4 address, which would stop the constructor here.
            labelStatus.Text = "Server beží na porte " + Program.PORT + " (" + getIP() + ")";
            // A due time of 0 checks at once, then every 60000 ms, which is one minute.
            internetTimer = new System.Threading.Timer(state => internet = PrireTiaDriver.CheckForInternetConnection(), null, 0, 60000);
            // Ticks every 1000 ms, copying the shared request, printer and internet state into the
            // labels.
            statusTimer.Start();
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
            // The CHDU is initialized on every first-run attempt, before any data is loaded.
            driver.InitializeChdu();

            if (sql.Get("IUInitSetup")[1].Equals("true"))
            {
                LoadIdentificationData(driver);
            }

            if (sql.Get("AUInitSetup")[1].Equals("true"))
            {
                LoadAuthificationData(driver, sql);
            }

            // The flags are read again after loading, so InitSetup is cleared only when both now
            // read "false". Otherwise the next start runs FirstRun again.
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
                // The driver is initialized right before loading, so callers may pass a driver
                // that has not been initialized.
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
            // The password is asked for only after a file was chosen. Cancelling either dialog
            // skips both storing and loading.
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
                // Returns null on cancel, which callers treat as "do nothing".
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
                // UseSystemPasswordChar masks the typed text when password is true.
                TextBox textBox = new TextBox { Location = new Point(12, 32), Size = new Size(276, 20), UseSystemPasswordChar = password };
                Button buttonOK = new Button { Text = "OK", DialogResult = DialogResult.OK, Location = new Point(213, 62) };
                form.Controls.AddRange(new Control[] { label, textBox, buttonOK });
                // Enter confirms through AcceptButton. There is no Cancel button, so only closing
                // the window returns null.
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
            // Commas become dots before invariant parsing, so "12,50" gives 12.5, but "1,000"
            // becomes "1.000" and gives 1. Zero and negative amounts are rejected.
            if (!double.TryParse(text.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount) || amount <= 0)
            {
                MessageBox.Show("Neplatná suma", title, MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            PrireTiaDriver driver = new PrireTiaDriver();
            driver.Init(true, false);
            // The amount is formatted once and handed to the delegate, which builds the receipt
            // XML.
            driver.setXML(create(new XmlHandler(), XmlHandler.formatDouble(amount)));
            // A confirmation appears only when Execute returns true.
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

        private void StartServer()
        {
            // The flag is set before the thread starts, so after a restart the new RestAPI thread
            // finds it enabled.
            Program.serverEnabled = true;
            server = new Thread(Program.RestAPI) { IsBackground = true, Name = "RestAPI" };
            server.Start();
        }

        private void RestartServer_Click(object sender, EventArgs e)
        {
            // Clearing the flag and joining blocks the UI thread until the old server thread ends;
            // only then is a new one started.
            Program.serverEnabled = false;
            server.Join();
            StartServer();
            MessageBox.Show("Server bol reštartovaný", "Server", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void StatusTimer_Tick(object sender, EventArgs e)
        {
            // Resource holds shared static state, and an empty datetime means no request has been
            // seen yet.
            labelRequest.Text = string.IsNullOrEmpty(Resource.datetime) ? "Posledná požiadavka: žiadna"
                : string.Format("Posledná požiadavka: {0} z {1} – {2} {3}", Resource.datetime, Resource.addr, Resource.statusCode, Resource.statusText);
            labelPrinter.Text = "Tlačiareň: " + (string.IsNullOrEmpty(Resource.printerStatus) ? "neznámy stav" : Resource.printerStatus);
            labelInternet.Text = "Internet: " + (internet ? "pripojený" : "nepripojený");
        }

        private void ShowIdentification_Click(object sender, EventArgs e)
        {
            PrireTiaDriver driver = new PrireTiaDriver();
            driver.Init(true, false);
            var data = driver.GetIdentificationData();
            // Fewer than 15 entries counts as not loaded. The message reads indices 0 to 13, where
            // index 13 is the VAT payer flag compared with "True".
            if (data.Count < 15)
            {
                MessageBox.Show("Identifikačné údaje nie sú nahraté", "Identifikačné údaje", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(string.Format("{0}\n{1} {2}/{3}, {4} {5}, {6}\nDIČ: {7}\nIČO: {8}\nIČ DPH: {9}\nPlatca DPH: {10}\n\nPrevádzka: {11}\nDKP: {12}\nTyp pokladnice: {13}",
                data[3], data[7], data[9], data[8], data[10], data[6], data[5], data[0], data[1], data[2], data[13] == "True" ? "áno" : "nie", data[4], data[11], data[12]),
                "Identifikačné údaje", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        private void ExportMessages_Click(object sender, EventArgs e)
        {
            // The messages are also split into the folders Odoslané and Neodoslané beside the file.
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "Textové súbory (*.txt)|*.txt", FileName = "export_chdu.txt" })
            {
                if (dialog.ShowDialog() != DialogResult.OK)
                {
                    return;
                }

                PrireTiaDriver driver = new PrireTiaDriver();
                driver.Init(true, false);
                // ExportCHDU runs first, so the export file is written before SeparateCHDUExport
                // is given its path.
                driver.ExportCHDU(dialog.FileName, new PrireTia.CHDU.ChduFilterMessages());
                driver.SeparateCHDUExport(dialog.FileName, System.IO.Path.GetDirectoryName(dialog.FileName));
                MessageBox.Show("Export prebehol úspešne", "Export CHDU", MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
        }

        private void ExportBlocks_Click(object sender, EventArgs e)
        {
            using (SaveFileDialog dialog = new SaveFileDialog { Filter = "CSV súbory (*.csv)|*.csv", FileName = "bloky_chdu.csv" })
            {
                if (dialog.ShowDialog() == DialogResult.OK)
                {
                    PrireTiaDriver driver = new PrireTiaDriver();
                    driver.Init(true, false);
                    // Blocks are written in Hex mode to the chosen file.
                    driver.ExportCHDU(dialog.FileName, PrireTia.CHDU.EChduSaveOptionsMode.Hex);
                }
            }
        }

        private void Settings_Click(object sender, EventArgs e)
        {
            using (SettingsWindow settings = new SettingsWindow())
            {
                if (settings.ShowDialog(this) == DialogResult.OK)
                {
                    // Runs only after OK. The watcher restarts with the new settings, and
                    // start-on-login is applied again from the stored OnStartup value.
                    RestartWatcher();
                    Program.RunOnStartup(new SQLDriver().Get("OnStartup")[1].Equals("true"));
                }
            }
        }

        /// <summary>
        /// Turns service mode on when the password is the service password.
        /// </summary>
        public static bool UnlockService(string password)
        {
            // The password is compared exactly, with case, against the constant.
            if (password != Program.SERVIS_PASS)
            {
                return false;
            }

            // Stored in the database, so service mode stays on across restarts until it is
            // switched off.
            new SQLDriver().Update("Servis", null, "true");
            return true;
        }

        private void ServiceMode_Click(object sender, EventArgs e)
        {
            SQLDriver sql = new SQLDriver();
            // Works as a toggle: when service mode is on, it is switched off without asking for a
            // password.
            if (sql.Get("Servis")[1].Equals("true"))
            {
                sql.Update("Servis", null, "false");
                MessageBox.Show("Servisný režim bol vypnutý", "Servis", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            string password = AskText("Servis", "Servisné heslo:", true);
            if (password != null)
            {
                bool unlocked = UnlockService(password);
                MessageBox.Show(unlocked ? "Servisný režim je zapnutý" : "Nesprávne heslo", "Servis", MessageBoxButtons.OK, unlocked ? MessageBoxIcon.Information : MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Shared guard for the service actions. It shows a warning and returns false when service
        /// mode is off.
        /// </summary>
        private bool ServiceMode()
        {
            if (new SQLDriver().Get("Servis")[1].Equals("true"))
            {
                return true;
            }

            MessageBox.Show("Dostupné len v servisnom režime", "Servis", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return false;
        }

        /// <summary>
        /// Sends a receipt request of the driver's format from a file, without storing it.
        /// </summary>
        private void NDReceipt_Click(object sender, EventArgs e)
        {
            // The file dialog opens only in service mode; otherwise file stays null and nothing
            // happens.
            string file = ServiceMode() ? PickFile("Doklad na odoslanie") : null;
            if (file != null)
            {
                PrireTiaDriver driver = new PrireTiaDriver();
                driver.Init(true, false);
                // The whole file is read as text and passed to the driver unchanged.
                driver.ExecNDReceipt(System.IO.File.ReadAllText(file));
            }
        }

        private void SendUnsentChdu_Click(object sender, EventArgs e)
        {
            if (ServiceMode())
            {
                PrireTiaDriver driver = new PrireTiaDriver();
                driver.Init(true, false);
                driver.SendUnsentCHDU();
            }
        }

        private void Update_Click(object sender, EventArgs e)
        {
            // The environment variable UPDATE_URL points the check at another server.
            var info = XmlHandler.GetUpdateInfo(Environment.GetEnvironmentVariable("UPDATE_URL") ?? Program.UPDATE_URL);
            // Fewer than five entries counts as unavailable. The message below reads five named
            // keys.
            if (info.Count < 5)
            {
                MessageBox.Show("Informácie o aktualizáciách nie sú dostupné", "Aktualizácie", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            MessageBox.Show(string.Format("Nainštalovaná verzia: {0}\nPosledná verzia: {1} ({2})\nDostupná: {3}\nPovinná: {4}\n\n{5}",
                Application.ProductVersion, info["version"], info["date"], info["available"], info["required"], info["changelog"]),
                "Aktualizácie", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Starts the Pohoda file watcher anew, so that it reads the current settings.
        /// </summary>
        private void RestartWatcher()
        {
            if (watcher != null)
            {
                // Both threads share the static flag, so it is reset only after Join shows the old
                // thread has ended. Resetting it earlier could leave the old thread running. On
                // the first call watcher is null and nothing is joined.
                FileWatcher.stopWatcher = true;
                watcher.Join();
            }
            FileWatcher.stopWatcher = false;
            // As a background thread, it does not keep the process alive after Application.Exit.
            watcher = new Thread(FileWatcher.Run) { IsBackground = true, Name = "FileWatcher" };
            watcher.Start();
        }

        /// <summary>
        /// The first IPv4 address the machine's host name resolves to.
        /// </summary>
        public static string getIP()
        {
            // First throws InvalidOperationException when the host name resolves to no IPv4
            // address.
            return Dns.GetHostEntry(Dns.GetHostName()).AddressList.First(a => a.AddressFamily == AddressFamily.InterNetwork).ToString();
        }

        private void BuildMenu(ToolStripItemCollection items)
        {
            // Activate brings the restored window to the front.
            items.Add("Zobraziť", null, (s, e) => { Show(); Activate(); });
            items.Add(new ToolStripSeparator());
            // Each modal dialog is disposed as soon as it closes.
            items.Add("Doklady", null, (s, e) => { using (Receipts receipts = new Receipts("")) receipts.ShowDialog(this); });
            items.Add("Vklad", null, (s, e) => CashMovement("Vklad", (handler, amount) => handler.CreateVklad(amount)));
            items.Add("Výber", null, (s, e) => CashMovement("Výber", (handler, amount) => handler.CreateVyber(amount)));
            items.Add("Otvoriť zásuvku", null, OpenDrawer_Click);
            items.Add("Neodoslané doklady", null, (s, e) => { using (UnsendReceipts unsent = new UnsendReceipts()) unsent.ShowDialog(this); });
            items.Add(new ToolStripSeparator());

            ToolStripMenuItem identification = new ToolStripMenuItem("Identifikačné údaje");
            identification.DropDownItems.Add("Zobraziť", null, ShowIdentification_Click);
            // A new driver is enough here because the loaders call Init before using it.
            identification.DropDownItems.Add("Nahrať identifikačné údaje", null, (s, e) => LoadIdentificationData(new PrireTiaDriver()));
            identification.DropDownItems.Add("Nahrať autentifikačné údaje", null, (s, e) => LoadAuthificationData(new PrireTiaDriver(), new SQLDriver()));
            items.Add(identification);

            ToolStripMenuItem export = new ToolStripMenuItem("Export");
            export.DropDownItems.Add("Export databázy", null, (s, e) => { using (ExportDB exportDB = new ExportDB()) exportDB.ShowDialog(this); });
            export.DropDownItems.Add("Export správ CHDU", null, ExportMessages_Click);
            export.DropDownItems.Add("Export blokov CHDU", null, ExportBlocks_Click);
            items.Add(export);

            ToolStripMenuItem service = new ToolStripMenuItem("Servis");
            service.DropDownItems.Add("Servisný režim", null, ServiceMode_Click);
            service.DropDownItems.Add("Odoslať doklad (ND)", null, NDReceipt_Click);
            service.DropDownItems.Add("Odoslať neodoslané doklady z CHDU", null, SendUnsentChdu_Click);
            items.Add(service);

            items.Add("Nastavenia", null, Settings_Click);
            items.Add("Reštartovať server", null, RestartServer_Click);
            items.Add("Aktualizácie", null, Update_Click);
            items.Add(new ToolStripSeparator());
            items.Add("Koniec", null, Exit_Click);
        }

        private void Exit_Click(object sender, EventArgs e)
        {
            // Set before Close, so FormClosing lets the window close instead of hiding it.
            exiting = true;
            // Both threads are only signalled, not joined; as background threads they end with the
            // process.
            Program.serverEnabled = false;
            FileWatcher.stopWatcher = true;
            notifyIcon.Visible = false;
            Close();
            Application.Exit();
        }

        private void Main_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Only a user close is turned into hiding; other reasons, such as a system shutdown,
            // close the window normally.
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

        /// <summary>
        /// BuildMenu runs twice, so the tray menu and the window menu get separate items that share
        /// the same handlers.
        /// </summary>
        private void InitializeComponent()
        {
            components = new Container();
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Main));
            notifyIcon = new NotifyIcon(components);
            contextMenuStrip = new ContextMenuStrip(components);
            menuStrip = new MenuStrip();
            labelStatus = new Label();
            labelRequest = new Label();
            labelPrinter = new Label();
            labelInternet = new Label();
            statusTimer = new System.Windows.Forms.Timer(components);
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
            menuStrip.Size = new Size(520, 24);
            // 
            // labelStatus
            // 
            labelStatus.AutoSize = true;
            labelStatus.Location = new Point(12, 40);
            labelStatus.Name = "labelStatus";
            labelStatus.Size = new Size(100, 13);
            // 
            // labelRequest, labelPrinter, labelInternet
            // 
            labelRequest.AutoSize = true;
            labelRequest.Location = new Point(12, 64);
            labelRequest.Name = "labelRequest";
            labelPrinter.AutoSize = true;
            labelPrinter.Location = new Point(12, 88);
            labelPrinter.Name = "labelPrinter";
            labelInternet.AutoSize = true;
            labelInternet.Location = new Point(12, 112);
            labelInternet.Name = "labelInternet";
            // 
            // statusTimer
            // 
            statusTimer.Interval = 1000;
            statusTimer.Tick += new EventHandler(StatusTimer_Tick);
            // 
            // Main
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(520, 150);
            Controls.Add(labelInternet);
            Controls.Add(labelPrinter);
            Controls.Add(labelRequest);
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
