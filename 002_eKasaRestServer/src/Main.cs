using System;
using System.ComponentModel;
using System.Drawing;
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

            new Thread(Program.RestAPI) { IsBackground = true, Name = "RestAPI" }.Start();
            new Thread(FileWatcher.Run) { IsBackground = true, Name = "FileWatcher" }.Start();

            labelStatus.Text = "Server beží na porte " + Program.PORT + " (" + getIP() + ")";
            Show();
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
