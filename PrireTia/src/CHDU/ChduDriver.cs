/*
 * Drives a block-storage device over a serial port. Short ASCII commands go out through
 * ExecuteCommand, which reads an eight-byte reply and turns two-letter error replies into
 * PrireTiaException. Messages are stored as runs of blocks, each with a four-byte index giving
 * type, part and position. WriteMessageBlock writes them in chunks of at most BlockSize bytes, and
 * each message ends with a stamp holding counters and the block IDs of the initialization,
 * authentication and identification messages. StartDevice must run first: it opens the port,
 * records the serial number, closes off an unfinished last message and fills the ChduInfo cache
 * from the newest stamp. Reads walk backwards by each block's BlockNumber to find a message, then
 * forwards to assemble it, while writes check the lock and serial number and then refresh the
 * cache from the stamp they wrote.
 */
#region using

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.IO.Ports;
using Microsoft.Win32;
using System.Linq.Expressions;
using PrireTia.Common;

#endregion

namespace PrireTia.CHDU
{
    /// <summary>
    /// Holds one serial port and one cached ChduInfo, so a single instance serves one device at a
    /// time. Calls that send commands (status, reads, writes, exports) need the port opened by
    /// StartDevice or ResetDevice first, and GetStatus and the export methods also rely on
    /// StoredInfo filled there.
    /// </summary>
    public class ChduDriver
    {
        #region Consts

        public const bool DISABLED = false;

        #endregion

        #region Members

        private SerialPort _port;

        /// <summary>
        /// Supplies the port settings, BlockSize and the optional printer settings, re-read on
        /// every OpenPort.
        /// </summary>
        private ConfigFileChdu _configFile;

        /// <summary>
        /// Backing store of StoredInfo; StartDevice replaces it with a fresh ChduInfo on each
        /// start.
        /// </summary>
        private ChduInfo _info;

        #endregion
        
        #region Constructors

        public ChduDriver() : this("")
        {

        }

        /// <summary>
        /// Only builds the unopened port and the config reader; nothing is read from the config or
        /// sent to the device until OpenPort.
        /// </summary>
        public ChduDriver(string configFile)
        {      
            _port = new SerialPort();
            
            // Default chunk size used until OpenPort replaces it with the configured value.
            BlockSize = 500;

            _configFile = new ConfigFileChdu(configFile);
        }

        #endregion

        #region Port

        /// <summary>
        /// Exposes the underlying port to other code in the assembly.
        /// </summary>
        internal SerialPort Port
        {
            get
            {
                return _port;
            }
        }

        /// <summary>
        /// Serial number read once in StartDevice; CheckSerialNumber compares every later reading
        /// against it to detect a swapped device.
        /// </summary>
        internal string StartSerialNumber { get; private set; }

        /// <summary>
        /// Set by StartDevice when the last stored message is a lock service message and by
        /// WriteServiceMessage; once true, CheckLock makes status checks and non-initialization
        /// writes throw.
        /// </summary>
        internal bool LockCHDU { get; set; }

        public bool IsConnected
        {
            get
            {
                return _port.IsOpen;
            }
        }

        /// <summary>
        /// Maximum payload bytes per write command in WriteMessageBlock; 500 until OpenPort loads
        /// the configured value.
        /// </summary>
        public int BlockSize { get; private set; }

        /// <summary>
        /// Cache of the block IDs and receipt counters taken from the newest stamp; stamps built
        /// for new writes read from it and GetStatus reports from it.
        /// </summary>
        internal ChduInfo StoredInfo
        {
            get
            {
                return _info;
            }
            private set
            {
                _info = value;
            }
        }

        /// <summary>
        /// Applies every config setting before Open, because SerialPort settings and the printer
        /// commands below both depend on this order: the printer commands go through ExecuteCommand
        /// and need an open port.
        /// </summary>
        private void OpenPort()
        {
            // Reopening an open port first goes through StopDevice, so an interrupted last message
            // is closed off before the port is closed.
            if (IsConnected)
            {
                StopDevice();
            }

            try
            {
                _port.PortName = _configFile.GetPortName();
                _port.BaudRate = _configFile.GetBaudRate();
                _port.StopBits = _configFile.GetStopBits();
                _port.Parity = _configFile.GetParity();
                _port.DataBits = _configFile.GetDataBits();
                _port.ReadTimeout = _configFile.GetReadTimeout();
                _port.WriteTimeout = _configFile.GetWriteTimeout();

                BlockSize = _configFile.GetBlockSize();
                
                _port.Open();

                {
                    int printerBaudRate = _configFile.GetPrinterBaudRate();
                    // A configured value of -1 means the printer setting is left unchanged on the
                    // device.
                    if (printerBaudRate != -1)
                    {
                        SetPrinterBaudRate(printerBaudRate);
                    }

                    int printerCheckReady = _configFile.GetPrinterCheckReady();
                    if (printerCheckReady != -1)
                    {
                        // Any nonzero configured value turns the printer readiness check on.
                        SetPrinterCheckReady(printerCheckReady != 0);
                    }
                }               
            }
            catch (Exception ex)
            {
                // Any failure, including a failed printer command after Open, closes the port
                // again and is rethrown as PortOpenFaild with the port name and the original
                // message.
                _port.Close();
                throw new PrireTiaException(PrireTiaExceptionCode.PortOpenFaild, string.Format("Nepodarilo sa pripojiť CHDÚ na port {0} \n{1}", _port.PortName, ex.Message));
            }
        }

        /// <summary>
        /// Startup sequence: open port, remember the serial number, rebuild the cache from the
        /// device contents, then refuse to continue if the device is locked. With 10 used blocks
        /// the last block is index 9; with 0 used blocks the index is -1 and only CheckLock runs.
        /// </summary>
        internal void StartDevice()
        {
            OpenPort();

            try
            {
                StartSerialNumber = GetSerialNumber();

                StoredInfo = new ChduInfo();

                long usedBlockCount = GetUsedBlockCount() - 1;

                if (usedBlockCount >= 0)
                {
                    ChduMessage message = null;
                    ChduBlockIndex blockIndex = ReadBlockIndex(usedBlockCount);

                    // A last block without the stamp flag means the final message was cut off
                    // before its stamp was written.
                    if (!blockIndex.IsStampMessage)
                    {
                        //Hlavično nieje korektne ukončená                        
                        MessageStamp stamp = ReadLastStampBlock(usedBlockCount - 1);

                        if (stamp != null)
                        {
                            LoadStoredInfo(stamp);
                        }                       

                        //Doplnenie hlavičky
                        ServiceMessage service = new ServiceMessage(EServiceMessage.FailBlock, string.Empty);

                        // Appends a FailBlock service message after the broken one, so the newest
                        // block ends with a stamp again and later reads do not treat the device as
                        // broken.
                        WriteBytes(new ChduBlockIndex(true, EMessageType.ServiceMessage, EMessagePart.Request, blockIndex.BlockNumber + 1), service.GetBytes(), false);
                    }
                    else
                    {
                        // ReadMessage steps back from the last block to the message's start block
                        // and reads the whole message forwards.
                        message = ReadMessage(usedBlockCount);

                        if (message.StartBlockIndex.MessageType == EMessageType.ServiceMessage)
                        {
                            ServiceMessage msg = BConvert.GetObject(message.RequestData, typeof(ServiceMessage)) as ServiceMessage;
                            // A stored LockChdu service message as the newest entry keeps the
                            // device locked across restarts.
                            if (msg != null && msg.ID == (int)EServiceMessage.LockChdu)
                            {
                                LockCHDU = true;
                            }
                        }

                        LoadStoredInfo(message.Stamp);
                    }
                }

                CheckLock();
            }
            catch(Exception ex)
            {
                throw ex;
            }
        }

