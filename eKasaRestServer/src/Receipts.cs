/*
 * Lists receipts from the database in a grid and totals them by receipt type, for one day or for
 * all records. FilterGrid passes its SQL condition to SQLDriver.GetReceiptsByDate, refills the
 * grid and recomputes the public static sums and the first and last dates. FilterGrid writes to
 * the grid and label, so the constructor must have built the controls before it runs. The static
 * sums are shared by all instances, and only the last FilterGrid call counts. On load the window
 * uses the condition given to its constructor or else today's date; the buttons filter by the
 * picked day or list everything.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;

namespace eKasaRestServer
{
    /// <summary>
    /// Zoznam dokladov z databázy s filtrom podľa dňa. FilterGrid počíta aj súčty, z ktorých sa
    /// tlačí denný prehľad, a dá sa volať bez zobrazenia okna.
    /// </summary>
    public class Receipts : Form
    {
        private IContainer components;
        private DataGridView dataGridView;
        private DateTimePicker dateTimePicker;
        private Button buttonFilter;
        private Button buttonAll;
        private Label labelSums;

        /// <summary>
        /// Sums of the last FilterGrid call over ONLINE and OFFLINE receipts: PD gives the turnover,
        /// its payments, rounding and VAT; UF the invoice payments; VK deposits; VY withdrawals.
        /// </summary>
        public static double obratAmount;
        public static double vkladyAmount;
        public static double vyberyAmount;
        public static double sumPaycash;
        public static double sumPaycard;
        public static double sumPaystr;
        public static double sumPaycashInvoice;
        public static double sumPaycardInvoice;
        public static double invoicesAmount;
        public static double sumTaxBaseBasic;
        public static double sumTaxBaseReduced;
        public static double sumBasicVatAmount;
        public static double sumReducedVatAmount;
        public static double sumTaxFreeAmount;
        public static double rounding;

        /// <summary>
        /// Dates of the first and last listed receipt; empty when none is listed.
        /// </summary>
        public static string firstDate = string.Empty;
        public static string lastDate = string.Empty;

        /// <summary>
        /// Used only on the first load; the buttons build their own conditions.
        /// </summary>
        private readonly string filter;

        /// <summary>
        /// filter is the condition shown when the window opens; empty means today's receipts.
        /// </summary>
        public Receipts(string filter)
        {
            this.filter = filter;
            InitializeComponent();
        }

        /// <summary>
        /// Matches receipts whose date text starts with the day as a two-digit day, a two-digit
        /// month and a four-digit year joined by dots. The dots are literal in a custom format, so
        /// the culture does not change them, and the time of day is dropped. This relies on the
        /// date column being text in that form.
        /// </summary>
        private static string DayCondition(DateTime day)
        {
            return "date LIKE '" + day.ToString("dd.MM.yyyy") + "%'";
        }

        /// <summary>
        /// Null or empty gives 0. Other text is read with the invariant culture, so a dot is the
        /// decimal point whatever the Windows locale. Text that is not a number throws
        /// FormatException, which FilterGrid does not catch.
        /// </summary>
        private static double Amount(string value)
        {
            return string.IsNullOrEmpty(value) ? 0 : double.Parse(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Lists the receipts matching the condition (SQL after WHERE) and recomputes the sums.
        /// </summary>
        public void FilterGrid(string where)
        {
            // The condition goes after WHERE exactly as given. Each row is one receipt, and its
            // fields are read below by column index.
            string[,] receipts = new SQLDriver().GetReceiptsByDate(where);

            // Every total is zeroed first, so the results reflect only this call's rows.
            obratAmount = vkladyAmount = vyberyAmount = 0;
            sumPaycash = sumPaycard = sumPaystr = sumPaycashInvoice = sumPaycardInvoice = invoicesAmount = 0;
            sumTaxBaseBasic = sumTaxBaseReduced = sumBasicVatAmount = sumReducedVatAmount = sumTaxFreeAmount = rounding = 0;
            int count = receipts.GetLength(0);
            // Taken from column 5 of the first and last row, in the order the driver returns them,
            // so they are the earliest and latest only if that order is by date. With no rows,
            // both are empty.
            firstDate = count > 0 ? receipts[0, 5] : string.Empty;
            lastDate = count > 0 ? receipts[count - 1, 5] : string.Empty;

            // Cleared first, so a new filter replaces the old rows instead of appending to them.
            dataGridView.Rows.Clear();
            for (int i = 0; i < count; i++)
            {
                // Receipt columns 0, 5, 10, 3, 1, 2, 8, 7, 11 and 6 fill the grid columns ID,
                // Dátum, Typ, Číslo dokladu, UID, Suma, Hotovosť, Karta, Stravenky and Stav, in
                // that order. This list and the headers built in InitializeComponent must change
                // together.
                dataGridView.Rows.Add(receipts[i, 0], receipts[i, 5], receipts[i, 10], receipts[i, 3], receipts[i, 1], receipts[i, 2], receipts[i, 8], receipts[i, 7], receipts[i, 11], receipts[i, 6]);

                // Every receipt is listed, but only those whose state in column 6 is ONLINE or
                // OFFLINE count toward the sums.
                if (receipts[i, 6] != "ONLINE" && receipts[i, 6] != "OFFLINE")
                    continue;

                // Column 10 holds the type. A type other than these four cases is listed but adds
                // to no sum.
                switch (receipts[i, 10])
                {
                    // A PD receipt adds its total (column 2) to the turnover. Its cash (8), card
                    // (7) and column 11 go to the payment sums, column 9 to rounding, and columns
                    // 13 to 17 to the tax bases, VAT and tax-free amount. For example, two PD
                    // receipts with totals 10.50 and 4.20 show a turnover of 14.70.
                    case "PD":
                        obratAmount += Amount(receipts[i, 2]);
                        sumPaycash += Amount(receipts[i, 8]);
                        sumPaycard += Amount(receipts[i, 7]);
                        sumPaystr += Amount(receipts[i, 11]);
                        rounding += Amount(receipts[i, 9]);
                        sumTaxBaseBasic += Amount(receipts[i, 13]);
                        sumTaxBaseReduced += Amount(receipts[i, 14]);
                        sumBasicVatAmount += Amount(receipts[i, 15]);
                        sumReducedVatAmount += Amount(receipts[i, 16]);
                        sumTaxFreeAmount += Amount(receipts[i, 17]);
                        break;
                    // UF receipts stay out of the turnover, and their cash and card parts go into
                    // separate invoice sums.
                    case "UF":
                        invoicesAmount += Amount(receipts[i, 2]);
                        sumPaycashInvoice += Amount(receipts[i, 8]);
                        sumPaycardInvoice += Amount(receipts[i, 7]);
                        break;
                    case "VK":
                        vkladyAmount += Amount(receipts[i, 2]);
                        break;
                    case "VY":
                        vyberyAmount += Amount(receipts[i, 2]);
                        break;
                }
            }

            // The label shows seven totals with two decimals in the current culture; the VAT sums,
            // tax-free amount and rounding are not shown.
            labelSums.Text = string.Format("Tržba: {0:N2}   Hotovosť: {1:N2}   Karta: {2:N2}   Stravenky: {3:N2}   Vklady: {4:N2}   Výbery: {5:N2}   Faktúry: {6:N2}",
                obratAmount, sumPaycash, sumPaycard, sumPaystr, vkladyAmount, vyberyAmount, invoicesAmount);
        }

        private void Receipts_Load(object sender, EventArgs e)
        {
            // A non-empty constructor condition takes precedence; otherwise today's receipts are
            // listed.
            FilterGrid(string.IsNullOrEmpty(filter) ? DayCondition(DateTime.Now) : filter);
        }

        private void ButtonFilter_Click(object sender, EventArgs e)
        {
            FilterGrid(DayCondition(dateTimePicker.Value));
        }

        private void ButtonAll_Click(object sender, EventArgs e)
        {
            // An always-true condition, so every receipt is listed.
            FilterGrid("1 = 1");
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
            ComponentResourceManager resources = new ComponentResourceManager(typeof(Receipts));
            dataGridView = new DataGridView();
            dateTimePicker = new DateTimePicker();
            buttonFilter = new Button();
            buttonAll = new Button();
            labelSums = new Label();
            ((ISupportInitialize)dataGridView).BeginInit();
            SuspendLayout();
            // 
            // dateTimePicker
            // 
            dateTimePicker.Format = DateTimePickerFormat.Short;
            dateTimePicker.Location = new Point(12, 10);
            dateTimePicker.Name = "dateTimePicker";
            dateTimePicker.Size = new Size(120, 20);
            // 
            // buttonFilter
            // 
            buttonFilter.Location = new Point(140, 8);
            buttonFilter.Name = "buttonFilter";
            buttonFilter.Size = new Size(90, 23);
            buttonFilter.Text = "Filtrovať";
            buttonFilter.Click += new EventHandler(ButtonFilter_Click);
            // 
            // buttonAll
            // 
            buttonAll.Location = new Point(236, 8);
            buttonAll.Name = "buttonAll";
            buttonAll.Size = new Size(90, 23);
            buttonAll.Text = "Všetky";
            buttonAll.Click += new EventHandler(ButtonAll_Click);
            // 
            // dataGridView
            // 
            dataGridView.AllowUserToAddRows = false;
            dataGridView.AllowUserToDeleteRows = false;
            dataGridView.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            dataGridView.ColumnCount = 10;
            string[] headers = { "ID", "Dátum", "Typ", "Číslo dokladu", "UID", "Suma", "Hotovosť", "Karta", "Stravenky", "Stav" };
            for (int i = 0; i < headers.Length; i++)
            {
                dataGridView.Columns[i].HeaderText = headers[i];
            }
            dataGridView.Location = new Point(0, 40);
            dataGridView.Name = "dataGridView";
            dataGridView.ReadOnly = true;
            dataGridView.RowHeadersVisible = false;
            dataGridView.Size = new Size(900, 380);
            // 
            // labelSums
            // 
            labelSums.AutoSize = true;
            labelSums.Location = new Point(12, 428);
            labelSums.Name = "labelSums";
            labelSums.Size = new Size(100, 13);
            // 
            // Receipts
            // 
            AutoScaleDimensions = new SizeF(6F, 13F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(900, 450);
            Controls.Add(labelSums);
            Controls.Add(dataGridView);
            Controls.Add(buttonAll);
            Controls.Add(buttonFilter);
            Controls.Add(dateTimePicker);
            Icon = (Icon)resources.GetObject("$this.Icon");
            Name = "Receipts";
            StartPosition = FormStartPosition.CenterScreen;
            Text = "EvleVex | Doklady";
            Load += new EventHandler(Receipts_Load);
            ((ISupportInitialize)dataGridView).EndInit();
            ResumeLayout(false);
            PerformLayout();
        }
    }
}
