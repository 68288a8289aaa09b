/*
 * Wraps the PrireTia eKasa driver for a REST server. It sets the driver up from settings read
 * through SQLDriver, then sends the receipt XML stored by setXML. It also records each receipt in
 * the database and handles unsent receipts, copies, the cash drawer, identity and auth data, and
 * CHDU exports. The instance fields statusMsg and statusCode carry the outcome of the last call,
 * and the static UID, OKP and ReceiptNumber hold data of the last receipt Execute sent. Most
 * device methods call ChduDriver.StopDevice after their work, and failures show a message box that
 * adds the stack trace when the second element of the DeveloperMode setting is "true".
 */
using System;
using System.Collections.Generic;
using System.Drawing.Text;
using System.IO;
using System.Management;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using PrireTia;
using PrireTia.CHDU;
using PrireTia.Common;
using PrireTia.WebClient;
using Grapevine.Core.Shared;
using HttpStatusCode = Grapevine.Core.Shared.HttpStatusCode;
namespace eKasaRestServer
{
    class PrireTiaDriver
    {
        /// <summary>
        /// Init configures this instance through Initialize with the key store password, template
        /// path and timeout; the send, print and export methods below all call this same instance.
        /// </summary>
        public PrireTia.PrireTia EKasaDriver = new PrireTia.PrireTia();
        /// <summary>
        /// Receipt XML that Execute sends and also stores in the receipt row under "xmldata"; it
        /// stays null until setXML is called.
        /// </summary>
        public string xml;
        /// <summary>
        /// Outcome text of the last call. It starts as "OK" and is overwritten with a driver
        /// message, "Platba zamietnutá !" or "ERROR" on failure.
        /// </summary>
        public string statusMsg = "OK";
        /// <summary>
        /// Starts as the integer of Created (201). Failures store a driver error or warning code,
        /// which is not an HTTP code, or 402 or 500.
        /// </summary>
        public int statusCode = HttpStatusCode.Created.ToInteger();

        /// <summary>
        /// Static, so it is shared by every instance; Execute sets it to the ReceiptId of the send
        /// result.
        /// </summary>
        public static String UID;
        /// <summary>
        /// Set by Execute to the first colon-separated field of the QR code, or to an empty string
        /// when that field equals UID.
        /// </summary>
        public static String OKP;
        /// <summary>
        /// LastReceiptNumber read from the CHDU status right after the send. If that read throws,
        /// the value from an earlier receipt stays and is saved with the new row.
        /// </summary>
        public static int ReceiptNumber;

        public enum ExportType
        {
            Blocks = 0,
            Messages = 1,
        }

        /// <summary>
        /// Header data of one CHDU message block. SeparateCHDUExport parses it from a '#' line and
        /// GenExportFile uses it to choose the folder and file name.
        /// </summary>
        private struct ExportDataType
        {
            /// <summary>
            /// The parenthesised type code of the header, such as "12". It is null in the default
            /// value and empty when the header does not match; in both cases GenExportFile writes
            /// nothing.
            /// </summary>
            public string id;

            /// <summary>
            /// Digits after DOC_ID. It is empty for messages without one, which gives a file name
            /// ending in "_.xml".
            /// </summary>
            public string receiptNumber;

            /// <summary>
            /// Written into the file name as yyyyMMddHHmmss.
            /// </summary>
            public DateTime date;
        }

        public void setXML(string xml)
        {
            this.xml = xml;
        }

