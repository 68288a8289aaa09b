// Stand-in for Pohoda.exe, the accounting program, in its XML import mode:
//   Pohoda.exe /XML "user" "password" "import.ini"
// It reads input_xml from the [XML] section of the ini, handles the dataPack there and writes its
// answer to Response/<same name> next to it, then exits. An issue slip (vyd:vydejka) answers
// state "ok", or "error" when an item's EAN is not in the stock; a listStockRequest answers the
// stock of the requested store. The stock is stock.xml next to this program.
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace Pohoda
{
    static class Program
    {
        const string Rsp = "http://www.stormware.cz/schema/version_2/response.xsd";
        const string LStk = "http://www.stormware.cz/schema/version_2/list_stock.xsd";
        const string Stk = "http://www.stormware.cz/schema/version_2/stock.xsd";
        const string Typ = "http://www.stormware.cz/schema/version_2/type.xsd";

        static int Main(string[] args)
        {
            // The user name and password are only checked for being non-empty here; Pohoda itself
            // logs into the accounting unit with them and refuses wrong ones.
            if (args.Length != 4 || args[0] != "/XML" || args[1].Length == 0 || args[2].Length == 0)
            {
                Console.Error.WriteLine("Použitie: Pohoda.exe /XML \"používateľ\" \"heslo\" \"ini\"");
                return 1;
            }

            string input = File.ReadAllLines(args[3].Replace('\\', '/'))
                               .Select(l => l.Split(new[] { '=' }, 2))
                               .First(p => p.Length == 2 && p[0].Trim() == "input_xml")[1].Trim().Replace('\\', '/');
            XDocument request = XDocument.Load(input);
            XElement[] stock = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "stock.xml")).Root.Elements("item").ToArray();

            XElement answer;
            XElement operation = request.Root.Elements().First().Elements().First();
            if (operation.Name.LocalName == "listStockRequest")
            {
                string store = operation.Descendants().First(e => e.Name.LocalName == "store").Elements().First().Value;
                answer = Response("ok", string.Empty, new XElement(XName.Get("listStock", LStk), new XAttribute("version", "2.0"),
                    stock.Where(i => (string)i.Attribute("store") == store).Select(Stock)));
            }
            else
            {
                // An issue slip is only checked against stock.xml and nothing is written back, so
                // the stock here never goes down, unlike Pohoda, which books the slip and lowers
                // the stock.
                string[] missing = operation.Descendants().Where(e => e.Name.LocalName == "EAN").Select(e => e.Value)
                                            .Where(ean => stock.All(i => (string)i.Attribute("ean") != ean)).ToArray();
                answer = missing.Length == 0
                    ? Response("ok", string.Empty, null)
                    : Response("error", "Zásoba s EAN " + string.Join(", ", missing) + " neexistuje", null);
            }

            string responseDir = Path.Combine(Path.GetDirectoryName(input), "Response");
            Directory.CreateDirectory(responseDir);
            File.WriteAllText(Path.Combine(responseDir, Path.GetFileName(input)), answer.ToString(), Encoding.UTF8);
            return 0;
        }

        static XElement Response(string state, string note, XElement content)
        {
            return new XElement(XName.Get("responsePack", Rsp),
                new XAttribute(XNamespace.Xmlns + "rsp", Rsp), new XAttribute(XNamespace.Xmlns + "lStk", LStk),
                new XAttribute(XNamespace.Xmlns + "stk", Stk), new XAttribute(XNamespace.Xmlns + "typ", Typ),
                new XAttribute("version", "2.0"), new XAttribute("state", state), new XAttribute("note", note),
                new XElement(XName.Get("responsePackItem", Rsp), new XAttribute("version", "2.0"), new XAttribute("state", state), content));
        }

        static XElement Stock(XElement item)
        {
            return new XElement(XName.Get("stock", LStk), new XAttribute("version", "2.0"),
                new XElement(XName.Get("stockHeader", Stk),
                    new XElement(XName.Get("EAN", Stk), (string)item.Attribute("ean")),
                    new XElement(XName.Get("name", Stk), (string)item.Attribute("name")),
                    new XElement(XName.Get("unit", Stk), (string)item.Attribute("unit")),
                    new XElement(XName.Get("storage", Stk),
                        new XElement(XName.Get("id", Typ), (string)item.Attribute("storeItemId")),
                        new XElement(XName.Get("ids", Typ), item.Attribute("storeName").Value + "/" + item.Attribute("category").Value)),
                    new XElement(XName.Get("sellingRateVAT", Stk), (string)item.Attribute("vat")),
                    new XElement(XName.Get("sellingPrice", Stk), (string)item.Attribute("price"))));
        }
    }
}
