/*
 * Decides whether a stored message passes a filter on message type and stamp date. The constructor
 * sets an undefined type and a window from 2019 onward, so a default instance only rejects
 * messages stamped before 2019.
 */
using System;

namespace PrireTia.CHDU
{
    public class ChduFilterMessages : IChduFilter
    {
        public ChduFilterMessages()
        {
            MessageType = EMessageType.UndefinedMessage;
            StartDate = new DateTime(2019,1,1,0,0,0);
            EndDate = new DateTime(2222,02,22,22,22,22);
        }

        public EMessageType MessageType { get; set; }
        public DateTime StartDate { get; set; }
        public DateTime EndDate { get; set; }

        public bool IsFilterSuccess(ChduMessage message)
        {
            // Zero (UndefinedMessage) matches any type; otherwise the type in the message's start
            // block must match exactly.
            if (MessageType != 0 && MessageType != message.StartBlockIndex.MessageType) return false;

            var stamp = message.Stamp;
            if (stamp != null)
            {
                // A missing stamp, or a date left at DateTime.MinValue, skips the date check, so
                // the message passes; both bounds are inclusive.
                if (stamp.Date != DateTime.MinValue)
                {
                    if (stamp.Date < StartDate || stamp.Date > EndDate) return false;
                }
            }

            return true;
        }
    }
}
