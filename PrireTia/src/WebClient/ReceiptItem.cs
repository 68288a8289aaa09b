/*
 * Holds one receipt line as strings, plus a PrintParams map for extra values. GetParam resolves a
 * template parameter name to a field first, then to PrintParams, and returns null when neither has
 * it. toReportString joins the main fields into one semicolon-separated line.
 */
namespace PrireTia.WebClient
{
    public class ReceiptItem
    {
        public string itemType;
        public string printItemType;
        public string name;
        public string referenceReceiptId;
        public string voucherNumber;
        public string price;
        public string quantity;
        public string vatRate;

        /// <summary>
        /// Created up front, so GetParam can call ContainsKey without a null check.
        /// </summary>
        public PrintParams PrintParams = new PrintParams();

        public ReceiptItem()
        {

        }

        /// <summary>
        /// Leaves voucherNumber and printItemType null.
        /// </summary>
        public ReceiptItem(string itemType,string name,string price,string quantity,string vatRate,string referenceReceiptId)
        {
            this.itemType = itemType;
            this.name = name;
            this.price = price;
            this.quantity = quantity;
            this.vatRate = vatRate;
            this.referenceReceiptId = referenceReceiptId;
        }

        /// <summary>
        /// Podporovane hodnoty v XED (param) su:
        /// -Name
        /// -Price
        /// -VatRate
        /// -Quantity
        /// -ReferenceReceiptId
        /// -VoucherNumber
        /// Ostatne sa hladaju v PrintParams
        /// </summary>
        public string GetParam(string param)
        {
            // Names match with case; for example, "name" skips the fields and is looked up in
            // PrintParams.
            switch (param)
            {
                case "Name" : return this.name;
                case "Price" : return this.price;
                case "VatRate" : return this.vatRate;
                case "Quantity" : return this.quantity;
                case "ReferenceReceiptId" : return this.referenceReceiptId;
                case "VoucherNumber" : return this.voucherNumber;
            }

            if (PrintParams.ContainsKey(param))
            {
                return PrintParams[param];
            }

            return null;
        }

        public string toReportString()
        {
            // For example, "Milk", "2", "20", "1.50" gives "Milk;2;20;1.50"; null fields become
            // empty text.
            return name + ";" + quantity + ";" + vatRate + ";" + price;
        }
        public string getItemType()
        {
            return itemType;
        }

        public string getName()
        {
            return name;
        }

        public string getReferenceReceiptId()
        {
            return referenceReceiptId;
        }

        public string getPrice()
        {
            return price;
        }

        public string getQuantity()
        {
            return quantity;
        }

        public string getVatRate()
        {
            return vatRate;
        }

    }
}