        /// <summary>
        /// The three block IDs are not trusted as stored: each is re-checked against the device and
        /// replaced by a backward search if it no longer points at a matching start block. The
        /// other fields are copied as they are. A null stamp leaves the cache unchanged.
        /// </summary>
        private void LoadStoredInfo(MessageStamp stamp)
        {
            if (stamp != null)
            {
                StoredInfo.StartChduID = GetStartBlockID(stamp.StartChduID);
                StoredInfo.AutentificationID = GetAuthDataBlockID(stamp.AutentificationID);
                StoredInfo.IdentificationID = GetIdentificationBlockID(stamp.IdentificationID);
                StoredInfo.LastFailBlock = stamp.LastFailBlock;
                StoredInfo.FailCounts = stamp.FailCounts;
                StoredInfo.OldestFailBlock = stamp.OldestFailBlock;
                StoredInfo.LastWriteDate = stamp.Date;
                StoredInfo.LastOfflineNumber = stamp.LastOfflineNumber;
                StoredInfo.LastReceiptNumber = stamp.LastReceiptNumber;
                StoredInfo.LastReceiptDate = stamp.LastReceiptDate;
            }
        }

        /// <summary>
        /// Runs CheckLastBlock before closing, so a message left without a stamp gets a FailBlock
        /// service message; a closed port is left alone.
        /// </summary>
        public void StopDevice()
        {
            if (IsConnected)
            {
                CheckLastBlock();
                _port.Close();
            }
        }

        /// <summary>
        /// When connected, the port is closed first so that OpenPort does not run StopDevice; only
        /// the port is reopened, and StoredInfo and StartSerialNumber stay as they were. When not
        /// connected, the full StartDevice runs instead.
        /// </summary>
        public void ResetDevice()
        {
            if (IsConnected)
            {
                _port.Close();
                OpenPort();
            }
            else
            {
                StartDevice();
            }
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure throws: connection, initialization,
        /// authentication and identification IDs, lock, serial number. CheckLastBlock then closes
        /// off an unfinished last message. Date and printer problems only add warnings to the
        /// returned state.
        /// </summary>
        public CHDUState GetStatus(CHDUCheckOptions checkOptions, DateTime issueDate)
        {
            CHDUState state = new CHDUState();

            if (!IsConnected)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.NotConnectedChdu, "Nie je pripojené CHDU");
            }

            state.Version = GetVersion();
            state.OldestUnsendDate = StoredInfo.OldestFailBlock;

