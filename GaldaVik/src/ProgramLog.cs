/*
 * Appends one formatted error entry to a log file in a logs folder under the common application
 * data folder. Creating a ProgramLog does the whole job. The constructor calls CheckLogFiles so
 * that the folder and file exist, builds the entry text with AppendErrorLog and appends it. If the
 * append throws, it shows the exception in a message box instead. AppendErrorLog gets its OS
 * details from OSInfo, which queries WMI. Both static paths share one base, and the file sits
 * inside the directory that CheckLogFiles creates.
 */
using System;
using System.IO;
using System.Linq;
using System.Management;
using System.Text;
using System.Windows.Forms;

namespace GaldaVik
{
  class ProgramLog
  {
    /// <summary>
    /// Both paths are computed once from the product name. logFilePath has to stay inside
    /// logFileDir, because CheckLogFiles only creates logFileDir.
    /// </summary>
    public static string logFileDir = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), String.Concat(Application.ProductName, @"\logs"));
    public static string logFilePath = Path.Combine(Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), String.Concat(Application.ProductName, @"\logs\errordata.log")); 

    public ProgramLog(string caption, string code, string stacktrace)
    {
      // The append below would not create a missing folder, so the folder and file are ensured
      // first.
      CheckLogFiles();
      try
      {
        File.AppendAllText(logFilePath, AppendErrorLog(caption, code, stacktrace));
      }
      catch (Exception e)
      {
        MessageBox.Show(e.Message + "\n" + e.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
      }
    }

    public static string OSInfo()
    {
      string Edition = string.Empty;
      using (var mos = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem"))
      {
        ManagementObjectCollection moc = mos.Get();
        if (moc != null)
        {
          // Edition is overwritten on each pass, so only the last result is kept, and with no
          // results it stays empty.
          foreach (ManagementObject mo in moc)
          {
            Edition = mo["Caption"].ToString() + " - " + mo["OSArchitecture"].ToString();
          }
        }
        // These replacements only change those exact substrings and leave any other caption as WMI
        // returned it.
        Edition = Edition.Replace("NT 5.1.2600", "XP");
        Edition = Edition.Replace("NT 5.2.3790", "Server 2003");
        return Edition;
      }
    }

    private string AppendErrorLog(string caption, string code, string stacktrace)
    {
      StringBuilder sb = new StringBuilder();
      try
      {
        // The leading line break keeps consecutive entries apart in the file.
        sb.Append("\r\nLog Entry: ");
        sb.AppendLine(String.Format("{0} {1}", DateTime.Now.ToLongTimeString(), DateTime.Now.ToLongDateString()));
        sb.AppendLine("Info");
        sb.AppendLine(String.Format(" Version: {0}", Application.ProductVersion));
        sb.AppendLine(String.Format(" Machine: {0}", Environment.MachineName));
        sb.AppendLine(String.Format(" User: {0}", Environment.UserName));
        sb.AppendLine(" OS Info");
        sb.AppendLine(String.Format("  OS: {0}", Environment.OSVersion));
        sb.AppendLine(String.Format("  Specific: {0}", OSInfo()));
        sb.AppendLine("Error Data");
        sb.AppendLine(String.Format(" Name: {0}", caption));
        sb.AppendLine(String.Format(" Info: {0}", code));
        sb.AppendLine(String.Format(" StackTrace:{0} {1}", Environment.NewLine, stacktrace));
        sb.AppendLine("------------------------------------------------------------------------------");
        // AppendLine of a NewLine writes two line breaks, which leaves a blank gap after the
        // separator.
        sb.AppendLine(Environment.NewLine);
        return sb.ToString();
      }
      catch (Exception)
      {
        // Any failure while building the entry still yields the error data for the file, so the
        // append in the constructor goes ahead.
        return String.Format("\nERROR WHILE WRITING STACK TRACE{0} Name: {1}{0} Info: {2}{0} StackTrace:{0} {3}", Environment.NewLine, caption, code, stacktrace);
      }
    }

    public static void CheckLogFiles()
    {
      // The file is created whenever it is missing, whether or not the folder had to be created
      // first.
      if (!Directory.Exists(logFileDir))
      {
        Directory.CreateDirectory(ProgramLog.logFileDir);
        if (!File.Exists(ProgramLog.logFilePath))
        {
          // Close releases the handle from File.Create so that the later AppendAllText can open
          // the file.
          File.Create(ProgramLog.logFilePath).Close();
          return;
        }
      }
      else if (!File.Exists(ProgramLog.logFilePath))
      {
        File.Create(ProgramLog.logFilePath).Close();
      }
    }
  }
}
