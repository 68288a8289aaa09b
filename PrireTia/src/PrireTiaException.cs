/*
 * Exception carrying an integer error code beside its message; IdentityData passes a
 * PrireTiaErrorCode value cast to int.
 */
using System;

namespace PrireTia
{
    /// <summary>
    /// Výnimka PrireTia triedy
    /// </summary>
    public class PrireTiaException : Exception
    {
        public int ErrorCode { get; set; }
        public PrireTiaException(int errorCode, string message)
            : base(message)
        {
            ErrorCode = errorCode;
        }
    }
}
