/*
 * Groups numeric error codes by area as nested enums in one static class. Each area has its own
 * band: 100s for init, 1000s for the web client, 2000s for the print engine, 3000s for receipt
 * sending and 4000s for the device. PrireTiaWebClientException stores the WebClient value cast to
 * int.
 */
namespace PrireTia
{
    public static class PrireTiaErrorCode
    {
        public enum Init
        {
            NotInitialized = 100,
            DicMismatch = 101,
            DkpMismatch = 102,
            CertExpired = 103,
            /// <summary>
            /// 999 stands apart from the 100 to 103 run.
            /// </summary>
            CriticalError = 999
        }

        public enum Chdu
        {
            /// <summary>
            /// None = 0 marks no error here and in WebClient; Init, PrintEngine and SendReceipt
            /// have no zero member, so their default value is not a named code.
            /// </summary>
            None = 0,
            ConnectingError = 4000,
            NotConnected = 4001,
            /// <summary>
            /// Declaration order differs from numeric order: 4010 to 4013 appear before 4002, and
            /// the run resumes at 4014 after 4009.
            /// </summary>
            MissingStartBlock = 4010,
            BadStartBlock = 4011,
            MissingIdentityData = 4012,
            MissingAuthData = 4013,
            MissingMessage = 4002,
            TimeoutCommand = 4003,
            TimeoutDataBlock = 4004,
            BadCommand = 4005,
            ParameterOutOfRange = 4006,
            InvalidParameter = 4007,
            CTS = 4008,
            NoResponseData = 4009,
            InvalidStoredMessage = 4014,
            InvalidExecutionCommand = 4015,
            ChangedCHDU = 4016,
            LockCHDU = 4017
        }
        public enum WebClient
        {
            None = 0,
            InputParseError = 1000,
            InputValidationError = 1001,
            Network = 1002,
            OutputParseError = 1003,
            OtherBySendingSoap = 1004,
            Other = 1005,
            FSReturnedError = 1006,
            OutputValidationError = 1007,
        }

        public enum PrintEngine
        {
            DefinitionsDirectoryNotExists = 2001,
            DefinitionNotExist = 2002,
            ItemDefinitionNotExists = 2003,
            DefinitionParamsRequired = 2004,
            DefinitionFileParseError = 2005,
            DuplicateDefinitionFile = 2006,
            MissingSettingsFile = 2007,
            SettingsFileParseError = 2008
        }

        public enum SendReceipt
        {
            IssueDateMismatch = 3000,
        }
    }
}