            // A cached ID of -1 means LoadStoredInfo found no valid block of that kind.
            if (StoredInfo.StartChduID == -1)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadInitializationChdu, "Nesprávna inicializácia CHDU");
            }
            
            if (StoredInfo.AutentificationID == -1)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.NotLoadedAuthentifiactionData, "Nenahrané autentifikačné údaje");
            }

            if (StoredInfo.IdentificationID == -1)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.NotLoadedIdentificationData, "Nenahrané identifikačné údaje");
            }

            CheckLock();
            CheckSerialNumber();
            CheckLastBlock();
            
            // Only when the caller sets this flag does an issue date earlier than the last write
            // throw; otherwise it passes silently.
            if ((checkOptions & CHDUCheckOptions.IssueDateOverLastIssueDate) > 0)
            {
                if (issueDate < StoredInfo.LastWriteDate)
                {
                    throw new PrireTiaException(PrireTiaExceptionCode.IssueDatoBeforLastReceiptDate, "Dátum vystavenia paragónu je skorší ako dátum predchádzajúceho.");
                }
            }

            // The warning fires when the issue date is more than 96 hours after the last write
            // recorded in the cache.
            if (issueDate > StoredInfo.LastWriteDate.AddHours(96))
            {
                state.AddWarning(PrireTiaWarningCode.BigDifferenceDates, "AKtuálny doklad je vystavený po 96 hodinách");
            }

            if (!IsPrinterReady())
            {
                state.AddWarning(PrireTiaWarningCode.NotConnectPrinter, "Nie je pripojená tlačiareň");
            }

            state.LastWriteDate = StoredInfo.LastWriteDate;
            state.LastOfflineNumber = StoredInfo.LastOfflineNumber;
            state.LastReceiptDate = StoredInfo.LastReceiptDate;
            state.LastReceiptNumber = StoredInfo.LastReceiptNumber;
            // Receipt numbers restart each calendar month: a last receipt number of 41 in the same
            // month and year as the issue date gives 42, and any other month or year gives 1.
            if ((state.LastReceiptDate.Year == issueDate.Year) && (state.LastReceiptDate.Month == issueDate.Month))
            {
                state.NextReceiptNumber = StoredInfo.LastReceiptNumber + 1;
            }
            else
            {
                state.NextReceiptNumber = 1;
            }

            state.FailCounts = StoredInfo.FailCounts;
            state.LastFailBlock = StoredInfo.LastFailBlock;

            return state;
        }

        private void CheckLock()
        {
            if (LockCHDU)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.LockChdu, "CHDU je zablokované");
            }
        }

        /// <summary>
        /// Sends a fresh serial-number command, so it also throws when the device stops answering
        /// correctly, not only when it has been replaced.
        /// </summary>
        private void CheckSerialNumber()
        {
            if (StartSerialNumber != GetSerialNumber())
            {
                throw new PrireTiaException(PrireTiaExceptionCode.ChangedChdu, "Bolo vymenené CHDU, alebo CHDU nekomunikuje správne");
            }
        }        


        private void CheckLastBlock()
        {
            // An empty device has no last block to check.
            long lastBlock = GetUsedBlockCount() - 1;
            if (lastBlock < 0)
            {
                return;
            }

            ChduBlockIndex blockIndex = ReadBlockIndex(lastBlock);

            // Same repair as in StartDevice: a last block without the stamp flag gets a FailBlock
            // service message written after it.
            if (!blockIndex.IsStampMessage)
            {
                //Hlavično nieje korektne ukončená
                //Doplnenie hlavičky
                ServiceMessage service = new ServiceMessage(EServiceMessage.FailBlock, string.Empty);

                WriteBytes(new ChduBlockIndex(true, EMessageType.ServiceMessage, EMessagePart.Request, blockIndex.BlockNumber + 1), service.GetBytes(), false);
            }
        }

        /// <summary>
        /// The new stamp is built from the current cache; WriteMessage uses this when a
        /// non-initialization message arrives without a stamp.
        /// </summary>
        internal MessageStamp CreateMessageStamp()
        {
            return new MessageStamp(StoredInfo);
        }


        /// <summary>
        /// Overwrites the given stamp in place with the cached IDs and counters and the current
        /// time, then returns the same instance. Fields not listed here keep the caller's values.
        /// </summary>
        internal MessageStamp GetValidatedStamp(MessageStamp stamp)
        {
            stamp.OldestFailBlock = StoredInfo.OldestFailBlock;
            stamp.LastReceiptNumber = StoredInfo.LastReceiptNumber;
            stamp.LastReceiptDate = StoredInfo.LastReceiptDate;
            stamp.LastOfflineNumber = StoredInfo.LastOfflineNumber;
            stamp.Date = DateTime.Now;
            stamp.IdentificationID = StoredInfo.IdentificationID;
            stamp.AutentificationID = StoredInfo.AutentificationID;
            stamp.StartChduID = StoredInfo.StartChduID;

            // A stamp that points to no earlier fail block starts with a fail count of zero.
            if (stamp.BeforeFailBlock == -1)
            {
                stamp.FailCounts = 0;
            }

            return stamp;
        }

        #endregion

        #region Command


        /// <summary>
        /// Every reply has an eight-byte head. For data reads, bytes 2 and 3 of that head give the
        /// payload length, and that many more bytes are read: a length of 500 gives a 508-byte
        /// list. A read timeout at any byte becomes PortTimeout.
        /// </summary>
        private List<byte> ReadData(bool readNext)
        {
            List<byte> data = new List<byte>(8);//Odpoveď CHDU, Zvyšok správy - ED, Stav pamäti - rozsah odpovede zo všetkých možných je 8

            try
            {
                for (int i = 0; i < 8; ++i)
                {
                    int readByte = _port.ReadByte();
                    data.Add((byte)readByte);
                }

                if(readNext)
                {
                    long length = BConvert.BytesToLong (data.GetRange(2,2));
                    for (int i = 0; i < length; ++i)
                    {
                        int readByte = _port.ReadByte();
                        data.Add((byte)readByte);
                    }
                }
                
            }
            catch (TimeoutException)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.PortTimeout, "ED - Time out dátového bloku");
            }

            return data;
        }

        /// <summary>
        /// Sends the raw command and only asks ReadData for a payload when the command starts with
        /// "RD". A reply whose first two characters are one of the listed error codes throws; any
        /// other reply is returned whole, head included, for the caller to parse.
        /// </summary>
        private List<byte> ExecuteCommand(List<byte> commandBytes)
        {
            byte[] bytes = commandBytes.ToArray();

            _port.Write(bytes, 0, bytes.Length);

            List<byte> responseBytes = ReadData(BConvert.BytesToString(commandBytes.GetRange(0,2)) == "RD");

            if (responseBytes.Count < 2)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.NotInitializeChdu, "Neprišla odpoveď z CHDÚ");
            }

            switch (BConvert.BytesToString(responseBytes.GetRange(0, 2)))
            {
                case "ET":
                    throw new PrireTiaException(PrireTiaExceptionCode.PortTimeoutCommand, "ET - Time out príkazu");

                case "ED":
                    throw new PrireTiaException(PrireTiaExceptionCode.PortTimeout, "ED - Time out dátového bloku");

                case "EB":
                    throw new PrireTiaException(PrireTiaExceptionCode.BadCommand, "EB - Neznámy príkaz, prišiel príkaz, ktorý nie je v zozname povolených príkazov");

                case "ER":
                    throw new PrireTiaException(PrireTiaExceptionCode.BadParameterRange, "ER - Parameter mimo povolený rozsah");

                case "EP":
                    throw new PrireTiaException(PrireTiaExceptionCode.BadParameter, "EP - Nesprávny parameter");

                case "EC":
                    throw new PrireTiaException(PrireTiaExceptionCode.CtsError, "EC - CTS error");
            }

            return responseBytes;
        }

        /// <summary>
        /// Encodes the command text with the given encoding and sends it as raw bytes.
        /// </summary>
        public List<byte> ExecuteCommand(string command, System.Text.Encoding encoding)
        {
            List<byte> bytes = new List<byte>();
            bytes.AddRange(encoding.GetBytes(command));

            return ExecuteCommand(bytes);
        }

        /// <summary>
        /// UTF-8 is the default encoding; for the plain ASCII commands used in this class it gives
        /// the same bytes as ASCII.
        /// </summary>
        public List<byte> ExecuteCommand(string command)
        {
            return ExecuteCommand(command, System.Text.Encoding.UTF8);
        }

        #endregion

        #region Commands for CHDU Device

        /// <summary>
        /// The version number comes from bytes 2 and 3 of the reply, with a dot after its first
        /// digit: 123 becomes "1.23", and a single digit 5 becomes "5.".
        /// </summary>
        internal string GetVersion()
        {
            List<byte> bytes = ExecuteCommand("TRxxxxxx");

            if (bytes.Count == 8)
            {
                string version = BConvert.BytesToLong(bytes.GetRange(2, 2)).ToString();
                return version.Substring(0, 1) + "." + version.Substring(1);
            }
            else
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadInitializationChdu,"Nepodarilo sa načítať verziu CHDU");
            }
        }

        /// <summary>
        /// The printer counts as ready only when the eight-byte reply starts with the characters
        /// '+' and '1'.
        /// </summary>
        public bool IsPrinterReady()
        {
            List<byte> bytes = ExecuteCommand("TRxxxxxx");

            return bytes.Count == 8 && bytes[0] == '+' && bytes[1] == '1';
        }

        /// <summary>
        /// The rate is sent as six zero-padded digits, which limits it to 0 through 999999; 9600
        /// becomes "S2009600".
        /// </summary>
        internal void SetPrinterBaudRate(int baudRate)
        {
            if (baudRate > 999999 || baudRate < 0)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadParameter, "Komunikačná rýchlosť tlačiarne je mimo povolený rozsah");
            }

            List<byte> bytes = ExecuteCommand("S2" + baudRate.ToString().PadLeft(6, '0'));

            if (bytes.Count != 8)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadInitializationChdu, "Nepodarilo sa nastaviť komunikačnú rýchlosť tlačiarne na hodnotu " + baudRate);
            }
        }

        /// <summary>
        /// The last digit is inverted: turning the check on sends "VT000000", and turning it off
        /// sends "VT000001".
        /// </summary>
        internal void SetPrinterCheckReady( bool checkReady)
        {           
            List<byte> bytes = ExecuteCommand("VT00000" + (checkReady?"0":"1"));
            if (bytes.Count != 8)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadInitializationChdu, "Nepodarilo sa nastaviť kontrolu pripravenosti tlačiarne");
            }
        }

        /// <summary>
        /// Reads bytes 0 and 1 of the reply as a number; any nonzero value counts as the check
        /// being on.
        /// </summary>
        public bool GetPrinterCheckReady()
        {
            List<byte> bytes = ExecuteCommand("TRxxxxxx");

            if (bytes.Count == 8)
            {
                long printerCheck = BConvert.BytesToLong(bytes.GetRange(0, 2));
                return !(printerCheck == 0);
            }
            else
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadInitializationChdu, "Nepodarilo sa zistiť kontrolu pripravenosti tlačiarne");
            }
        }

        /// <summary>
        /// The lowercase "r" makes this a different command from "TRxxxxxx". The serial number is
        /// bytes 4 to 7 of the reply as a decimal string.
        /// </summary>
        public string GetSerialNumber()
        {
            List<byte> bytes = ExecuteCommand("Trxxxxxx");

            if (bytes.Count == 8)
            {
                return BConvert.BytesToLong(bytes.GetRange(4, 4)).ToString(); 
            }
            else
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadInitializationChdu, "Nepodarilo sa načítať sériové číslo CHDU");
            }
        }

        /// <summary>
        /// Bytes 4 to 7 of the reply give the number of used blocks; the newest block is this count
        /// minus one.
        /// </summary>
        public long GetUsedBlockCount()
        {
            List<byte> bytes = ExecuteCommand("TRxxxxxx");

            if (bytes.Count == 8)
            {
                return BConvert.BytesToLong(bytes.GetRange(4, 4));
            }
            else
            {
                throw new PrireTiaException(PrireTiaExceptionCode.BadInitializationChdu, "Nepodarilo sa načítať kapacitu CHDU");
            }
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Walks back one message at a time and returns the start block of the newest message whose
        /// type is in the list, or -1. A startBlock of -1 means the newest block. The loop stops
        /// before index 0, so block 0 is never examined. Example: at index 20 with BlockNumber 3, a
        /// match returns 18, and a non-match moves on to 17.
        /// </summary>
        private long FindLastBlock(EMessageType[] typesBlock, long startBlock, bool onlyToInitialize)
        {
            if (startBlock == -1)
            {
                startBlock = GetUsedBlockCount() - 1;
            }

            long currentIndex = startBlock;

            while (currentIndex > 0)
            {
                ChduBlockIndex blockIndex = ReadBlockIndex(currentIndex);

                if (typesBlock.Contains(blockIndex.MessageType))
                {
                    if (blockIndex.IsStartMessage)
                    {
                        return currentIndex;
                    }
                    else
                    {
                        return currentIndex - blockIndex.BlockNumber + 1;
                    }
                }

                // With onlyToInitialize the search stops at the newest initialization message. The
                // type match is tested first, so searching for StartCHDU itself still finds it.
                if (onlyToInitialize && blockIndex.MessageType == EMessageType.StartCHDU)
                {
                    return -1;
                }

                // Subtracting the block's BlockNumber jumps over the rest of its message to the
                // last block of the message before it.
                currentIndex = currentIndex - blockIndex.BlockNumber;
            }

            return -1;
        }

        private long FindLastBlock(EMessageType typeBlock, long startBlock, bool onlyToInitialize)
        {
            return FindLastBlock(new EMessageType[] { typeBlock }, startBlock, onlyToInitialize);
        }

        private long FindLastBlock(EMessageType typeBlock, bool onlyToInitialize)
        {
            return FindLastBlock(typeBlock, -1, onlyToInitialize);
        }        

        /// <summary>
        /// Uses the same arithmetic as FindLastBlock: a block with BlockNumber 3 at index 20
        /// belongs to a message starting at index 18.
        /// </summary>
        private long FindMessageStartBlock(long blockID)
        {
            ChduBlockIndex index = ReadBlockIndex(blockID);
            if (index.IsStartMessage)
            {
                return blockID;
            }
            else
            {
                return blockID - index.BlockNumber + 1;
            }
        }

        /// <summary>
        /// Finds the newest fail or re-login message since the last initialization. For a
        /// successful re-login it returns the fail block recorded in that message's stamp as
        /// BeforeFailBlock, and for a fail message it returns the message's own start block.
        /// </summary>
        private long FindLastFailBlock(long startBlock)
        {
            long lastMessage = FindLastBlock(new EMessageType[] { EMessageType.LoginDocumentFail, EMessageType.ReLoginDocumentFail, EMessageType.ReLoginDocumentSuccess }, startBlock, true);

            if (lastMessage != -1)
            {
                ChduMessage message = ReadMessage(lastMessage);
                if (message.StartBlockIndex.MessageType == EMessageType.ReLoginDocumentSuccess)
                {
                    MessageStamp stamp = message.Stamp;
                    if (stamp != null)
                    {
                        return stamp.BeforeFailBlock;
                    }
                }
                else
                {
                    return lastMessage;
                }
            }

            return lastMessage;
        }

        /// <summary>
        /// Searches backwards for the newest location or document fail message since the last
        /// initialization and returns its start block, or -1.
        /// </summary>
        private long FindLastParagon()
        {
            long lastMessage = FindLastBlock(new EMessageType[] { EMessageType.LoginLocationFail, EMessageType.LoginDocumentFail}, -1, true);

            if (lastMessage != -1)
            {
                ChduMessage message = ReadMessage(lastMessage);
                if (message.StartBlockIndex.MessageType == EMessageType.ReLoginDocumentSuccess)
                {
                    MessageStamp stamp = message.Stamp;
                    if (stamp != null)
                    {
                        return stamp.BeforeFailBlock;
                    }
                }
                else
                {
                    return lastMessage;
                }
            }

            return lastMessage;
        }

        /// <summary>
        /// Same search as FindLastParagon, widened to the success message types of documents and
        /// locations.
        /// </summary>
        private long FindLastDoklad()
        {
            long lastMessage = FindLastBlock(new EMessageType[] { EMessageType.LoginLocationFail, EMessageType.LoginDocumentFail, EMessageType.LoginDocumentSuccess, EMessageType.LoginLocationSuccess }, -1, true);

            if (lastMessage != -1)
            {
                ChduMessage message = ReadMessage(lastMessage);
                if (message.StartBlockIndex.MessageType == EMessageType.ReLoginDocumentSuccess)
                {
                    MessageStamp stamp = message.Stamp;
                    if (stamp != null)
                    {
                        return stamp.BeforeFailBlock;
                    }
                }
                else
                {
                    return lastMessage;
                }
            }

            return lastMessage;
        }
        #endregion

        #region Methods Start,AuthData,IdentData

        /// <summary>
        /// An initialization message counts as valid only if its request data deserializes to
        /// InitializationDriverData and that data passes IsValidKey for the serial number currently
        /// reported by the device. Any exception while reading or checking gives false.
        /// </summary>
        private bool IsValidStartChdu(long blockID)
        {
            try
            {
                ChduMessage message = ReadMessage(blockID);

                InitializationDriverData initializationData = BConvert.GetObject(message.RequestData, typeof(InitializationDriverData)) as InitializationDriverData;

                if (initializationData != null)
                {
                    initializationData.BlockID = blockID;

                    if (initializationData.IsValidKey(GetSerialNumber()))
                    {
                        return true;
                    }
                }

                return false;
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Keeps the ID from the stamp when it is inside the used range, is the start block of an
        /// initialization message and passes IsValidStartChdu. Otherwise it takes the newest
        /// initialization message and returns -1 if that one fails validation or none exists.
        /// </summary>
        private long GetStartBlockID(long blockID)
        {
            long currendIndex = blockID;
            long count = GetUsedBlockCount();

            if (currendIndex >= 0 && currendIndex < count)
            {
                ChduBlockIndex blockStartIndex = ReadBlockIndex(currendIndex);

                if (blockStartIndex.MessageType == EMessageType.StartCHDU && blockStartIndex.IsStartMessage && IsValidStartChdu(currendIndex))
                {
                    return currendIndex;
                }
            }

            currendIndex = FindLastBlock(EMessageType.StartCHDU, true);

            if (currendIndex != -1)
            {
                if (!IsValidStartChdu(currendIndex))
                {
                    return -1;
                }
            }

            return currendIndex;
        }

        /// <summary>
        /// Changes only the cache; nothing is written to the device.
        /// </summary>
        private void SetStartBlockID(long blockID)
        {
            StoredInfo.StartChduID = blockID;
        }

        /// <summary>
        /// Keeps the stamp's ID when it is in range and is the start block of an AuthData message;
        /// otherwise it takes the newest AuthData since the last initialization, or -1.
        /// </summary>
        private long GetAuthDataBlockID(long blockID)
        {
            long currendIndex = blockID;
            long count = GetUsedBlockCount();
            if (currendIndex >= 0 && currendIndex < count)
            {
                ChduBlockIndex blockIndex = ReadBlockIndex(currendIndex);

                if (blockIndex.MessageType == EMessageType.AuthData && blockIndex.IsStartMessage)
                {
                    return currendIndex;
                }
            }

            currendIndex = FindLastBlock(EMessageType.AuthData, true);

            return currendIndex;

        }

        private void SetAuthDataBlockID(long blockID)
        {
            StoredInfo.AutentificationID = blockID;
        }

        /// <summary>
        /// Same rule as GetAuthDataBlockID, applied to IdentityData messages.
        /// </summary>
        private long GetIdentificationBlockID(long blockID)
        {
            long currendIndex = blockID;
            long count = GetUsedBlockCount();
            if (currendIndex >=0 && currendIndex < count)
            {
                ChduBlockIndex blockIndex = ReadBlockIndex(currendIndex);

                if (blockIndex.MessageType == EMessageType.IdentityData && blockIndex.IsStartMessage)
                {
                    return currendIndex;
                }
            }

            currendIndex = FindLastBlock(EMessageType.IdentityData, true);

            return currendIndex;
        }

        private void SetIdentificationBlockID(long blockID)
        {
            StoredInfo.IdentificationID = blockID;
        }
        #endregion

        #region Methods for Read

        #region Blocks
        /// <summary>
        /// The command is "RIxx" followed by the block number in four bytes; bytes 4 to 7 of the
        /// eight-byte reply are that block's index.
        /// </summary>
        private ChduBlockIndex ReadBlockIndex(long blockId)
        {
            List<byte> readIndexBytes = new List<byte>();

            readIndexBytes.AddRange(Encoding.ASCII.GetBytes("RIxx"));

            readIndexBytes.AddRange(BConvert.LongToBytes(blockId, 4));

            List<byte> bytes = ExecuteCommand(readIndexBytes);

            return new ChduBlockIndex(bytes.GetRange(4,4).ToArray());
        }

        /// <summary>
        /// "RDxx" makes ExecuteCommand read the payload as well; removing the eight-byte head
        /// leaves only the stored block data.
        /// </summary>
        private byte[] ReadBlockData(long blockId)
        {
            List<byte> readDataBytes = new List<byte>();

            readDataBytes.AddRange(Encoding.ASCII.GetBytes("RDxx"));

            readDataBytes.AddRange(BConvert.LongToBytes(blockId, 4));

            List<byte> bytes = ExecuteCommand(readDataBytes);

            if (bytes.Count > 0)
            {
                bytes.RemoveRange(0, 8);
            }
             
            return bytes.ToArray();            
        }

        /// <summary>
        /// Costs two device round trips, one for the index and one for the data.
        /// </summary>
        public ChduBlockData ReadBlock(long blockId)
        {
            ChduBlockIndex index = ReadBlockIndex(blockId);
            byte[] data = ReadBlockData(blockId);

            return new ChduBlockData(blockId,index, data);
        }

        #endregion

        #region Messages

        /// <summary>
        /// Any block of a message can be passed: the code steps back to the message's start and
        /// reads forward until it reaches the end of the used blocks or a stop condition.
        /// BlockCount ends up as the number of blocks read, which GetMessages and ExportMessages
        /// use to jump to the next message.
        /// </summary>
        public ChduMessage ReadMessage(long blockId)
        {
            if(blockId < 0)
            {
                throw new Exception(string.Format("Nie je možné čítať blok s poradovým číslom {0}",blockId));
            }

            blockId = FindMessageStartBlock(blockId);

            if (blockId < 0)
            {
                throw new Exception(string.Format("Nie je možné čítať blok s poradovým číslom {0}", blockId));
            }

            ChduMessage message = null;
            long startBlockID = blockId;
            bool stop = false;
            long usedBlockCount = GetUsedBlockCount();

            while (!stop && blockId < usedBlockCount)
            {
                ChduBlockData blockData = ReadBlock(blockId);

                if (message == null)
                {
                    message = new ChduMessage(blockId, blockData.BlockIndex);
                }

                message.AddBlock(blockData);

                // Reading stops after a block with the stamp flag, or after a block other than the
                // first that starts a new non-service message. Service blocks never end a message
                // this way.
                if (blockData.BlockIndex.IsStampMessage || 
                    (blockData.BlockIndex.IsStartMessage && startBlockID != blockId &&
                     blockData.BlockIndex.MessageType != EMessageType.ServiceMessage))
                {
                    stop = true;
                }

                // Blocks of a type different from the first block, other than service blocks, mean
                // the stored message is corrupt, and reading throws BadDataBlock.
                if (blockData.BlockIndex.MessageType != message.StartBlockIndex.MessageType &&
                    blockData.BlockIndex.MessageType != EMessageType.ServiceMessage)
                {
                    throw new PrireTiaException(PrireTiaExceptionCode.BadDataBlock, "Správa nie je korektne uložená");
                }
                
                blockId++;

                message.BlockCount += 1;
            }

            return message;
        }

        /// <summary>
        /// Scans backwards one message at a time, from the newest block down to just after the
        /// cached initialization block. It returns the first document message whose block data
        /// parses as a stamp with the given receipt number and whose LastReceiptDate falls in the
        /// given month and year; it returns null if none matches.
        /// </summary>
        public ChduMessage ReadMessage(int receiptNumber, int year, int month)
        {
            long usedBlockCount = GetUsedBlockCount() - 1;
            while (usedBlockCount > StoredInfo.StartChduID)
            {
                ChduBlockData blockData = ReadBlock(usedBlockCount);
                if ((blockData.BlockIndex.MessageType == EMessageType.LoginDocumentFail ||
                    blockData.BlockIndex.MessageType == EMessageType.LoginDocumentSuccess))
                {

                   MessageStamp stamp = BConvert.GetObject(blockData.Data.ToList(), typeof(MessageStamp)) as MessageStamp;
                    if (stamp != null && (stamp.ReceiptNumber == receiptNumber))
		            { 
                        DateTime date = stamp.LastReceiptDate;

                        if (date.Month == month)
                        {
                            if (stamp.LastReceiptDate.Year == year)
                            {
                                return ReadMessage(blockData.ID);
                            }
                        }
		            }
                }

                usedBlockCount -= blockData.BlockIndex.BlockNumber;
            }

            return null;
        }

        public string ReadMessage(EMessageType type)
        {
            return ReadMessage(type, EMessagePart.Request);
        }

        /// <summary>
        /// Authentication and identification messages are read from the cached block IDs; other
        /// types, or a cached -1, use a backward search limited to after the last initialization.
        /// If nothing is found, NotWriteData is thrown. A part other than request, response or
        /// print returns null.
        /// </summary>
        public string ReadMessage(EMessageType type, EMessagePart part)
        {
            long currendIndex = -1;

            if (type == EMessageType.AuthData)
            {
                currendIndex = StoredInfo.AutentificationID;
            }
            else if (type == EMessageType.IdentityData)
            {
                currendIndex = StoredInfo.IdentificationID;                
            }

            if (currendIndex == -1)
            {
                currendIndex = FindLastBlock(type, true);
            }
            if (currendIndex == -1)
            {
                throw new PrireTiaException(PrireTiaExceptionCode.NotWriteData, string.Format("Správa {0} nie je zapísaná na CHDÚ", type.ToString()));
            }

            ChduMessage message = ReadMessage(currendIndex);

            if (part == EMessagePart.Request)
            {
                return message.Request;
            }
            else if (part == EMessagePart.Response)
            {
                return message.Response;
            }
            else if (part == EMessagePart.Print)
            {
                return message.PrintMessage;
            }

            return null;
        }

        /// <summary>
        /// Returns null when no message of the type exists after the last initialization, and also
        /// when the message found has no stamp.
        /// </summary>
        public MessageStamp ReadMessageStamp(EMessageType type)
        {
            long currendIndex = FindLastBlock(type, true);

            if (currendIndex == -1)
            {
                return null;
            }

            ChduMessage message = ReadMessage(currendIndex);

            return message.Stamp;
        }

        public byte[] ReadMessageBytes(EMessageType type)
        {
            return ReadMessageBytes(type, EMessagePart.Request);
        }

        /// <summary>
        /// SendLogo always returns null. For other types the search works like ReadMessageStamp,
        /// and the result is the raw bytes of the chosen part, or null for other parts.
        /// </summary>
        public byte[] ReadMessageBytes(EMessageType type, EMessagePart part)
        {
            if (type == EMessageType.SendLogo)
            { 
                return null;
            }

            long currendIndex = FindLastBlock(type, true);

            if (currendIndex == -1)
            {
                return null;
            }

            ChduMessage message = ReadMessage(currendIndex);

            if (part == EMessagePart.Request)
            {
                return message.RequestData.ToArray();
            }
            else if (part == EMessagePart.Response)
            {
                return message.ResponseData.ToArray();
            }
            else if (part == EMessagePart.Print)
            {
                return message.PrintMessageData.ToArray();
            }

            return null;
        }

        /// <summary>
        /// Uses only the cached LastFailBlock and does no search; returns null when the cache holds
        /// -1.
        /// </summary>
        public ChduMessage ReadLastFailMessage()
        {
            if (StoredInfo.LastFailBlock != -1)
            {
                return ReadMessage(StoredInfo.LastFailBlock);
            }

            return null;           
        }

        /// <summary>
        /// Follows the BeforeFailBlock links from stamp to stamp back to the oldest fail message in
        /// the chain. It stops at a message without a stamp or with BeforeFailBlock -1, and returns
        /// the last message reached.
        /// </summary>
        private ChduMessage ReadFirstFailMessage(ChduMessage lastMessage)
        {
            while(lastMessage.Stamp != null && lastMessage.Stamp.BeforeFailBlock != -1 )
            {
                ChduMessage message = ReadMessage(lastMessage.Stamp.BeforeFailBlock);
                if(message != null && message.Stamp != null && lastMessage.Stamp.BeforeFailBlock !=-1)
                {
                    lastMessage = message;
                }
                else
                {
                    return lastMessage;
                }
            }

            return lastMessage;
        }

        /// <summary>
        /// Walks back block by block, not message by message, and returns the first stamp block
        /// whose data deserializes into a MessageStamp. Blocks that fail to deserialize are
        /// skipped. A read error, or a start index below 0, gives null.
        /// </summary>
        private MessageStamp ReadLastStampBlock(long startIndex)
        {
            try
            {
                for (; startIndex >= 0; --startIndex)
                {
                    ChduBlockData blockData = ReadBlock(startIndex);

                    if (blockData.BlockIndex.IsStampMessage)
                    {
                        try
                        {
                            return BConvert.GetObject(blockData.Data.ToList(), typeof(MessageStamp)) as MessageStamp;
                        }
                        catch (Exception)
                        {
                        }
                    }
                }

            }
            catch (Exception)
            {
                return null;
            }
            return null;
        }

        #endregion

        #endregion

        #region Methods for Write

        /// <summary>
        /// Splits data into chunks of at most BlockSize and sends each chunk as one "DP" (printed)
        /// or "DS" command with a two-byte size, the current index and the payload. The index is
        /// passed by ref so numbering continues across the parts of one message. Example with
        /// BlockSize 500: 1200 bytes go out as 500, 500 and 200; with 1000 bytes the third command
        /// carries a size of 0.
        /// </summary>
        private ResultWriteBlock WriteMessageBlock(ref ChduBlockIndex blockIndex, List<byte> data, bool print)
        {
            ResultWriteBlock result = new ResultWriteBlock();
            int count = 0;
            int start = 0;
            int size = 0;

            while (count <= data.Count / BlockSize)
            {
                start = count * BlockSize;
                size = Math.Min(BlockSize, data.Count - start);

                List<byte> bytes = new List<byte>();
                if (print)
                {
                    bytes.AddRange(Encoding.ASCII.GetBytes("DP"));
                }
                else
                {
                    bytes.AddRange(Encoding.ASCII.GetBytes("DS"));
                }

                bytes.AddRange(BConvert.LongToBytes(size, 2));
                bytes.AddRange(blockIndex.Bytes);
                bytes.AddRange(data.GetRange(start, size));

                List<byte> writeBlockResult = ExecuteCommand(bytes);

                // The reply to the first chunk holds, in bytes 4 to 7, the block number the device
                // assigned; this becomes the message's start block ID.
                if (count == 0)
                {
                    result.StartBlockID = BConvert.BytesToLong(writeBlockResult.GetRange(4, 4));
                }
                
                count++;

                // Only the first block of a message carries the start flag. After it, non-service
                // blocks are numbered from 2, because the start block's ID can be a receipt number
                // rather than 1, while service blocks just keep counting.
                if (blockIndex.IsStartMessage)
                {
                    blockIndex.IsStartMessage = false;
                    if (blockIndex.MessageType == EMessageType.ServiceMessage)
                    {
                        blockIndex.ID += 1;
                    }
                    else
                    {
                        blockIndex.ID = 2;
                    }                    
                }
                else
                {
                    blockIndex.ID += 1;
                }
            }

            result.Count = count;

            return result;
        }
        
        /// <summary>
        /// The lock flag is set only after the write succeeds. From then on, writes other than
        /// initialization fail in CheckLock.
        /// </summary>
        public void WriteServiceMessage(EServiceMessage serviceType, string text)
        {
            ServiceMessage service = new ServiceMessage(serviceType, text);

            WriteBytes(EMessageType.ServiceMessage, service.GetBytes(), false);

            if (serviceType == EServiceMessage.LockChdu)
            {
                LockCHDU = true;
            }
        }

        /// <summary>
        /// Writes the request, response, print and service parts in that order under one shared
        /// index, then records the message's start block in the stamp and the cache, and writes the
        /// stamp last. An empty message writes nothing, but the lock and serial checks still run
        /// first for any message type other than initialization.
        /// </summary>
        public void WriteMessage(ChduMessage message, bool print)
        {
            if (message.StartBlockIndex.MessageType != EMessageType.StartCHDU)
            {
                CheckLock();
                CheckSerialNumber();
            }
            ResultWriteBlock result = new ResultWriteBlock();
            if (message != null && !message.IsEmpty())
            {
                MessageStamp stamp = message.Stamp;
                // An initialization message without a stamp gets a blank one, since the cache
                // holds nothing valid yet; other messages get a stamp built from the cache.
                if (stamp == null)
                {
                    if (message.StartBlockIndex.MessageType == EMessageType.StartCHDU)
                    {
                        stamp = new MessageStamp();
                    }
                    else
                    {
                        stamp = CreateMessageStamp();
                    }
                }

                ChduBlockIndex blockIndex = new ChduBlockIndex(true, message.StartBlockIndex.MessageType, EMessagePart.Request, 0);
                // For document messages the start block carries the receipt number in its ID;
                // every other message starts at 1.
                if (message.StartBlockIndex.MessageType == EMessageType.LoginDocumentFail ||
                    message.StartBlockIndex.MessageType == EMessageType.LoginDocumentSuccess)
                {
                    blockIndex.ID = stamp.ReceiptNumber;
                }
                else
                {
                    blockIndex.ID =1;
                }

                if(message.RequestData.Count > 0)
                {
                    blockIndex.MessagePart = EMessagePart.Request;
                    ResultWriteBlock.Join(ref result, WriteMessageBlock(ref blockIndex, message.RequestData, print));
                }

                if(message.ResponseData.Count > 0)
                {
                    blockIndex.MessagePart = EMessagePart.Response;
                    ResultWriteBlock.Join(ref result, WriteMessageBlock(ref blockIndex, message.ResponseData, print));
                }

                if (message.PrintMessageData.Count > 0)
                {
                    blockIndex.MessagePart = EMessagePart.Print;
                    ResultWriteBlock.Join(ref result, WriteMessageBlock(ref blockIndex, message.PrintMessageData, print));
                }

                if (message.ServiceMessageData.Count > 0)
                {
                    ResultWriteBlock.Join(ref result, WriteMessageBlock(ref blockIndex, message.ServiceMessageData, print));
                }

                // An initialization message records its own start block as StartChduID and copies
                // the authentication and identification IDs from its stamp into the cache.
                if (message.StartBlockIndex.MessageType == EMessageType.StartCHDU)
                {
                    stamp.StartChduID = result.StartBlockID;
                    SetStartBlockID(stamp.StartChduID);
                    SetAuthDataBlockID(stamp.AutentificationID);
                    SetIdentificationBlockID(stamp.IdentificationID);
                }
                else if (message.StartBlockIndex.MessageType == EMessageType.IdentityData)
                {
                    stamp.IdentificationID = result.StartBlockID;
                    SetIdentificationBlockID(stamp.IdentificationID);
                }
                else if (message.StartBlockIndex.MessageType == EMessageType.AuthData)
                {
                    stamp.AutentificationID = result.StartBlockID;
                    SetAuthDataBlockID(result.StartBlockID);
                }
                else if (message.StartBlockIndex.MessageType == EMessageType.LoginDocumentFail ||
                         message.StartBlockIndex.MessageType == EMessageType.LoginLocationFail ||
                         message.StartBlockIndex.MessageType == EMessageType.ReLoginDocumentFail ||
                         message.StartBlockIndex.MessageType == EMessageType.ReLoginLocationFail)
                {                    
                    stamp.LastFailBlock = result.StartBlockID;
                    // The first fail message after a clean state sets OldestFailBlock to its
                    // receipt date; later fails keep that earliest date.
                    if (stamp.OldestFailBlock == DateTime.MinValue)
                    {
                        stamp.OldestFailBlock = stamp.LastReceiptDate;
                    }
                }
                
                blockIndex.MessagePart = EMessagePart.Stamp;
                // The stamp is always the last part written. A message whose write stops before
                // this point ends without a stamp, which StartDevice and CheckLastBlock detect and
                // close off.
                ResultWriteBlock.Join(ref result, WriteMessageBlock(ref blockIndex, stamp.ToBytes().ToList(), false)); 

                if (message.StartBlockIndex.MessageType == EMessageType.StartCHDU)
                {
                    // After initialization the whole cache is reloaded from the stamp, so the new
                    // IDs pass the same validation as on startup.
                    LoadStoredInfo(stamp);
                }

                StoredInfo.LastWriteDate = stamp.Date;

                switch (message.StartBlockIndex.MessageType)
                {
                    case EMessageType.LoginDocumentSuccess:
                    case EMessageType.LoginDocumentFail:
                    case EMessageType.ReLoginDocumentSuccess:
                    case EMessageType.ReLoginDocumentFail:
                    case EMessageType.LoginLocationSuccess:
                    case EMessageType.LoginLocationFail:
                    case EMessageType.ReLoginLocationSuccess:
                    case EMessageType.ReLoginLocationFail: 
                {

                    StoredInfo.FailCounts = stamp.FailCounts;
                    StoredInfo.LastFailBlock = stamp.LastFailBlock;
                    StoredInfo.OldestFailBlock = stamp.OldestFailBlock;
                   
                    // These three values are read from the stamp just written, which is created
                    // above when the message came without one.
                    StoredInfo.LastReceiptNumber = stamp.LastReceiptNumber;
                    StoredInfo.LastReceiptDate = stamp.LastReceiptDate;
                    StoredInfo.LastOfflineNumber = stamp.LastOfflineNumber;         
                  
                    break;
                }
                }
            }
        }

        /// <summary>
        /// Builds a one-off message with start ID -1 from text parts and hands it to WriteMessage;
        /// a null stamp makes WriteMessage create one.
        /// </summary>
        public void WriteMessage(EMessageType type, string request, string response, string printData, MessageStamp stamp, bool print)
        {
            ChduMessage message = new ChduMessage(-1, new ChduBlockIndex(true, type, EMessagePart.Request, 0));
            
            message.Request = request;
            message.Response = response;
            message.PrintMessage = printData;
            message.Stamp = stamp;
            
            WriteMessage(message, print);
        }

        /// <summary>
        /// Stores the bytes as the request part of a new message of the given type.
        /// </summary>
        public void WriteBytes(EMessageType type, byte[] bytes, bool print)
        {
            ChduMessage message = new ChduMessage(-1, new ChduBlockIndex(true, type, EMessagePart.Request, 0));

            message.AddBlockData(EMessagePart.Request, bytes);

            WriteMessage(message, print);
        }

        /// <summary>
        /// WriteMessage builds a new start index from this index's message type, so only the type
        /// of the passed index reaches the device.
        /// </summary>
        public void WriteBytes(ChduBlockIndex blockIndex, byte[] bytes, bool print)
        {
            ChduMessage message = new ChduMessage(-1, blockIndex);
         
            message.AddBlockData(EMessagePart.Request, bytes);

            WriteMessage(message, print);
        }

        /// <summary>
        /// Writes only the request text, using the printing "DP" commands for every block,
        /// including the stamp.
        /// </summary>
        public void PrintMessage(EMessageType type, string text, MessageStamp stamp)
        {
            WriteMessage(type, text, null, null, stamp, true);
        }
        #endregion

        #region Export
        /// <summary>
        /// Vráti zoznam správi podľa zadaného filtra
        /// </summary>
        /// <param name="filter"></param>
        /// <returns></returns>
        public List<ChduMessage> GetMessages(IChduFilter filter)        
        {
            // Walks forward message by message from the cached initialization block to the end of
            // the used blocks, keeping every message when the filter is null.
            List<ChduMessage> list = new List<ChduMessage>();
            long usedBlock = GetUsedBlockCount();
            long currentBlock = StoredInfo.StartChduID;
            
            while (currentBlock < usedBlock)
            {
                try
                {
                    ChduMessage msg = ReadMessage(currentBlock);

                    if (filter == null || filter.IsFilterSuccess(msg))
                    {
                        list.Add(msg);
                    }

                    // A message that reports no blocks still moves the walk on by one block, so
                    // the loop always ends.
                    if (msg.BlockCount > 0)
                    {
                        currentBlock += msg.BlockCount;
                    }
                    else
                    {
                        currentBlock++;
                    }
                }
                catch (PrireTiaException)
                {
                    // A corrupt message is skipped one block at a time until reading lines up with
                    // a readable message again.
                    currentBlock++;
                }
            }
            return list;
        }

        public void ExportBlocks(string fileName, EChduSaveOptionsMode mode, string separator, bool startChdu)
        {   
            // FileMode.Create replaces any existing file with the same name.
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
            
                long usedBlock = GetUsedBlockCount();
                // With startChdu only blocks from the cached initialization block onwards are
                // exported; otherwise the export starts at block 0.
                long startBlock = startChdu ? StoredInfo.StartChduID : 0;
                long currentBlock = startBlock;

                if (mode == EChduSaveOptionsMode.Bytes)
                {
                    // BinaryWriter writes each string with a length prefix, so header lines and
                    // the newline are length-prefixed while the block data follows as raw bytes.
                    using (BinaryWriter writer = new BinaryWriter(stream))
                    {
                        while (currentBlock < usedBlock)
                        {
                            ChduBlockData blockData = ReadBlock(currentBlock);

                            writer.Write(string.Format("{0}\n", "*".PadLeft(50, '*')));
                            writer.Write(string.Format("P.č:{0}\n", currentBlock));
                            writer.Write(string.Format("Index:{0}\n", BConvert.BytesToSaveOptionMode(blockData.BlockIndex.Bytes, separator, EChduSaveOptionsMode.Hex)));
                            writer.Write(blockData.Data);
                            writer.Write(Environment.NewLine);

                            currentBlock++;
                        }
                    }
                }
                else
                {
                    using (StreamWriter writer = new StreamWriter(stream))
                    {
                        while (currentBlock < usedBlock)
                        {
                            ChduBlockData blockData = ReadBlock(currentBlock);

                            // These three modes write one line per block: the block number, the
                            // index and the data, all in the chosen number format, separated by
                            // the given separator.
                            if (mode == EChduSaveOptionsMode.Binary ||
                                mode == EChduSaveOptionsMode.Decimal ||
                                mode == EChduSaveOptionsMode.Hex)
                            {
                                writer.Write(currentBlock.ToString());
                                writer.Write(separator);
                                writer.Write(BConvert.BytesToSaveOptionMode(blockData.BlockIndex.Bytes, separator, mode));
                                writer.WriteLine(BConvert.BytesToSaveOptionMode(blockData.Data, separator, mode));
                            }
                            else if (mode == EChduSaveOptionsMode.Text)
                            {
                                writer.Write(currentBlock.ToString());
                                writer.Write(separator);
                                writer.Write(BConvert.BytesToSaveOptionMode(blockData.BlockIndex.Bytes, separator, EChduSaveOptionsMode.Hex));
                                writer.WriteLine(BConvert.BytesToSaveOptionMode(blockData.Data, separator, mode));
                            }
                            else if (mode == EChduSaveOptionsMode.SepareText)
                            {
                                // SepareText gives each block a row of 50 asterisks, a line with
                                // its number, type, part and ID, and its data as text.
                                writer.WriteLine("*".PadLeft(50, '*'));
                                writer.WriteLine(string.Format("P.č.:{0}; Typ správy:({1})-{2}; Časť správy:{3}; Hodnota:{4}", currentBlock, (int)blockData.BlockIndex.MessageType, blockData.BlockIndex.MessageType, (int)blockData.BlockIndex.MessagePart, blockData.BlockIndex.ID));
                                writer.WriteLine(string.Format("Dáta:{0}", BConvert.BytesToString(blockData.Data)));
                            }
                            currentBlock++;
                        }
                    }
                }
            }
        }        

        /// <summary>
        /// Writes one section per message from the cached initialization block to the end: a header
        /// with start block, type number, stamp date and receipt number, then each non-empty part
        /// under its own label. The file is replaced if it exists.
        /// </summary>
        public void ExportMessages(string fileName, IChduFilter filter)
        {
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.Write))
            {
                using (StreamWriter writer = new StreamWriter(stream))
                {
                    long usedBlock = GetUsedBlockCount();
                    long currentBlock = StoredInfo.StartChduID;

                    bool hasError = false;
                    while (currentBlock < usedBlock)
                    {
                        try
                        {
                            ChduMessage msg = ReadMessage(currentBlock);

                            if (filter == null || filter.IsFilterSuccess(msg))
                            {
                                writer.WriteLine("");
                                writer.WriteLine("-".PadLeft(50, '-'));
                                // The receipt number is printed only when the stamp exists and the
                                // number is above 0; a missing stamp leaves the date empty.
                                writer.WriteLine(string.Format("#{0}.***({1})***DT={2:dd.MM.yyyy HH:mm:ss}***{3}",
                                        msg.StartBlockID,
                                        (int)msg.StartBlockIndex.MessageType,
                                        msg.Stamp?.Date,
                                        msg.Stamp?.ReceiptNumber > 0 ? "DOC_ID = " + msg.Stamp.ReceiptNumber : string.Empty));

                                if (msg.RequestData.Count > 0)
                                {
                                    writer.WriteLine("Request:");
                                    writer.WriteLine(msg.Request);

                                }
                                if (msg.ResponseData.Count > 0)
                                {
                                    writer.WriteLine("Response:");
                                    writer.WriteLine(msg.Response);

                                }
                                if (msg.PrintMessageData.Count > 0)
                                {
                                    writer.WriteLine("Print:");
                                    writer.WriteLine(msg.PrintMessage);

                                }
                                if (msg.ServiceMessageData.Count > 0)
                                {
                                    writer.WriteLine("Service:");
                                    writer.WriteLine(msg.ServiceMessage);

                                }
                                if (msg.StampData.Count > 0)
                                {
                                    writer.WriteLine("Stamp:");
                                    writer.WriteLine(BConvert.BytesToString(msg.StampData));
                                }
                            }
                            if (msg.BlockCount > 0)
                            {
                                currentBlock += msg.BlockCount;
                            }
                            else
                            {
                                currentBlock++;
                            }
                        }
                        catch (PrireTiaException)
                        {
                            // Damaged blocks are written only when a filter was given; the
                            // "damaged message" heading is printed once, before the first one.
                            if (filter != null)
                            {
                                ChduBlockData data = ReadBlock(currentBlock);
                                if (!hasError)
                                {
                                    writer.WriteLine("Poškodená správa");
                                    hasError = true;
                                }
                                writer.WriteLine(string.Format("#{3}.********************({0}) - {1}************************{2}***", (int)data.BlockIndex.MessageType, data.BlockIndex.MessageType, data.BlockIndex.Value, currentBlock, data.BlockIndex.ID));
                                writer.WriteLine(BConvert.BytesToString(data.Data));
                            }
                            // Moves on by a single block after any read error, so the next message
                            // start is found again.
                            currentBlock++;
                        }
                    }
                }
            }
        }

        #endregion
    }
}
