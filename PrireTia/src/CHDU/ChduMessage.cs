/*
 * Collects the payload bytes of one protocol message as its blocks arrive. The constructor sets up
 * empty byte buffers, and AddBlock sorts each block's data into the request, response, print or
 * stamp buffer by its message part. A service-message block that appears inside a message of
 * another type goes to a separate service buffer instead. The string properties read and write
 * these buffers as UTF-8, and Stamp converts the stamp buffer through BConvert. IsValidMessage and
 * IsEmpty report on what was gathered.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace PrireTia.CHDU
{
    /// <summary>
    /// Сообщение протокола ЧД2.
    /// </summary>
    public class ChduMessage
    {
        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="startBlockID"></param>
        /// <param name="startBlockIndex"></param>
        public ChduMessage(long startBlockID, ChduBlockIndex startBlockIndex)
        {
            // Nothing in this class changes BlockCount after this, so whatever feeds blocks in
            // must keep it up to date.
            BlockCount = 0;
            this.StartBlockID = startBlockID;
            this.StartBlockIndex = startBlockIndex;

            // All five buffers are created here, so AddBlockData and the getters can work on them
            // without null checks in practice. The setters below replace these lists with new
            // ones, so a reference taken earlier stops tracking the message after a set.
            ResponseData = new List<byte>();
            RequestData = new List<byte>();
            PrintMessageData = new List<byte>();
            ServiceMessageData = new List<byte>();
            StampData = new List<byte>();
        }

        /// <summary>
        /// ID блока начала сообщения.
        /// </summary>
        public long StartBlockID { get; set; }

        /// <summary>
        /// Количество блоков.
        /// </summary>
        public int BlockCount { get; set; }

        /// <summary>
        /// Индекс стартового блока сообщения.
        /// </summary>
        public ChduBlockIndex StartBlockIndex { get; private set; }

        /// <summary>
        /// Данные запроса.
        /// </summary>
        public List<byte> RequestData { get; private set; }

        /// <summary>
        /// Запрос.
        /// </summary>
        public string Request
        {
            get
            {
                // Returns string.Empty both for a null buffer and for an empty one, so callers
                // cannot tell these cases apart.
                if ((RequestData != null) && (RequestData.Count > 0))
                {
                    return Encoding.UTF8.GetString(RequestData.ToArray());
                }
                return string.Empty;
            }
            set
            {
                // Null or empty clears the current list in place instead of replacing it.
                if (string.IsNullOrEmpty(value))
                {
                    RequestData.Clear();
                    return;
                }
                // Replaces the buffer with the UTF-8 bytes of the value, for example "ab" becomes
                // the two bytes 0x61 and 0x62. Any bytes collected before are dropped.
                RequestData = Encoding.UTF8.GetBytes(value).ToList();
            }
        }

        /// <summary>
        /// Данные ответа.
        /// </summary>
        public List<byte> ResponseData { get; private set; }

        /// <summary>
        /// Ответ.
        /// </summary>
        public string Response
        {
            get
            {
                if ((ResponseData != null) && (ResponseData.Count > 0))
                {
                    return Encoding.UTF8.GetString(ResponseData.ToArray());
                }
                return string.Empty;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    ResponseData.Clear();
                    return;
                }
                ResponseData = Encoding.UTF8.GetBytes(value).ToList();
            }
        }

        /// <summary>
        /// Данные сообщения печати.
        /// </summary>
        public List<byte> PrintMessageData { get; private set; }

        /// <summary>
        /// Сообщение печати.
        /// </summary>
        public string PrintMessage
        {
            get
            {
                if ((PrintMessageData != null) && (PrintMessageData.Count > 0))
                {
                    return Encoding.UTF8.GetString(PrintMessageData.ToArray());
                }
                return string.Empty;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    PrintMessageData.Clear();
                    return;
                }
                PrintMessageData = Encoding.UTF8.GetBytes(value).ToList();
            }
        }

        /// <summary>
        /// Данные сообщения служебного.
        /// </summary>
        public List<byte> ServiceMessageData { get; private set; }

        /// <summary>
        /// Сообщение служебное.
        /// </summary>
        public string ServiceMessage
        {
            get
            {
                if ((ServiceMessageData != null) && (ServiceMessageData.Count > 0))
                {
                    return Encoding.UTF8.GetString(ServiceMessageData.ToArray());
                }
                return string.Empty;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    ServiceMessageData.Clear();
                    return;
                }
                ServiceMessageData = Encoding.UTF8.GetBytes(value).ToList();
            }
        }

        /// <summary>
        /// Данные штампа.
        /// </summary>
        public List<byte> StampData { get; private set; }

        /// <summary>
        /// Штамп сообщения.
        /// </summary>
        public MessageStamp Stamp
        {
            get
            {
                try
                {
                    // Any exception thrown while converting the collected bytes is caught, and the
                    // getter returns null instead of passing the exception on.
                    return BConvert.GetObject(StampData, typeof(MessageStamp)) as MessageStamp;
                }
                catch (System.Exception)
                {
                    return null;
                }
            }
            set
            {
                try
                {
                    // Null clears the stamp buffer. If ToBytes throws, the exception is swallowed
                    // and StampData keeps its old contents.
                    if (value == null)
                    {
                        StampData.Clear();
                        return;
                    }
                    StampData = value.ToBytes().ToList();
                    return;
                }
                catch (System.Exception)
                {
                }
            }
        }

        /// <summary>
        /// Добавление блока.
        /// </summary>
        /// <param name="block"></param>
        public void AddBlock(ChduBlockData block)
        {
            // A null block is ignored and the message is left unchanged.
            if (block == null)
            {
                return;
            }

            // Service data is split off only when all of these hold: a start index exists, its
            // type differs from the block's type, the block is a ServiceMessage, and its part is
            // not Stamp. For example, a ServiceMessage block with the Request part inside a
            // message of another type goes to ServiceMessageData. The same block inside a
            // ServiceMessage message goes to RequestData through AddBlockData.
            if (StartBlockIndex != null && StartBlockIndex.MessageType != block.BlockIndex.MessageType &&
                block.BlockIndex.MessageType == EMessageType.ServiceMessage && block.BlockIndex.MessagePart != EMessagePart.Stamp)
            {
                ServiceMessageData.AddRange(block.Data);
                return;
            }
            AddBlockData(block.BlockIndex.MessagePart, block.Data);
        }

        /// <summary>
        /// Добавление блока данных.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="data"></param>
        public void AddBlockData(EMessagePart type, byte[] data)
        {
            // Null data is ignored. A part value other than the four handled below also falls
            // through and adds nothing.
            if (data == null)
            {
                return;
            }

            if (type == EMessagePart.Request)
            {
                RequestData.AddRange(data);
                return;
            }

            if (type == EMessagePart.Response)
            {
                ResponseData.AddRange(data);
                return;
            }

            if (type == EMessagePart.Print)
            {
                PrintMessageData.AddRange(data);
                return;
            }

            if (type == EMessagePart.Stamp)
            {
                StampData.AddRange(data);
                return;
            }
        }

        /// <summary>
        /// Передано корректное сообщение для обработки.
        /// </summary>
        /// <returns></returns>
        public bool IsValidMessage()
        {
            // A message counts as valid only while AddBlock has not split off any service-message
            // blocks from another message type.
            return ServiceMessageData.Count == 0;
        }

        /// <summary>
        /// Сообщение пустое.
        /// </summary>
        /// <returns></returns>
        public bool IsEmpty()
        {
            // Stamp and service data are not checked, so a message that holds only a stamp still
            // counts as empty.
            return RequestData.Count <= 0 && ResponseData.Count <= 0 && PrintMessageData.Count <= 0;
        }
    }
}
