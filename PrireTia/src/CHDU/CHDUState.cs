using System;
using PrireTia.Common;

namespace PrireTia.CHDU
{
    /// <summary>
    /// Конфигурация кассы.
    /// </summary>
    public class CHDUState
    {
        /// <summary>
        /// Код оповещения.
        /// </summary>
        public int WarningCode;

        /// <summary>
        /// Сообщение.
        /// </summary>
        public string WarningMessage;

        /// <summary>
        /// Дата последнего изменения.
        /// </summary>
        public DateTime LastWriteDate;

        /// <summary>
        /// Фактическая версия ПО.
        /// </summary>
        public string Version;

        /// <summary>
        /// Дата первого не отправленного чека.
        /// </summary>
        public DateTime OldestUnsendDate;

        /// <summary>
        /// Последний присвоенный номер документа.
        /// </summary>
        public int LastReceiptNumber;

        /// <summary>
        /// Дата последнего чека.
        /// </summary>
        public DateTime LastReceiptDate;
        
        /// <summary>
        /// Номер чека подробнее.
        /// </summary>
        public int NextReceiptNumber = 1;

        /// <summary>
        /// Номер документа нефискального формата.
        /// </summary>
        public int LastOfflineNumber;

        /// <summary>
        /// блок сообщения с которого начались ошибки.
        /// </summary>
        public long LastFailBlock;
        
        /// <summary>
        /// Количество ошибочных сообщений первый раз.
        /// </summary>
        public int FailCounts;

        /// <summary>
        /// Добавить информацию об ошибке.
        /// </summary>
        /// <param name="code"></param>
        /// <param name="message"></param>
        public void AddWarning(PrireTiaWarningCode code, string message)
        {
            // Codes are combined with a bitwise OR, so each code is expected to be a separate bit
            // flag. Repeating a code keeps the flag once but still appends the message.
            WarningCode |= (int)code;
            // Messages are joined one per line in the order they were added; nothing here ever
            // clears them.
            if (string.IsNullOrEmpty(WarningMessage))
            {
                WarningMessage = message;
            }
            else
            {
                WarningMessage = WarningMessage + Environment.NewLine + message;
            }
        }
    }
}
