/*
 * Web client exceptions carry the error code as an int and, optionally, response content. The
 * input validation subclass fixes the code to InputValidationError and passes no inner exception.
 */
using System;

namespace PrireTia.WebClient
{
    public class PrireTiaWebClientException : Exception
    {
        public string Content { get; set; }
        public int ErrorType { get; set; }
        public PrireTiaWebClientException(PrireTiaErrorCode.WebClient errorType, string message, Exception innerException) : base(message, innerException)
        {
            // Content stays null when this constructor is used.
            ErrorType = (int)errorType;
        }

        public PrireTiaWebClientException(PrireTiaErrorCode.WebClient errorType, string message, Exception innerException, string content) : base(message, innerException)
        {
            ErrorType = (int)errorType;
            Content = content;
        }
    }

    public class PrireTiaWebClientValidateInputException : PrireTiaWebClientException
    {
        public PrireTiaWebClientValidateInputException(string message) : base(PrireTiaErrorCode.WebClient.InputValidationError, message, null) { }
    }
}