        /// <summary>
        /// Returns the initialization ErrorCode and WarningCode under those two keys. showErrors
        /// controls every message box here, and isInit matters only for the expired-certificate
        /// warning. statusMsg and statusCode are set to "OK" and 201 again before returning, so
        /// callers learn the outcome from the dictionary.
        /// </summary>
        public Dictionary<String, int> Init(Boolean showErrors = true, Boolean isInit = false)
        {
            Dictionary<String, int> result = new Dictionary<String, int>();
            // This is a process-wide setting, so it also applies to later WebClient and driver
            // connections in the same process.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            SQLDriver sql = new SQLDriver();

            // The first element of the LineLength setting chooses the template folder: "42" and
            // "32" pick their own paths, and any other value, including "48", keeps the default.
            var lineLength = sql.Get("LineLength");
            string printPath = Program.RECEIPT_LINE_LENGTH_48_PATH;


            switch (lineLength[0])
            {
                case "42":
                    printPath = Program.RECEIPT_LINE_LENGTH_42_PATH;
                    break;

                case "32":
                    printPath = Program.RECEIPT_LINE_LENGTH_32_PATH;
                    break;

            }

            // The folder is resolved against the directory of the assembly that holds this class,
            // so it does not depend on the working directory.
            string path = Path.Combine(Path.GetDirectoryName(this.GetType().Assembly.Location), printPath);

            // Creating the folder when it is missing means the path given as PrintTemplatesPath
            // always exists when Initialize runs.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            var driverPass = sql.Get("DriverPass");

            PrireTia.PrireTiaInitResult initRes = EKasaDriver.Initialize(new PrireTia.Settings
            {
                KeyStorePassword = driverPass[0],
                PrintTemplatesPath = path,
                FsServiceTimeout = ServiceTimeout
            });


            // SetIdentificationData and SetAuthificationDataFromFile pass "false" to sql.Update
            // for these two keys after a successful load. Errors and the Pohoda error response are
            // therefore produced only when both second elements read "false".
            var iuinit = sql.Get("IUInitSetup");
            string iuinitStr = iuinit[1];

            var auinit = sql.Get("AUInitSetup");
            string auinitStr = auinit[1];


            // A NotWriteData error is not treated as a failure here and falls through to the
            // warning branches. Any other failure enters this branch even when the setup flags are
            // not both "false", and then nothing is shown and the warning branches are skipped.
            if (!initRes.OK && initRes.ErrorCode != PrireTiaExceptionCode.NotWriteData)
            {
                if (iuinitStr.Equals("false") && auinitStr.Equals("false"))
                {
                    if (showErrors == true)
                    {
                        MessageBox.Show(
                     initRes.Message,
                     initRes.ErrorCode.ToString(),
                     MessageBoxButtons.OK,
                     MessageBoxIcon.Error
                     );
                    }

                    statusMsg = initRes.Message;
                    statusCode = initRes.ErrorCode;
                }
            }
            else if (initRes.WarningCode == (int)PrireTiaWarningCode.ExpireCertificate)
            {
                if (showErrors && isInit == true)
                {
                    MessageBox.Show(
                       initRes.Message,
                       "Pozor " + initRes.WarningCode.ToString(),
                       MessageBoxButtons.OK,
                       MessageBoxIcon.Warning
                       );
                }

            }
            else if (initRes.WarningCode != 0)
            {
                if (showErrors)
                {
                    MessageBox.Show(
                  initRes.Message,
                  "Pozor " + initRes.WarningCode.ToString(),
                  MessageBoxButtons.OK,
                  MessageBoxIcon.Warning
                  );
                }
                statusMsg = initRes.Message;
                statusCode = initRes.WarningCode;
            }

            // This catches any failure, any nonzero error code (NotWriteData included) and any
            // warning except an expired certificate. For a NotWriteData error without a warning,
            // statusCode is still the value it held before this call.
            if (!initRes.OK || initRes.ErrorCode != 0 ||
              (initRes.WarningCode != 0 && initRes.WarningCode != (int)PrireTiaWarningCode.ExpireCertificate))
            {
                if (iuinitStr.Equals("false") && auinitStr.Equals("false"))
                {
                    XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, statusCode);
                }
            }

            // The reset happens after the error response was sent with the code set above.
            statusMsg = "OK";
            statusCode = HttpStatusCode.Created.ToInteger();

            result.Add("ErrorCode", initRes.ErrorCode);
            result.Add("WarningCode", initRes.WarningCode);

            return result;
        }

