namespace PrireTia
{
    /// <summary>
    /// Настройки работы драйвера.
    /// </summary>
    public class Settings
    {
        /// <summary>
        /// Настройки по умолчанию.
        /// </summary>
        public static Settings DEFAULT = new Settings();

        /// <summary>
        /// The timeout defaults to 2000; the same value applies to DEFAULT, which is a single
        /// shared mutable instance.
        /// </summary>
        public Settings()
        {
            FsServiceTimeout = 2000;
        }

        /// <summary>
        /// DKP
        /// </summary>
        public string DKP { get; set; }

        /// <summary>
        /// KeyStorePassword.
        /// </summary>
        public string KeyStorePassword { get; set; }

        /// <summary>
        /// Папка с шаблонами для печати.
        /// </summary>
        public string PrintTemplatesPath { get; set; }

        /// <summary>
        /// Путь к файлу настроек.
        /// </summary>
        public string ChduConfigFile { get; set; }

        /// <summary>
        /// Таймаут ожидания ответа от ККТ.
        /// </summary>
        public int FsServiceTimeout { get; set; }

        /// <summary>
        /// These two properties have no default and start as null and false.
        /// </summary>
        public string OutputhReportPath { get; set; }
        public bool Vynimka48 { get; set; }
    }
}
