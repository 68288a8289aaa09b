using System;

namespace PrireTia.CHDU
{
    /// <summary>
    /// Индекс блока.
    /// </summary>
    public class ChduBlockIndex
    {
        /// <summary>
        /// Байты внутреннего представления.
        /// </summary>
        private uint _blockIndex;

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="indexBytes"></param>
        public ChduBlockIndex(byte[] indexBytes)
        {
            if (indexBytes.Length != 4)
            {
                throw new Exception("Block index must contains 4 bytes");
            }

            _blockIndex = BConvert.BytesToInt(indexBytes);
        }

        /// <summary>
        /// Конструктор.
        /// </summary>
        /// <param name="blockIndex"></param>
        public ChduBlockIndex(uint blockIndex)
        {
            _blockIndex = blockIndex;
        }

        /// <summary>
        /// Конструктор 
        /// </summary>
        /// <param name="isStartBlock"></param>
        /// <param name="messageType"></param>
        /// <param name="messagePart"></param>
        /// <param name="id"></param>
        public ChduBlockIndex(bool isStartBlock, EMessageType messageType, EMessagePart messagePart, int id)
        {
            // Bit layout: bit 0 start flag, bits 1-6 message type, bits 7-8 message part, bits 9
            // and up the id. Example: start, type 2, part 1, id 3 gives 1 + 4 + 128 + 1536 = 1669.
            _blockIndex = (uint)((isStartBlock ? 1 : 0) + ((uint)(messageType) << 1) + ((uint)(messagePart) << 7) + (id << 9));
        }

        /// <summary>
        /// Значение.
        /// </summary>
        public long Value
        {
            get
            {
                return _blockIndex;
            }
        }

        /// <summary>
        /// Байты.
        /// </summary>
        public byte[] Bytes
        {
            get
            {
                return BConvert.IntToBytes(_blockIndex, 4);
            }
        }

        /// <summary>
        /// Блок - стартовый.
        /// </summary>
        public bool IsStartMessage
        {
            get
            {
                return (_blockIndex & 0x01) == 0x01;
            }
            set
            {
                // Clears bit 0 and then sets it, leaving the other fields unchanged.
                _blockIndex = (_blockIndex & 0xFFFFFFFE) + (uint)(value ? 1 : 0);
            }
        }

        /// <summary>
        /// Тип сообщения для блока.
        /// </summary>
        public EMessageType MessageType
        {
            get
            {
                return (EMessageType)((_blockIndex & 0x7E) >> 1);
            }
            set
            {
                // The mask keeps every bit except 1-6; a value above 63 overflows into the part
                // field.
                _blockIndex = (_blockIndex & 0xFFFFFF81) + ((uint)(value) << 1);
            }
        }

        /// <summary>
        /// Часть сообщения для блока.
        /// </summary>
        public EMessagePart MessagePart
        {
            get
            {
                return (EMessagePart)((_blockIndex & 0x180) >> 7);
            }
            set
            {
                // The mask keeps every bit except 7-8; a value above 3 overflows into the id bits.
                _blockIndex = (_blockIndex & 0xFFFFFE7F) + ((uint)(value) << 7);
            }
        }

        /// <summary>
        /// Идентификатор.
        /// </summary>
        public int ID
        {
            get
            {
                // Only 23 bits remain for the id, so ids at or above 2^23 lose their high bits.
                return (int)((_blockIndex & 0xFFFFFE00) >> 9);
            }
            set
            {
                // Keeps the low 9 bits, the flag, type and part, and replaces the id.
                _blockIndex = (_blockIndex & 0x000001FF) + ((uint)(value) << 9);
            }
        }

        /// <summary>
        /// Блок - часть сообщения со штампом.
        /// </summary>
        /// returns bool
        public bool IsStampMessage
        {
            get
            {
                return MessagePart == EMessagePart.Stamp;
            }
        }

        /// <summary>
        /// Блок - часть сообщения - запроса.
        /// </summary>
        /// returns bool
        public bool IsRequestMessage
        {
            get
            {
                return MessagePart == EMessagePart.Request;
            }
        }

        /// <summary>
        /// Блок - часть сообщения - ответа.
        /// </summary>
        /// returns bool
        public bool IsResponseMessage
        {
            get
            {
                return MessagePart == EMessagePart.Response;
            }
        }

        /// <summary>
        /// Блок сообщения печати.
        /// </summary>
        /// returns bool
        public bool IsPrintMessage
        {
            get
            {
                return MessagePart == EMessagePart.Print;
            }
        }

        /// <summary>
        /// Номер блока.
        /// </summary>
        public int BlockNumber
        {
            get
            {
                // On a start block the id field holds the document id rather than a sequence
                // number, so the block is numbered 1, except for service messages, which return
                // the id.
                if (IsStartMessage)
                {
                    if ((IsStartMessage) && (MessageType == EMessageType.ServiceMessage))
                    {
                        return ID;
                    }
                    else
                    {
                        return 1;
                    }
                }
                return ID;
            }
        }
        /// <summary>
        /// ID документа.
        /// </summary>
        public string DokladId
        {
            get
            {
                // Only start blocks carry a document id; every other block gives an empty string.
                if (IsStartMessage)
                {
                    return this.ID.ToString();
                }
                else
                {
                    return string.Empty;
                }
            }
        }
    }
}
