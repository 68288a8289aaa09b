/*
 * Provides the cash-register API over a CHDU device. Initialize opens the device, reads the
 * identity and key-store data stored on it, checks that they agree, and builds the print generator
 * and web client. Every send goes through sendAndLogData, which validates the document, checks the
 * device state, sends the document, writes the request, response, print parameters and message
 * stamp back to the device, and can print. Offline failures are linked through their stamps, and
 * SendUnsend and PrintUnsent walk those links from the newest back. The static fields are shared
 * by all instances, while initResult belongs to each instance and gates its sends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Management;

using PrireTia.CHDU;
using PrireTia.WebClient;
using PrireTia.Common;
using PrireTia.Print;

namespace PrireTia
{
    public class PrireTia
    {
        /// <summary>
        /// Carries a stored message's stamp and print parameters into sendAndLogData, so that a
        /// resend reuses them instead of creating new ones.
        /// </summary>
        public class ChduStoredData
        {
            public MessageStamp MessageStamp { get; set; }
            public PrintParamsStore PrintParams { get; set; }
        }

        /// <summary>
        /// Starts out failed, so sendAndLogData refuses to send until Initialize succeeds on this
        /// instance; Initialize and the Set*Data methods replace it.
        /// </summary>
        private PrireTiaInitResult initResult = new PrireTiaInitResult { OK = false, ErrorCode = (int)PrireTiaErrorCode.Init.NotInitialized, Message = "Not initialized" };

        internal const string SWID = "SOFTWARE_ID_PLACEHOLDER";

        /// <summary>
        /// Set by Initialize and shared by every instance; the driver is replaced only when
        /// Initialize is asked to start the device.
        /// </summary>
        internal static Print.PrireTiaPrint PrintGenerator;
        internal static IdentityData identityData;
        internal static PrireTiaKeyStore KeyStore;
        internal static PrireTiaWebClient WebClient;
        public static ChduDriver ChduDriver;
        internal static Settings Settings;
        internal static bool Vynimka48;

        /// <summary>
        /// Prod unless the IdentityData setter sees one of its two listed DIC values; that setter
        /// only switches to Test and never back to Prod.
        /// </summary>
        internal static PrireTiaWebClientSendMode SEND_MODE = PrireTiaWebClientSendMode.Prod;

        internal static IdentityData IdentityData
        {
            get
            {
                return identityData;
            }

            set
            {
                // getDic is called on value, so the setter needs a non-null identity.
                if (value.getDic() == "1122334455" || value.getDic() == "1234567890")
                {
                    SEND_MODE = PrireTiaWebClientSendMode.Test;
                }

                identityData = value;
            }
        }

        #region CommonAPI
        /// <summary>
        /// Always restarts the device; SetIdentityData and SetAuthData call the private overload
        /// with startCHDU false, which keeps the open device.
        /// </summary>
        public PrireTiaInitResult Initialize(Settings settings)
        {
            return Initialize(settings, true);
        }

        private PrireTiaInitResult Initialize(Settings settings, bool startCHDU)
        {
            // Reset first, so an OK result from an earlier call never survives; every catch below
            // ends with OK false.
            initResult = new PrireTiaInitResult();

            Settings = settings;

            try
            {
                if (startCHDU)
                {
                    // A device started by an earlier Initialize is released before the new one opens.
                    ChduDriver?.StopDevice();
                    ChduDriver = new ChduDriver(settings.ChduConfigFile);
                    ChduDriver.StartDevice();
                }

                // Both are read back from the device, so the checks run on what was stored,
                // including data just written by SetIdentityData or SetAuthData; assigning
                // IdentityData also runs the test-mode check.
                IdentityData = this.GetIdentityData();
                KeyStore = this.GetKeyStore(settings.KeyStorePassword);
                Vynimka48 = settings.Vynimka48;

                initResult = ValidateStoredData(IdentityData, KeyStore);

                // TimeSpan.Days truncates, so 29 days 23 hours counts as 29 and warns. The warning
                // is added before the OK check, so a result that failed validation still carries
                // it.
                if ((KeyStore.ExpirationDate - DateTime.Now).Days < 30)
                {
                    initResult.AddWarning(PrireTiaWarningCode.ExpireCertificate, string.Format("Certifikát expiruje za {0} dní", (KeyStore.ExpirationDate - DateTime.Now).Days));
                }

                if (!initResult.OK)
                {
                    return initResult;
                }

                // Reached only after validation passes; the print generator and web client are
                // rebuilt each time, the client from the key store just read.
                IdentityData.Logo = GetLogo();

                PrintGenerator = new Print.PrireTiaPrint();
                PrintGenerator.LoadDefintions(settings.PrintTemplatesPath);

                WebClient = new PrireTiaWebClient(KeyStore);
            }
            catch (PrireTiaException ex)
            {
                // Static fields assigned before the throw keep their new values; only initResult
                // records the failure.
                initResult.ErrorCode = ex.ErrorCode;
                initResult.Message = ex.Message;
                initResult.OK = false;
                return initResult;
            }
            catch (Exception ex)
            {
                // Any other exception is reported as CriticalError with its own message.
                initResult.ErrorCode = (int)PrireTiaErrorCode.Init.CriticalError;
                initResult.Message = ex.Message;
                initResult.OK = false;
                return initResult;
            }

            initResult.OK = true;
            return initResult;
        }

        public PrireTiaInitResult GetStaus()
        {
            return new PrireTiaInitResult();
        }

        public string GetPrireTiaVersion()
        {
            return GetAssemblyVersion();
        }

        /// <summary>
        /// Checks only the hardware, against the current time, unlike the full check in
        /// sendAndLogData.
        /// </summary>
        public CHDU.CHDUState GetCHDUState()
        {
            return ChduDriver.GetStatus(CHDU.CHDUCheckOptions.Hardware, DateTime.Now);
        }

        public PrireTiaSendResult SendLocation(PrireTiaSendRequest receiptData)
        {
            // Location reports are never printed; this changes the caller's request object.
            receiptData.Print = PrireTiaPrintOptions.No;
            // Null stored data and retry false make this a fresh send with a new stamp and receipt
            // number.
            return this.sendAndLogData(receiptData, null, false, Settings.FsServiceTimeout);
        }

        public PrireTiaSendResult SendReceipt(PrireTiaSendRequest receiptData)
        {
            return this.sendAndLogData(receiptData, null, false, Settings.FsServiceTimeout);
        }

        public IdentityData GetIdentityData()
        {
            // Identity comes from the device, not from settings.
            string messageData = ChduDriver.ReadMessage(EMessageType.IdentityData);

            return new IdentityData(messageData);
        }

        protected PrireTiaKeyStore GetKeyStore(string password)
        {
            string messageData = ChduDriver.ReadMessage(EMessageType.AuthData);

            return PrireTiaKeyStore.LoadFromXml(messageData,password);
        }

        protected PrireTiaPicture GetLogo()
        {
            PrireTiaPicture ret = new PrireTiaPicture();

            try
            {
                ret.Data = null;
                ret.Format = System.Drawing.Imaging.ImageFormat.Png;
            }
            catch (Exception) { }

            return ret;
        }

        /// <summary>
        /// The checks run in a fixed order and the first failure is returned. For example, a key
        /// store with a wrong DIC and an expired certificate reports DicMismatch.
        /// </summary>
        private PrireTiaInitResult ValidateStoredData(IdentityData identityData, PrireTiaKeyStore keyStoreData)
        {
            if (identityData.getDic() != keyStoreData.DIC)
            {
                return new PrireTiaInitResult { OK = false, Message = "Nezhoduje sa DIČ v AU a IU", ErrorCode = (int)PrireTiaErrorCode.Init.DicMismatch };
            }

            if (identityData.getCashRegisterCode() != keyStoreData.CashRegisterCode)
            {
                return new PrireTiaInitResult { OK = false, Message = "Nezhoduje sa DKP v AU a IU", ErrorCode = (int)PrireTiaErrorCode.Init.DkpMismatch };
            }

            if (keyStoreData.ExpirationDate < DateTime.Now)
            {
                return new PrireTiaInitResult { OK = false, Message = "Certifikát AU expiroval.", ErrorCode = (int)PrireTiaErrorCode.Init.CertExpired };
            }

            return new PrireTiaInitResult { OK = true };
        }
        #endregion

        #region BackEndAPI
        public PrireTiaInitResult SetIdentityDataFromFile(string fileName)
        {
            // ReadAllText runs outside any try block, so file errors reach the caller instead of
            // becoming a result.
            string xml= System.IO.File.ReadAllText(fileName);
            return SetIdentityData(xml);
        }

        public PrireTiaInitResult SetIdentityData(string xml)
        {
            try
            {
                IdentityData idData = new IdentityData(xml);
                // With no key store loaded, the identity is stored without a cross-check.
                if (KeyStore != null)
                {
                    PrireTiaInitResult result = ValidateStoredData(idData, KeyStore);

                    if (result.OK == false)
                    {
                       return result;
                    }
                }

                // Written to the device before the in-memory identity changes, so a failed write
                // leaves the old identity in use.
                ChduDriver.WriteMessage(EMessageType.IdentityData, xml,string.Empty,string.Empty,null,false);
                
                IdentityData = idData;

                // Re-runs initialization without restarting the device; its outcome is stored in
                // initResult, which this method returns at the end.
                Initialize(Settings, false);
            }
            catch (PrireTiaWebClientException ex)
            {
                return new PrireTiaInitResult { OK = false, ErrorCode = ex.ErrorType, Message = ex.Message };
            }
            catch (PrireTiaException ex)
            {
                return new PrireTiaInitResult { OK = false, ErrorCode = ex.ErrorCode, Message = ex.Message };
            }
            catch (Exception ex)
            {
                return new PrireTiaInitResult { OK = false, ErrorCode = (int)PrireTiaErrorCode.Init.CriticalError, Message = ex.Message };
            }
            return initResult;
        }

        public PrireTiaInitResult SetAuthDataFromFile(string fileName, string passwd)
        {
            string xml = System.IO.File.ReadAllText(fileName);
            return SetAuthData(xml, passwd);
        }

        public PrireTiaInitResult SetAuthData(string xml, string passwd)
        {
            try
            {
                PrireTiaKeyStore ks = PrireTiaKeyStore.LoadFromXml(xml, passwd);
                // Cross-checked only when identity data is already loaded.
                if (IdentityData != null)
                {
                    PrireTiaInitResult result = ValidateStoredData(IdentityData, ks);

                    if (result.OK == false)
                    {
                        return result;
                    }
                }

                // Stored on the device before KeyStore is replaced; Initialize then reads it back
                // from the device.
                ChduDriver.WriteMessage(EMessageType.AuthData, xml, string.Empty, string.Empty, null,false);
                KeyStore = ks;

                Initialize(Settings, false);
            }
            catch (PrireTiaException ex)
            {
                return new PrireTiaInitResult { OK = false, ErrorCode = ex.ErrorCode, Message = ex.Message };
            }
            catch (Exception ex)
            {
                return new PrireTiaInitResult { OK = false, ErrorCode = (int)PrireTiaErrorCode.Init.CriticalError, Message = ex.Message };
            }
            return initResult;
        }

        /// <summary>
        /// Resends stored failed messages from the newest back and returns one result per attempt.
        /// </summary>
        public PrireTiaSendResult[] SendUnsend(PrireTiaSendUnsendRequest request)
        {
            List<PrireTiaSendResult> ret = new List<PrireTiaSendResult>();

            ChduMessage m = ChduDriver.ReadLastFailMessage();

            while (m != null)
            {
                PrireTiaSendResult tmpRes = SendUnsend(request, m);
                ret.Add(tmpRes);

                // FSReturnedError ends the run at once and skips the LockCHDU reset below.
                if (tmpRes.ErrorCode == (int)PrireTiaErrorCode.WebClient.FSReturnedError)
                {
                    return ret.ToArray();
                }

                // Any other non-zero code, such as Network or the init-failure code from
                // sendAndLogData, stops the loop, and LockCHDU is still cleared.
                if (tmpRes.ErrorCode != 0)
                {
                    break;
                }

                // Before this read, a successful resend has stored a stamp whose LastFailBlock is
                // the old BeforeFailBlock and whose FailCounts is one lower.
                m = ChduDriver.ReadLastFailMessage();
            }

            ChduDriver.LockCHDU = false;
            return ret.ToArray();
        }

        /// <summary>
        /// Resends the one stored failed message that starts at blockId. Messages are expected
        /// newest first, as the fail chain links them.
        /// </summary>
        public PrireTiaSendResult SendUnsend(PrireTiaSendUnsendRequest request, long blockId)
        {
            return SendUnsend(request, ChduDriver.ReadMessage(blockId));
        }

        /// <summary>
        /// Rebuilds the request from the stored request XML and print parameters and keeps the
        /// stored stamp. Retry is true, so no new receipt number or stamp is issued, and the
        /// timeout comes from the unsend request.
        /// </summary>
        private PrireTiaSendResult SendUnsend(PrireTiaSendUnsendRequest request, ChduMessage m)
        {
            PrireTiaSendRequest sendData = new PrireTiaSendRequest { DataXml = m.Request, Print = request.Print };
            return sendAndLogData(sendData, new ChduStoredData { MessageStamp = m.Stamp, PrintParams = Print.PrintParamsStore.FromXml(m.PrintMessage) }, true, request.FsServiceTimeout);
        }

        public PrireTiaPrintResult PrintCopy(long blockID)
        {
            ChduMessage m = ChduDriver.ReadMessage(blockID);

            return this.PrintCopy(m);
        }

        public PrireTiaPrintResult PrintCopy(int receiptNumber, int year, int month)
        {
            // Looks the message up by receipt number within the given year and month.
            ChduMessage m = ChduDriver.ReadMessage(receiptNumber, year, month);

            return this.PrintCopy(m);
        }

        private PrireTiaPrintResult PrintCopy(ChduMessage message)
        {
            // A null message prints nothing and returns an empty result.
            if (message != null)
            {
                // Stored raw print text is written again byte for byte, tagged as a copy.
                if (message.StartBlockIndex.MessageType == EMessageType.PrintText)
                {
                    ChduDriver.WriteBytes(EMessageType.CopyDocument, message.RequestData.ToArray(), true);
                }
                else if (message.StartBlockIndex.MessageType == EMessageType.LoginDocumentSuccess || message.StartBlockIndex.MessageType == EMessageType.LoginDocumentFail)
                {
                    // Receipts are rendered again from their stored request, response and print
                    // data and printed as a copy; printReceipt returns null after printing, so
                    // that is what comes back here.
                    DataMessage data = new DataMessage(message.Request,message.Response,message.PrintMessage,message.Stamp);
                    return printReceipt(data, message.Stamp, true, true);
                }
                else if (message.StartBlockIndex.MessageType == EMessageType.CopyDocument)
                {
                    // An existing copy is passed back to the driver as it was read.
                    ChduDriver.WriteMessage(message, true);
                }
                else
                {
                    // Any other type, such as a location report, cannot be copied and throws.
                    throw new Exception(string.Format("Nie je možné tlačiť kópiu zo správy ({0}) - {1}", (int)message.StartBlockIndex.MessageType, message.StartBlockIndex.MessageType));
                }
            }

            return new PrireTiaPrintResult();
        }

        public PrireTiaSendResult PrintPlainText(string textToPrinter)
        {
            // Uses the encoding of the loaded print definitions, so Initialize must have built
            // PrintGenerator first; the method returns null.
            ChduDriver.WriteBytes(EMessageType.PrintText, PrintGenerator.Definitions.Settings.Encoding.GetBytes(textToPrinter), true);
            
            return null;
        }

        /// <summary>
        /// Always renders HTML. When printer is false it returns only the HTML; otherwise it writes
        /// the printer bytes to the device and returns null, which callers check for.
        /// </summary>
        private PrireTiaPrintResult printReceipt(DataMessage receiptData, MessageStamp messageStamp, bool kopia, bool printer)
        {
            PrireTiaPrintResult ret = new PrireTiaPrintResult();

            ret.HTML = PrintGenerator.GenerateHTML(receiptData, PrintGenerator.Definitions.Settings, IdentityData, kopia, true);

            if (!printer)
            {
                return ret;
            }

            byte[] printerData = Html2Printer.GeneratePrintOutput(ret.HTML, PrintGenerator.Definitions.Settings);

            // PrintText stays in place for any receipt type the switch does not list.
            EMessageType messageType = EMessageType.PrintText;

            if (kopia)
            {
                messageType = EMessageType.CopyDocument;
            }
            else
            {
                switch (receiptData.receiptType)
                {
                    case "PD":
                        // Matching ignores letter case and a null paragon does not match; for
                        // example, "TRUE" gives PrintParagon, while "false" or null gives
                        // PrintTreasuryDocument.
                        if ("true".Equals(receiptData.paragon, StringComparison.CurrentCultureIgnoreCase))
                            messageType = EMessageType.PrintParagon;
                        else
                            messageType = EMessageType.PrintTreasuryDocument;
                        break;
                    case "UF":
                        messageType = EMessageType.PrintPaymentOfInvoices;
                        break;
                    case "ND":
                        messageType = EMessageType.PrintTreasuryDocument;
                        break;
                    case "VY":
                        messageType = EMessageType.PrintWithdrawalCash;
                        break;
                    case "VK":
                        messageType = EMessageType.PrintDeposit;
                        break;
                }
            }

            ChduDriver.WriteBytes(messageType, printerData, true);

            return null;
        }

        public void ResetPort()
        {
            ChduDriver.ResetDevice();
        }

        public void ExportChduMessages(string fileName, IChduFilter filter)
        {
            ChduDriver.ExportMessages(fileName,filter);
        }

        public void ExportChduBlocks(string fileName, EChduSaveOptionsMode mode, string separator, bool startChdu)
        {
            ChduDriver.ExportBlocks(fileName,mode,separator,startChdu);
        }

        public List<ChduMessage> GetChduMessages(IChduFilter filter)
        {
            return ChduDriver.GetMessages(filter);
        }

        #endregion

        public void PrintUnsent()
        {
            List<DataMessage> failMessages = new List<DataMessage>();
            
            // Walks the fail chain from the newest message back through each stamp's
            // BeforeFailBlock until it reaches -1.
            ChduMessage m = ChduDriver.ReadLastFailMessage();

            while(m != null)
            {
                try
                {
                   DataMessage d = new DataMessage(m.Request,m.Response,m.PrintMessage,m.Stamp);
                   failMessages.Add(d);

                   if (m.Stamp.BeforeFailBlock != -1)
                   {
                       m = ChduDriver.ReadMessage(m.Stamp.BeforeFailBlock);
                   }
                   else
                   {
                       m = null;
                   }

                } catch (Exception )
                {
                    // A read or parse error ends the walk but keeps the messages already
                    // collected.
                    m = null;
                }
            }

            if (failMessages.Count > 0)
            {
                // Reversed so the oldest prints first; for example, a chain read as blocks 40, 25,
                // 10 prints as 10, 25, 40.
                failMessages.Reverse();

                PrintUnsent(failMessages.ToArray());
            }
        }

        /// <summary>
        /// Builds one HTML document from a header, the UNSENT_HDR section filled from new
        /// DataMessage(true), one section per message chosen by its receipt type, and a footer. It
        /// prints the whole document as a single PrintUnsendMessage and returns the HTML.
        /// </summary>
        public string PrintUnsent(DataMessage[] dataMessages)
        {
            PrintDefinition hdrDef = PrintGenerator.Definitions["UNSENT_HDR"];
            System.Text.StringBuilder sb = new System.Text.StringBuilder();

            PrintGenerator.GenerateHTMLHeader(sb, hdrDef, PrintGenerator.Definitions.Settings);
            sb.AppendLine(PrintGenerator.GenerateHTML(hdrDef, PrintGenerator.Definitions.Settings, 
                          new DataMessage(true), IdentityData, false,false));

            foreach (DataMessage dataMsg in dataMessages)
            {
                sb.AppendLine(PrintGenerator.GenerateHTML(PrintGenerator.Definitions.GetUnsentDefinition(dataMsg.receiptType), PrintGenerator.Definitions.Settings,
                                                                dataMsg, IdentityData, false,false));
            }

            PrintGenerator.GenerateHTMLFooter(sb);

            byte[] printerData = Html2Printer.GeneratePrintOutput(sb.ToString(), PrintGenerator.Definitions.Settings);
            ChduDriver.WriteBytes(EMessageType.PrintUnsendMessage, printerData, true);
            return sb.ToString();
        }

        private string GetAssemblyVersion()
        {
            Assembly asm = Assembly.GetExecutingAssembly();
            // Returns the file version of the executing assembly's file, not its assembly version.
            FileVersionInfo fvi = FileVersionInfo.GetVersionInfo(asm.Location);

            return fvi.FileVersion;
        }

        /// <summary>
        /// Shared path for fresh and retried sends. Only successes and Network failures are written
        /// to the device; other send errors return before anything is stored.
        /// </summary>
        private PrireTiaSendResult sendAndLogData(PrireTiaSendRequest receiptData, ChduStoredData storedData,bool retry, int timeout)
        {
            if (!initResult.OK)
            {
                // The init error code and warning code are combined with a bitwise OR.
                return new PrireTiaSendResult { ErrorCode = initResult.ErrorCode | initResult.WarningCode, ErrorMessage = initResult.Message };
            }

            PrireTiaSendResult ret = new PrireTiaSendResult();

            try
            {
                DataMessage receiptDataClass = new DataMessage(receiptData.DataXml);
                receiptDataClass.SetIdentityData(IdentityData);
                

                receiptDataClass.Validate(IdentityData);
                // The device state is checked against the current time for retries, paragons and
                // location reports, and against the document's issue date otherwise.
                DateTime testDate = ((retry || receiptDataClass.JeParagon || receiptDataClass.SpravaHlaseniaPolohy) ? DateTime.Now : receiptDataClass.issueDateDT);
                CHDUState cs = ChduDriver.GetStatus(CHDU.CHDUCheckOptions.All, testDate);
                // Device warnings are copied here, but the early error returns below build fresh
                // results without them.
                ret.WarningCode = cs.WarningCode;
                ret.WarningMessage = cs.WarningMessage;

                if (retry)
                {
                    // A retry counts the extra send and keeps the first creation date, setting one
                    // only if none was stored.
                    receiptDataClass.sendingCount++;
                    if (string.IsNullOrEmpty(receiptDataClass.createDate))
                        receiptDataClass.setCreateDateDT(DateTime.Now);

                }
                else
                {
                    // Fresh documents take the device's next receipt number; location reports get
                    // none and are never printed.
                    if (!receiptDataClass.SpravaHlaseniaPolohy)
                        receiptDataClass.receiptNumber = cs.NextReceiptNumber.ToString();
                    else
                        receiptData.Print = PrireTiaPrintOptions.No;

                    receiptDataClass.setCreateDateDT(DateTime.Now);
                }

                PrireTiaWebClientResponse sendResult = WebClient.SendMessage(receiptDataClass,SEND_MODE,timeout);

                // Errors other than Network are not stored on the device. When the response
                // carries an error code, its code, texts and validation errors are joined into an
                // FSReturnedError message.
                if (sendResult.ErrorType != 0 && sendResult.ErrorType != (int)PrireTiaErrorCode.WebClient.Network)
                {
                    if (sendResult.ResponseMessage != null && !string.IsNullOrEmpty(sendResult.ResponseMessage.getEkasaErrorCode()))
                    {
                        return new PrireTiaSendResult { ErrorCode = (int)PrireTiaErrorCode.WebClient.FSReturnedError, ErrorMessage = sendResult.ResponseMessage.getEkasaErrorCode() + " " +
                                                              sendResult.ResponseMessage.getResponseErrorMessage() + " " + sendResult.ResponseMessage.getText() + " " +
                                                              string.Join(",",sendResult.ResponseMessage.getValidationErrors().ToArray()) };
                    }

                    return new PrireTiaSendResult { ErrorCode = sendResult.ErrorType, ErrorMessage = sendResult.Message };
                }

                // Stored texts come from the send result; without a response message, as on a
                // Network failure, the response stays empty and no receipt ID is set.
                string request = sendResult.RequestMessage;
                string response = string.Empty;
                string print = string.Empty;


                if (sendResult.ResponseMessage != null)
                {
                    response = sendResult.ResponseMessage.getBody();
                    receiptDataClass.setReceiptId(sendResult.ResponseMessage.getReceiptId());
                }

                // A fresh send gets a new stamp and new print parameters; a retry updates the ones
                // restored from the stored message.
                if (storedData == null)
                {
                    storedData = new ChduStoredData();
                    storedData.MessageStamp = ChduDriver.CreateMessageStamp(); 
                    storedData.PrintParams = new PrintParamsStore(receiptDataClass);
                }
                else
                {
                    storedData.PrintParams.SetParams(receiptDataClass);
                }


                print = storedData.PrintParams.ToXml();

                // Same choice as before the status check but without the location case; location
                // reports skip SetReceiptNumber anyway.
                testDate = (retry || receiptDataClass.JeParagon ? DateTime.Now : receiptDataClass.issueDateDT);

                // The last argument is true only for fresh sends.
                if (!receiptDataClass.SpravaHlaseniaPolohy)
                    storedData.MessageStamp.SetReceiptNumber(receiptDataClass.receiptNumber, testDate, !retry);

                ret.ReceiptId = receiptDataClass.receiptId;
                ret.QRCode = receiptDataClass.createQrCode();



                
                if (sendResult.ErrorType == 0)
                {
                    // A success resets the offline counter on this stamp.
                    storedData.MessageStamp.LastOfflineNumber = 0;

                    if (retry)
                    {
                        // Unlinks the resent message by moving the chain head to its predecessor
                        // and lowering the fail count. For example, BeforeFailBlock 25 and
                        // FailCounts 3 are stored as LastFailBlock 25 and FailCounts 2.
                        storedData.MessageStamp.LastFailBlock = storedData.MessageStamp.BeforeFailBlock;
                        storedData.MessageStamp.FailCounts = storedData.MessageStamp.FailCounts - 1;
                        storedData.MessageStamp = ChduDriver.GetValidatedStamp(storedData.MessageStamp);
                        if (receiptDataClass.SpravaHlaseniaPolohy)
                            ChduDriver.WriteMessage(EMessageType.ReLoginLocationSuccess, request, response, print, storedData.MessageStamp, false);
                        else
                            ChduDriver.WriteMessage(EMessageType.ReLoginDocumentSuccess, request, response, print, storedData.MessageStamp, false);
                    }
                    else
                    {
                        if (receiptDataClass.SpravaHlaseniaPolohy)
                            ChduDriver.WriteMessage(EMessageType.LoginLocationSuccess, request, response, print, storedData.MessageStamp, false);
                        else
                            ChduDriver.WriteMessage(EMessageType.LoginDocumentSuccess, request, response, print, storedData.MessageStamp, false);

                        // Only fresh sends print here, and retry is false in this branch, so the
                        // print is never marked as a copy.
                        if (receiptData.Print != PrireTiaPrintOptions.No)
                        {
                            PrireTiaPrintResult printResult = printReceipt(receiptDataClass, storedData.MessageStamp, retry,receiptData.Print == PrireTiaPrintOptions.ToPrinter);
                            if (printResult != null)
                            {
                                ret.HTML = printResult.HTML;
                            }
                        }
                    }

                }
                else
                {
                    if (retry)
                    {
                        // A failed retry keeps its chain fields as they were.
                        storedData.MessageStamp = ChduDriver.GetValidatedStamp(storedData.MessageStamp);
                        if (receiptDataClass.SpravaHlaseniaPolohy)
                            ChduDriver.WriteMessage(EMessageType.ReLoginLocationFail, request, response, print, storedData.MessageStamp, false);
                        else
                            ChduDriver.WriteMessage(EMessageType.ReLoginDocumentFail, request, response, print, storedData.MessageStamp, false);
                    }
                    else
                    {
                        // Links the new offline message to the device's current last failed block
                        // and raises the fail count. For example, a device reporting LastFailBlock
                        // 25 and FailCounts 2 gives BeforeFailBlock 25 and FailCounts 3, which are
                        // the links PrintUnsent and SendUnsend walk.
                        storedData.MessageStamp.BeforeFailBlock = cs.LastFailBlock;
                        storedData.MessageStamp.LastFailBlock = cs.LastFailBlock;
                        storedData.MessageStamp.FailCounts = cs.FailCounts + 1;
                        storedData.MessageStamp.LastOfflineNumber = storedData.MessageStamp.LastOfflineNumber + 1;
                        if (receiptDataClass.SpravaHlaseniaPolohy)
                            ChduDriver.WriteMessage(EMessageType.LoginLocationFail, request, response, print, storedData.MessageStamp, false);
                        else
                            ChduDriver.WriteMessage(EMessageType.LoginDocumentFail, request, response, print, storedData.MessageStamp, false);
                        // Offline documents are printed as well, and the Network error is still
                        // reported below.
                        if (receiptData.Print != PrireTiaPrintOptions.No)
                        {
                            PrireTiaPrintResult printResult = printReceipt(receiptDataClass, storedData.MessageStamp, retry,receiptData.Print== PrireTiaPrintOptions.ToPrinter);
                            if (printResult != null)
                            {
                                ret.HTML = printResult.HTML;
                            }
                        }
                    }

                    // Only Network failures reach this branch, so that is the code returned.
                    ret.ErrorCode = sendResult.ErrorType;
                    if (sendResult.ErrorType == (int)PrireTiaErrorCode.WebClient.FSReturnedError && sendResult.ResponseMessage != null)
                    {
                        ret.ErrorMessage = sendResult.ResponseMessage.getEkasaErrorCode() + " " +
                                                              sendResult.ResponseMessage.getResponseErrorMessage() + " " + sendResult.ResponseMessage.getText() + " " +
                                                              string.Join(",", sendResult.ResponseMessage.getValidationErrors().ToArray());
                    }
                    else
                    {
                        ret.ErrorMessage = sendResult.Message;
                    }
                }


               
            }
            catch (PrireTiaException ex)
            {
                // Only PrireTiaException is caught; other exception types reach the caller.
                ret.ErrorCode = ex.ErrorCode;
                ret.ErrorMessage = ex.Message;
                return ret;
            }

            return ret;
        }
    }
}