        /// <summary>
        /// Returns true without contacting the terminal when EnableNexo is not "true" or the card
        /// amount is "0.00". Otherwise it sends the card amount and returns false when the terminal
        /// declines or any step throws; both failure paths stop the device and send an error
        /// response.
        /// </summary>
        public Boolean NexoPayment()
        {
            SQLDriver sql = new SQLDriver();

            try
            {
                var nexodata = sql.Get("EnableNexo");
                // The card amount is compared as text, so "0" or "0.0" is not equal to "0.00" and
                // would still go to the terminal. Index 1 is the same value Execute stores as
                // "paycard".
                if (nexodata[1].Equals("true") && XmlHandler.payment[1] != "0.00")
                {
                    NexoHandler nexo = new NexoHandler();
                    // The URL comes from the first element of NexoUrl, while the flag is read from
                    // the second element of EnableNexo.
                    var data = new eKasaRestServer.nexo.NexoPaymentData()
                    {
                        Amount = XmlHandler.payment[1],
                        Url = sql.Get("NexoUrl")[0]
                    };
                    NexoPaymentResponse response = nexo.send(data);
                    // The response is stored before it is checked, so a declined payment is also
                    // kept in XmlHandler.nexo.
                    XmlHandler.nexo = response;

                    // The || stops at IsSuccessful, so the nested result is read only for a
                    // successful response. A null anywhere in that chain throws and ends in the
                    // catch below with code 500.
                    if (!response.IsSuccessful || response.SaleToPOIResponse.PaymentResponse.Response.Result != "Success")
                    {
                        statusMsg = "Platba zamietnutá !";
                        // 402 is the HTTP Payment Required code, and it is also passed to the
                        // Pohoda error response.
                        statusCode = 402;

                        PrireTia.PrireTia.ChduDriver.StopDevice();
                        XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, 402);

                        return false;
                    }

                    return true;
                }

                return true;

            }
            catch (Exception e)
            {
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace,
                   "Pozor",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);

                }
                else
                {
                    MessageBox.Show(e.Message,
                   "Pozor",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);
                }

                statusMsg = "ERROR";
                statusCode = HttpStatusCode.InternalServerError.ToInteger();
                PrireTia.PrireTia.ChduDriver.StopDevice();
                XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, HttpStatusCode.InternalServerError.ToInteger());
                return false;
            }
        }

        /// <summary>
        /// Sends xml to the driver and prints it. It then reads the CHDU state, saves the receipt
        /// and its items through SQLDriver, and queues the receipt as unsent when the network
        /// failed. Returns true only when the send had no error other than a network error and no
        /// warning; a network failure alone still counts as success.
        /// </summary>
        public Boolean Execute()
        {
           

            SQLDriver sql = new SQLDriver();
            Boolean imok = true;
            try
            {
                
                // The same fixed sequence is sent before the receipt here and in PrintUnsent,
                // PrintCopy and ExecNDReceipt.
                EKasaDriver.PrintPlainText("\x1B" + "3" + "\x00");
                PrireTia.PrireTiaSendResult prireTiaSendResult = EKasaDriver.SendReceipt(
                        new PrireTia.PrireTiaSendRequest
                        {
                            DataXml = xml,
                            Print = PrireTiaPrintOptions.ToPrinter
                        });

                String lastFailBlock = String.Empty;

                // Failures here are swallowed. The steps run in order (ReceiptNumber, UID,
                // lastFailBlock, QR split), so a throw leaves every later static with its value
                // from an earlier receipt and lastFailBlock empty.
                try
                {
                    CHDUState state = PrireTia.PrireTia.ChduDriver.GetStatus(CHDUCheckOptions.Hardware, DateTime.Now);
                    ReceiptNumber = state.LastReceiptNumber;
                    UID = prireTiaSendResult.ReceiptId;

                    lastFailBlock = state.LastFailBlock.ToString();

                    // For QR text "X:Y:Z" the first part is "X". When that part equals UID, OKP is
                    // set to empty instead.
                    var qrParts = prireTiaSendResult.QRCode.Split(new char[] { ':' });

                    if (qrParts[0].Equals(UID) == true)
                    {
                        OKP = String.Empty;
                    }
                    else
                    {
                        OKP = qrParts[0];
                    }

                }
                catch (Exception)
                {
                    //ignore
                }



                // The text stored as "mod" is "ONLINE", "OFFLINE" for a network error, or the
                // error or warning message when one occurred.
                String mod = "ONLINE";
                if (prireTiaSendResult.ErrorCode == (int)PrireTiaErrorCode.WebClient.Network)
                {
                    mod = "OFFLINE";
                }

                // A network error is not a failure, because the receipt is saved and queued below.
                // An error takes precedence over a warning, so a warning is ignored here when an
                // error is present.
                if (prireTiaSendResult.ErrorCode != 0 && prireTiaSendResult.ErrorCode != (int)PrireTiaErrorCode.WebClient.Network)
                {
                    statusMsg = prireTiaSendResult.ErrorMessage;
                    statusCode = prireTiaSendResult.ErrorCode;
                    imok = false;
                    mod = prireTiaSendResult.ErrorMessage;

                }
                else if (prireTiaSendResult.WarningCode != 0)
                {
                    statusMsg = prireTiaSendResult.WarningMessage;
                    statusCode = prireTiaSendResult.WarningCode;
                    imok = false;
                    mod = prireTiaSendResult.WarningMessage;
                }


                // No box is shown for a network error, even when warnings are present. A
                // non-network error with a code or a message gets a box and a Pohoda error
                // response, while a warning is only shown.
                if (prireTiaSendResult.ErrorCode != 0 || prireTiaSendResult.ErrorMessage != null ||
                                    prireTiaSendResult.WarningMessage != null || prireTiaSendResult.WarningCode != 0)
                {
                    if (prireTiaSendResult.ErrorCode != (int)PrireTiaErrorCode.WebClient.Network)
                    {
                        // With ErrorCode 0 but an ErrorMessage set, the response carries whatever
                        // statusCode holds: the warning code, or the value from before this call.
                        if (prireTiaSendResult.ErrorCode != 0 || prireTiaSendResult.ErrorMessage != null)
                        {
                            MessageBox.Show(
                           $"Kód chyby: {prireTiaSendResult.ErrorCode}\n{prireTiaSendResult.ErrorMessage}",
                           "Chyba",
                           MessageBoxButtons.OK,
                           MessageBoxIcon.Error
                           );

                            XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, statusCode);
                        }

                        if (prireTiaSendResult.WarningMessage != null || prireTiaSendResult.WarningCode != 0)
                        {
                            MessageBox.Show(
                               $"Kód varovania: {prireTiaSendResult.WarningCode}\n{prireTiaSendResult.WarningMessage}",
                               "Varovanie",
                               MessageBoxButtons.OK,
                               MessageBoxIcon.Warning
                               );
                        }
                    }
                }

                // A row is written for every send that did not throw, failed sends included.
                // Payment index 0 is stored as cash, 1 as card and 2 as "paystr".
                var data = new Dictionary<string, string>();
                data.Add("uid", UID);
                data.Add("amount", XmlHandler.AmountValue);
                data.Add("receiptnumber", ReceiptNumber.ToString());
                data.Add("intreceiptnumber", XmlHandler.ReceiptNumberValue);
                data.Add("mod", mod);
                data.Add("paycard", XmlHandler.payment[1]);
                data.Add("paycash", XmlHandler.payment[0]);
                data.Add("paystr", XmlHandler.payment[2]);
                data.Add("xmldata", xml);
                data.Add("receipttype", XmlHandler.ReceiptTypeValue);
                data.Add("invoicenumber", XmlHandler.InvoiceNumberValue);
                data.Add("taxbasebasic", XmlHandler.TaxBaseBasicValue);
                data.Add("taxbasereduced", XmlHandler.TaxBaseReducedValue);
                data.Add("basicvatamount", XmlHandler.BasicVatAmountValue);
                data.Add("reducedvatamount", XmlHandler.ReducedVatAmountValue);
                data.Add("taxfreeamount", XmlHandler.TaxFreeAmountValue);
                data.Add("change", XmlHandler.ChangeValue);
                data.Add("rounding", XmlHandler.RoundingValue);

                // The id returned links the items and the unsent-queue row to this receipt.
                String ReceiptID = sql.InsertReceipt(data);

                sql.InsertReceiptItems(XmlHandler.items, ReceiptID);

                // Only a network error queues the receipt. The time is stored as dd.MM.yyyy
                // HH:mm:ss, and the CHDU's last fail block is stored with it.
                if (prireTiaSendResult.ErrorCode == (int)PrireTiaErrorCode.WebClient.Network) //OFFLINE MOD
                {
                    DateTime date = DateTime.Now;
                    sql.InsertIntoUnsendReceits(ReceiptID, date.ToString("dd.MM.yyyy HH:mm:ss"), ReceiptNumber.ToString(), "OFFLINE", lastFailBlock);
                }



                // Only a clean send resets the status; after an error or a warning, the codes set
                // above stay for the caller.
                if (imok == true)
                {
                    statusMsg = "OK";
                    statusCode = HttpStatusCode.Created.ToInteger();
                }

                PrireTia.PrireTia.ChduDriver.StopDevice();
                return imok;
            }
            catch (Exception e)
            {
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace,
                   "Pozor",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);

                }
                else
                {
                    MessageBox.Show(e.Message,
                   "Pozor",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);
                }

                statusMsg = "ERROR";
                statusCode = HttpStatusCode.InternalServerError.ToInteger();

                PrireTia.PrireTia.ChduDriver.StopDevice();
                XmlHandler.CreateErrorResponseToPohoda(XmlHandler.UuidValue, HttpStatusCode.InternalServerError.ToInteger());
                return false;
            }

        }

        /// <summary>
        /// Sends text to the printer as is. A failure is logged and shown, not thrown. StopDevice
        /// runs afterwards in both cases, outside the try.
        /// </summary>
        public void PrintText(string text)
        {
            try
            {
                EKasaDriver.PrintPlainText(text);
            }
            catch (Exception e)
            {
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);

                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace,
                   "Pozor",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);

                }
                else
                {
                    MessageBox.Show(e.Message,
                   "ERROR",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);
                }
            }

            PrireTia.PrireTia.ChduDriver.StopDevice();
        }

        /// <summary>
        /// Sends Program.OPEN_DRAWER_COMMAND through the plain-text print path. Errors are logged
        /// and shown, and the device is stopped afterwards in both cases.
        /// </summary>
        public void OpenDrawer()
        {
            try
            {
                //ESC p OPEN DRAWER
                EKasaDriver.PrintPlainText(Program.OPEN_DRAWER_COMMAND);
            }
            catch (Exception e)
            {
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace,
                   "ERROR",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);

                }
                else
                {
                    MessageBox.Show(e.Message,
                   "ERROR",
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error);
                }
            }

            PrireTia.PrireTia.ChduDriver.StopDevice();
        }
        /// <summary>
        /// Prints the driver's unsent-receipts output framed by the fixed prefix sequence and a
        /// trailing feed and cut. Returns false only when something throws; the device is stopped
        /// on both paths.
        /// </summary>
        public Boolean PrintUnsent()
        {
            try
            {
                EKasaDriver.PrintPlainText("\x1B" + "3" + "\x00");
                EKasaDriver.PrintUnsent();
                // Eight line feeds are sent before the cut sequence in one PrintPlainText call.
                String space = "\n\n\n\n\n\n\n\n";
                String cut = "\x1B" + "i";
                EKasaDriver.PrintPlainText(space + cut);

                PrireTia.PrireTia.ChduDriver.StopDevice();
            }
            catch (Exception e)
            {
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace,
                      "ERROR",
                      MessageBoxButtons.OK,
                      MessageBoxIcon.Error);

                }
                else
                {
                    MessageBox.Show(e.Message,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                }
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return false;
            }

            return true;
        }

        /// <summary>
        /// Resends the receipts queued in the database one by one, by their stored block id. Each
        /// success updates the receipt row with the new ReceiptId and removes it from the queue,
        /// and each failure increases its attempt count. Any exception, such as a block id that is
        /// not a number, ends the whole loop, and the rows not yet reached stay as they are.
        /// </summary>
        public void SendUnsent()
        {
            SQLDriver sql = new SQLDriver();
            try
            {
                // One request is reused for every row: nothing is printed, SendMode is NotSet, and
                // the timeout is ServiceTimeout.
                PrireTiaSendUnsendRequest unsentReceiptsSendRequest = new PrireTia.PrireTiaSendUnsendRequest()
                {
                    Print = PrireTiaPrintOptions.No,
                    SendMode = PrireTiaWebClientSendMode.NotSet,
                    FsServiceTimeout = ServiceTimeout
                };

                var unsendReceipts = sql.GetAllUnsentReceipts();

                // Rows are processed from the last index down to 0.
                for (int i = unsendReceipts.GetLength(0) - 1; i >= 0; i--)
                {
                    // Column 5 holds the block id. An empty one shows column 2, the receipt
                    // number, and skips the row without counting an attempt.
                    if (String.IsNullOrEmpty(unsendReceipts[i, 5]))
                    {
                        MessageBox.Show(
                                     $"Číslo dokladu: {unsendReceipts[i, 2]}\nPrázdny identifikátor bloku !",
                                     "Neodoslané doklady",
                                     MessageBoxButtons.OK,
                                     MessageBoxIcon.Warning
                                     );

                        continue;
                    }


                    // Int64.Parse throws on any non-numeric text, which jumps to the catch and
                    // stops the remaining rows.
                    Int64 blockId = Int64.Parse(unsendReceipts[i, 5]);
                    String receiptId = unsendReceipts[i, 2];
                    String dbreceiptId = unsendReceipts[i, 0];

                    var prireTiaSendResult = EKasaDriver.SendUnsend(unsentReceiptsSendRequest, blockId);
                    // A result with only a warning counts as success here, because
                    // DisplayRegisterUnverifiedDocumentsResult returns false only for a nonzero
                    // ErrorCode.
                    if (DisplayRegisterUnverifiedDocumentsResult(prireTiaSendResult, dbreceiptId, receiptId))
                    {
                        sql.UpdateSentOfflineToOnlineReceipt(dbreceiptId, prireTiaSendResult.ReceiptId);
                        sql.DeleteUnsendReceipt(dbreceiptId);
                    }
                    else
                    {
                        // The stored attempt text is parsed and increased, so "2" becomes 3. A
                        // value that is not a number throws and ends the loop.
                        var attempt = int.Parse(sql.GetUnsentReceiptsAttempt(dbreceiptId));
                        attempt++;
                        sql.UpdateUnsentReceiptsAttempt(dbreceiptId, attempt);
                    }

                }


                PrireTia.PrireTia.ChduDriver.StopDevice();
            }
            catch (Exception e)
            {
                PrireTia.PrireTia.ChduDriver.StopDevice();
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace,
                      "ERROR",
                      MessageBoxButtons.OK,
                      MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(e.Message,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Lets the driver send every unsent message it finds itself, without block ids, and shows
        /// each result with "N/A" as both ids. The database queue is not read or changed, so rows
        /// queued by Execute stay there.
        /// </summary>
        public void SendUnsentCHDU()
        {
            SQLDriver sql = new SQLDriver();
            try
            {
                PrireTiaSendUnsendRequest unsentReceiptsSendRequest = new PrireTia.PrireTiaSendUnsendRequest()
                {
                    Print = PrireTiaPrintOptions.No,
                    SendMode = PrireTiaWebClientSendMode.NotSet,
                    FsServiceTimeout = ServiceTimeout
                };

                var prireTiaSendResult = EKasaDriver.SendUnsend(unsentReceiptsSendRequest);

                foreach (var state in prireTiaSendResult)
                {
                    DisplayRegisterUnverifiedDocumentsResult(state, "N/A", "N/A");
                }

                PrireTia.PrireTia.ChduDriver.StopDevice();
            }
            catch (Exception e)
            {
                PrireTia.PrireTia.ChduDriver.StopDevice();
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace,
                      "ERROR",
                      MessageBoxButtons.OK,
                      MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(e.Message,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Shows the warning, then the error, so a result with both produces two boxes in that
        /// order. Returns false only when ErrorCode is nonzero. A result with neither shows nothing
        /// and returns true.
        /// </summary>
        private Boolean DisplayRegisterUnverifiedDocumentsResult(PrireTia.PrireTiaSendResult state, String id = "", String rid = "")
        {
            String header = "Neodoslané doklady";
            String message = string.Empty;
            MessageBoxIcon msgIcon = MessageBoxIcon.Information;


            if (state.WarningCode != 0)
            {
                header = $"Upozornenie - {state.WarningCode}";
                msgIcon = MessageBoxIcon.Warning;
                var msg = $"ID: {id}\nČíslo dokladu: {rid}\nSpráva: {state.WarningMessage}";
                MessageBox.Show(msg, header, MessageBoxButtons.OK, msgIcon, MessageBoxDefaultButton.Button1);
            }

            if (state.ErrorCode != 0)
            {

                header = $"Chyba - {state.ErrorCode}";
                msgIcon = MessageBoxIcon.Error;

                var msg = $"ID: {id}\nČíslo dokladu: {rid}\nSpráva: {state.ErrorMessage}";

                MessageBox.Show(msg, header, MessageBoxButtons.OK, msgIcon, MessageBoxDefaultButton.Button1);

                return false;
            }

            return true;
        }

        /// <summary>
        /// Reprints the stored receipt with the given number, year and month, after the fixed
        /// prefix sequence. Errors are logged and shown, and the device is stopped afterwards in
        /// both cases.
        /// </summary>
        public void PrintCopy(int receiptnumber, int year, int month)
        {
            try
            {
                EKasaDriver.PrintPlainText("\x1B" + "3" + "\x00");
                EKasaDriver.PrintCopy(receiptnumber, year, month);
            }
            catch (Exception e)
            {
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace,
                     "ERROR",
                     MessageBoxButtons.OK,
                     MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(e.Message,
                     "ERROR",
                     MessageBoxButtons.OK,
                     MessageBoxIcon.Error);
                }

            }

            PrireTia.PrireTia.ChduDriver.StopDevice();
        }

        /// <summary>
        /// A new CHDU holds no valid StartCHDU message, which every send needs: it is written here,
        /// keyed to the device's serial number and its next block.
        /// </summary>
        public void InitializeChdu()
        {
            ChduDriver chdu = PrireTia.PrireTia.ChduDriver;
            try
            {
                // The status read is used as a probe; only a BadInitializationChdu exception leads
                // to the write below.
                chdu.GetStatus(CHDUCheckOptions.Hardware, DateTime.Now);
            }
            catch (PrireTiaException ex) when (ex.ErrorCode == PrireTiaExceptionCode.BadInitializationChdu)
            {
                try
                {
                    // The StartCHDU data is built from the device serial number and its used block
                    // count, and written with false as the last argument.
                    chdu.WriteBytes(EMessageType.StartCHDU, InitializationDriverData.Create(chdu.GetSerialNumber(), chdu.GetUsedBlockCount()).GetBytes(), false);
                }
                catch (Exception e)
                {
                    new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                    MessageBox.Show(e.Message, "Inicializácia CHDU", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (PrireTiaException)
            {
                // Missing identity or auth data is expected before they are loaded.
            }

            // This runs after both catch paths. An exception that is not a PrireTiaException
            // leaves the method before reaching it.
            chdu.StopDevice();
        }

        /// <summary>
        /// Returns true only when the load had no error other than NotWriteData and no warning.
        /// Only then is the IUInitSetup flag updated, which Init checks before reporting errors.
        /// </summary>
        public Boolean SetIdentificationData(string filePath)
        {
            var initRes = EKasaDriver.SetIdentityDataFromFile(filePath);
            if (!initRes.OK && initRes.ErrorCode != PrireTiaExceptionCode.NotWriteData)
            {
                MessageBox.Show(
               initRes.Message,
               initRes.ErrorCode.ToString(),
               MessageBoxButtons.OK,
               MessageBoxIcon.Error
               );
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return false;
            }
            else if (initRes.WarningCode != 0)
            {
                MessageBox.Show(
                 initRes.Message,
                 "Pozor " + initRes.WarningCode.ToString(),
                 MessageBoxButtons.OK,
                 MessageBoxIcon.Warning
                 );
                PrireTia.PrireTia.ChduDriver.StopDevice();
                return false;
            }
            else
            {
                var sql = new SQLDriver();
                sql.Update("IUInitSetup", null, "false");

                PrireTia.PrireTia.ChduDriver.StopDevice();
                return true;
            }
        }

        /// <summary>
        /// Returns the identity fields at fixed positions 0 to 14, where 14 is "true" when the
        /// organization unit name is not null. An exception returns only the entries added so far,
        /// possibly none, so callers should check Count.
        /// </summary>
        public List<string> GetIdentificationData()
        {
            List<string> response = new List<string>();
            try
            {
                var result = EKasaDriver.GetIdentityData();

                response.Insert(0, result.getDic());
                response.Insert(1, result.getIco());
                response.Insert(2, result.getIcDph());
                response.Insert(3, result.getCorporateBodyFullName());
                response.Insert(4, result.getOrganizationUnitName());
                response.Insert(5, result.getCountry());
                response.Insert(6, result.getMunicipality());
                response.Insert(7, result.getStreetName());
                response.Insert(8, result.getBuildingNumber());
                response.Insert(9, result.getPropertyRegistrationNumber());
                response.Insert(10, result.getPostalCode());
                response.Insert(11, result.getCashRegisterCode());
                response.Insert(12, result.getCashRegisterType());
                response.Insert(13, result.JePlatca.ToString());
                response.Insert(14, result.getOrganizationUnitName() != null ? "true" : "false");

            }
            catch (Exception)
            {

            }
            PrireTia.PrireTia.ChduDriver.StopDevice();
            return response;
        }

        /// <summary>
        /// Loads auth data from the file with the given password and only shows the outcome.
        /// AUInitSetup is updated only when there is no error other than NotWriteData and no
        /// warning.
        /// </summary>
        public void SetAuthificationDataFromFile(string filePath, string pass)
        {
            var sql = new SQLDriver();
            var initRes = EKasaDriver.SetAuthDataFromFile(filePath, pass);
            if (!initRes.OK && initRes.ErrorCode != PrireTiaExceptionCode.NotWriteData)
            {
                MessageBox.Show(
                   initRes.Message,
                   initRes.ErrorCode.ToString(),
                   MessageBoxButtons.OK,
                   MessageBoxIcon.Error
                   );
            }
            else if (initRes.WarningCode != 0)
            {
                MessageBox.Show(
                 initRes.Message,
                 "Pozor " + initRes.WarningCode.ToString(),
                 MessageBoxButtons.OK,
                 MessageBoxIcon.Warning
                 );
            }
            else
            {
                sql.Update("AUInitSetup", null, "false");
                MessageBox.Show("Autentifikačné údaje boli úspešne uložené",
                                "Autentifikačné údaje",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Information);
            }

            PrireTia.PrireTia.ChduDriver.StopDevice();
        }


        /// <summary>
        /// Returns true when a request to the fixed URL opens a response stream. Any exception,
        /// including a timeout or an HTTP error, returns false.
        /// </summary>
        public static bool CheckForInternetConnection()
        {
            

            try
            {
                using (var webClient = new WebClient())
                using (webClient.OpenRead("http://google.com/generate_204"))
                    return true;
            }
            catch (Exception)
            {
                return false;
            }



        }

        /// <summary>
        /// Static and shared by all instances. It is passed as FsServiceTimeout to Initialize and
        /// to both unsent-receipt requests.
        /// </summary>
        public static int ServiceTimeout = 2000;

        /// <summary>
        /// Sends the XML given as an argument, not the xml field, and prints it. Nothing is saved
        /// to the database, statusMsg and statusCode are not changed, and no Pohoda response is
        /// sent.
        /// </summary>
        public void ExecNDReceipt(string xml)
        {


            try
            {
                EKasaDriver.PrintPlainText("\x1B" + "3" + "\x00");
                PrireTia.PrireTiaSendResult prireTiaSendResult = EKasaDriver.SendReceipt(
                new PrireTia.PrireTiaSendRequest
                {
                    DataXml = xml,
                    Print = PrireTiaPrintOptions.ToPrinter
                });

                MessageBoxIcon msgIcon = MessageBoxIcon.Information;
                // The icon is Error for a non-network error, Warning for a warning, and
                // Information otherwise.
                if (prireTiaSendResult.ErrorCode != 0 && prireTiaSendResult.ErrorCode != (int)PrireTiaErrorCode.WebClient.Network)
                {
                    msgIcon = MessageBoxIcon.Error;
                }
                else if (prireTiaSendResult.WarningCode != 0)
                {
                    msgIcon = MessageBoxIcon.Warning;
                }


                // A nonzero BlockId alone is enough to show the box, so a successful send also
                // shows its result; a network error shows nothing.
                if (prireTiaSendResult.BlockId != 0 || prireTiaSendResult.ErrorCode != 0 || prireTiaSendResult.ErrorMessage != null ||
                                    prireTiaSendResult.WarningMessage != null || prireTiaSendResult.WarningCode != 0)
                {
                    if (prireTiaSendResult.ErrorCode != (int)PrireTiaErrorCode.WebClient.Network)
                    {
                        MessageBox.Show($"BlockId = {prireTiaSendResult.BlockId}\n" +
                             $"ErrorCode = {prireTiaSendResult.ErrorCode}\n" +
                             $"ErrorMessage = {prireTiaSendResult.ErrorMessage}\n" +
                             $"WarningCode = {prireTiaSendResult.WarningCode}\n" +
                             $"WarningMessage = {prireTiaSendResult.WarningMessage}\n", "Result",
                             MessageBoxButtons.OK, msgIcon);
                    }
                }

                PrireTia.PrireTia.ChduDriver.StopDevice();
            }
            catch (Exception e)
            {
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + Environment.NewLine + e.StackTrace,
   "Pozor",
   MessageBoxButtons.OK,
   MessageBoxIcon.Error);

                }
                else
                {
                    MessageBox.Show(e.Message,
   "Pozor",
   MessageBoxButtons.OK,
   MessageBoxIcon.Error);
                }

                PrireTia.PrireTia.ChduDriver.StopDevice();
            }
        }

        /// <summary>
        /// Exports the CHDU messages chosen by the filter to fileName. The device is stopped on
        /// both paths, and errors are logged and shown.
        /// </summary>
        public void ExportCHDU(string fileName, ChduFilterMessages filter)
        {
            try
            {
                EKasaDriver.ExportChduMessages(fileName, filter);
                PrireTia.PrireTia.ChduDriver.StopDevice();
            }
            catch (Exception e)
            {
                PrireTia.PrireTia.ChduDriver.StopDevice();
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(e.Message,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Splits a text export of CHDU messages into separate files under destinationPath. Each
        /// '#' header closes the text collected so far and writes it with the previous header's
        /// data. The text before the first header is passed with the default header, so it is never
        /// written.
        /// </summary>
        public void SeparateCHDUExport(string filePath, string destinationPath)
        {
            // This check is outside the try, so the exception reaches the caller and the device is
            // not stopped.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException($"Súbor s cestou ({filePath}) sa nepodarilo nájsť !");
            }

            StreamReader sr = new StreamReader(filePath);
            ExportDataType exportData = default(ExportDataType);

            StringBuilder builder = new StringBuilder();
            try
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    if (!string.IsNullOrEmpty(line))
                    {
                        if (line[0] == '#')
                        {
                            GenExportFile(destinationPath, builder.ToString(), exportData);
                            builder.Clear();

                            // A header like "#5.***(12)***DT=13.12.2026 10:00:00***DOC_ID = 42", as the
                            // driver exports it, gives id "12" and receiptNumber "42"; messages that
                            // are no receipts have no DOC_ID. A line that does not match leaves the
                            // date empty, ParseExact throws, and the catch ends the split.
                            Regex regex = new Regex(@"(?<blockIndex>\d*)\.\*\*\*\((?<dataType>\w+)\)\*\*\*DT=(?<date>[^*]*)\*\*\*(DOC_ID = (?<receiptNumber>\d*))?");
                            var match = regex.Match(line);
                            exportData.id = match.Groups["dataType"].Value;
                            exportData.receiptNumber = match.Groups["receiptNumber"].Value;
                            exportData.date = DateTime.ParseExact(match.Groups["date"].Value, "dd.MM.yyyy HH:mm:ss", null);
                        }
                        else
                        {
                            builder.Append(line + Environment.NewLine);
                        }
                    }
                    else
                    {
                        // Empty lines are kept, so the written files match the exported text.
                        builder.Append(line + Environment.NewLine);
                    }
                }
                // The last block has no header after it, so it is written here.
                GenExportFile(destinationPath, builder.ToString(), exportData);
                PrireTia.PrireTia.ChduDriver.StopDevice();
            }
            catch (Exception e)
            {
                PrireTia.PrireTia.ChduDriver.StopDevice();
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(e.Message,
                    "ERROR",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
                }
            }
            finally
            {
                // The reader is closed even when a header fails to parse.
                sr.Close();
            }
        }

        /// <summary>
        /// Creates the base folder and both subfolders on every call, before the id check, so they
        /// exist even when nothing is written. A file name repeated for "10"–"13" is overwritten.
        /// Ids "14"–"17" and any other id append, so a second split into the same folder adds the
        /// same text again.
        /// </summary>
        private void GenExportFile(string filePath, string data, ExportDataType exportDataType)
        {
            var baseSubDir = Directory.CreateDirectory(filePath);
            var sentSubDir = Directory.CreateDirectory(Path.Combine(filePath, "Odoslané"));
            var unsentSubDir = Directory.CreateDirectory(Path.Combine(filePath, "Neodoslané"));

            if (string.IsNullOrEmpty(exportDataType.id))
            {
                return;
            }

            switch (exportDataType.id)
            {
                case "10":
                case "12":
                    // With id "12" and DOC_ID 42, the file name is the date as yyyyMMddHHmmss
                    // followed by "_42.xml".
                    File.WriteAllText(Path.Combine(sentSubDir.FullName, $"{exportDataType.date.ToString("yyyyMMddHHmmss")}_{exportDataType.receiptNumber}.xml"), data);
                    break;
                case "11":
                case "13":
                    File.WriteAllText(Path.Combine(unsentSubDir.FullName, $"{exportDataType.date.ToString("yyyyMMddHHmmss")}_{exportDataType.receiptNumber}.xml"), data);
                    break;
                case "14":
                case "15":
                case "16":
                case "17":
                    File.AppendAllText(Path.Combine(baseSubDir.FullName, $"GPS.xml"), data);
                    break;
                default:
                    File.AppendAllText(Path.Combine(baseSubDir.FullName, $"Ostatné.bin"), data);
                    break;
            }
        }

        /// <summary>
        /// Exports the CHDU blocks in the chosen mode, with ";" as the separator and false as the
        /// last argument. Success shows a message box; errors are logged and shown. The device is
        /// stopped afterwards in both cases.
        /// </summary>
        public void ExportCHDU(string fileName, EChduSaveOptionsMode mode)
        {
            try
            {
                EKasaDriver.ExportChduBlocks(fileName, mode, ";", false);

                MessageBox.Show(
                               "Export prebehol úspešne",
                               "Export CHDU",
                               MessageBoxButtons.OK,
                               MessageBoxIcon.Information
                               );
            }
            catch (Exception e)
            {
                new ProgramLog(e.Message, e.Source, e.StackTrace, LogType.ErrorLog);
                SQLDriver sql = new SQLDriver();
                if (sql.Get("DeveloperMode")[1].Equals("true"))
                {
                    MessageBox.Show(e.Message + "\n" + e.StackTrace,
                       "ERROR",
                       MessageBoxButtons.OK,
                       MessageBoxIcon.Error);
                }
                else
                {
                    MessageBox.Show(e.Message,
                       "ERROR",
                       MessageBoxButtons.OK,
                       MessageBoxIcon.Error);
                }

            }
            PrireTia.PrireTia.ChduDriver.StopDevice();
        }
    }
}
