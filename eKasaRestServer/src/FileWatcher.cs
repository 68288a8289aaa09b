/*
 * Watches one configured input file and, whenever it appears, reads it as UTF-8 text, hands it to
 * RestAPIClient to execute, and then deletes it. Run reads the Pohoda settings through SQLDriver
 * and splits the In and Out settings into folder and file name in the static fields. It then holds
 * a FileSystemWatcher open while it polls stopWatcher every 10 ms, so it blocks its calling thread
 * until that flag is set. Watcher events run OnChanged, which waits until the file can be opened
 * exclusively before processing it. Errors are logged through ProgramLog and shown in a message
 * box, which includes the stack trace only when DeveloperMode is "true".
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Permissions;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace eKasaRestServer
{
    class FileWatcher
    {

        /// <summary>
        /// Run's loop checks this every 10 ms; setting it to true from another thread lets Run
        /// return and dispose the watcher.
        /// </summary>
        public static bool stopWatcher = false;

        /// <summary>
        /// Taken from the EnablePohoda setting; when false, Run returns before any path is parsed
        /// or any watcher is created.
        /// </summary>
        public static bool pohodaEnabled = false;
        public static string pohodaInPath;
        public static string pohodaOutPath;
        public static string pohodaIn;
        public static string pohodaOut;

        /// <summary>
        /// Monitors the shared folder and if new file is ready, parse it and process it
        /// </summary>
        [PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
        public static void Run()
        {
            // Created before the try so the catch block can still read DeveloperMode.
            SQLDriver Driver = new SQLDriver();

            try
            {
                // bool.Parse throws on any text other than true or false, which lands in the catch
                // below and shows the misconfiguration message.
                pohodaEnabled = bool.Parse(Driver.Get("EnablePohoda")[1]);

                if (!pohodaEnabled)
                {
                    return;
                }

                string pohodaInSetting = Driver.Get("PohodaIn")[0];
                // Both separator styles are normalised, so the last segment is the file name
                // whether the setting uses \ or /.
                string[] pohodaInParts = pohodaInSetting.Replace('\\', '/').Split('/');
                pohodaIn = pohodaInParts.Last();

                string pohodaOutSetting = Driver.Get("PohodaOut")[0];
                string[] pohodaOutParts = pohodaOutSetting.Replace('\\', '/').Split('/');
                pohodaOut = pohodaOutParts.Last();

                // Only the trailing file name is cut off, so a folder name containing it stays whole.
                string pohodaInFolder = pohodaInSetting.Substring(0, pohodaInSetting.Length - pohodaInParts.Last().Length);
                // Drops the separator left before the file name, e.g. "C:\Data\in.xml" gives
                // folder "C:\Data\" and then "C:\Data"; a setting with no separator leaves an
                // empty folder, and Remove(-1, 1) throws into the catch.
                pohodaInPath = pohodaInFolder.Remove(pohodaInFolder.Length - 1, 1);

                string pohodaOutFolder = pohodaOutSetting.Substring(0, pohodaOutSetting.Length - pohodaOutParts.Last().Length);
                pohodaOutPath = pohodaOutFolder.Remove(pohodaOutFolder.Length - 1, 1);

                using (FileSystemWatcher watcher = new FileSystemWatcher())
                {
                    watcher.Path = pohodaInPath;
                    // Filter limits events to the exact configured file name inside pohodaInPath.
                    watcher.NotifyFilter = NotifyFilters.FileName;
                    watcher.Filter = pohodaIn;

                    // Changed and Created both go to the same handler, so one file can start two
                    // handlers at once.
                    watcher.Changed += OnChanged;
                    watcher.Created += OnChanged;

                    // Events are raised only from here on, after both handlers are attached.
                    watcher.EnableRaisingEvents = true;

                    while (!stopWatcher)
                    {
                        try
                        {
                            // An interrupt is swallowed, so only stopWatcher ends the loop.
                            Thread.Sleep(10);
                        }
                        catch (ThreadInterruptedException)
                        {
                            /* do nothing */
                        }
                    }
                }
            }
            catch (Exception err)
            {
                new ProgramLog(err.Message, err.Source, err.StackTrace, LogType.ErrorLog);

                // Reads index 1 and compares case-sensitively with "true"; an exception thrown by
                // this lookup is not caught inside Run.
                if (Driver.Get("DeveloperMode")[1].Equals("true"))
                {
                    System.Windows.Forms.MessageBox.Show(err.Message + "\n" + err.StackTrace, "ERROR", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }
                else
                {
                    // Outside developer mode the message adds a Slovak note that the Pohoda input
                    // and output files are set wrongly and Pohoda support stays off until they are
                    // fixed.
                    System.Windows.Forms.MessageBox.Show(err.Message + Environment.NewLine +
                "Vstupné a výstupné súbory pre Pohodu nie sú správne nastavné" + Environment.NewLine +
                "Podpora pre systém Pohoda nebude fungovať, pokiaľ neopravíte nastavenia !", "ERROR", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// The try covers the code after the await as well, so errors raised during the delayed
        /// delete are also logged and shown.
        /// </summary>
        private static async void OnChanged(object source, FileSystemEventArgs e)
        {
            try
            {
                    
                    if (File.Exists(e.FullPath))
                    {
                        // A file deleted meanwhile was taken by the other event's handler.
                        while (IsFileLocked(new FileInfo(e.FullPath)))
                            if (!File.Exists(e.FullPath))
                                return;

                        Console.WriteLine($"File: {e.FullPath} {e.ChangeType}");

                        // The whole file content is passed to the constructor, and Execute runs
                        // before the file is removed.
                        RestAPIClient API = new RestAPIClient(File.ReadAllText(e.FullPath, Encoding.UTF8));
                        API.Execute();

                        // The watcher's event returns at this await, and the delete runs 250 ms
                        // later as a continuation; File.Delete does not throw if the other handler
                        // already removed the file.
                        await Task.Delay(250);
                        File.Delete(e.FullPath);
                    }
                
                }
               catch (Exception err)
               {
                
                new ProgramLog(err.Message, err.Source, err.StackTrace, LogType.ErrorLog);
                SQLDriver Driver = new SQLDriver();

                if (Driver.Get("DeveloperMode")[1].Equals("true"))
                    {
                        System.Windows.Forms.MessageBox.Show(err.Message + "\n" + err.StackTrace, "ERROR", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                        // The return skips the shorter message below, so only one box is shown.
                        return;
                    }

                    System.Windows.Forms.MessageBox.Show(err.Message, "ERROR", System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                }

        }

        /// <summary>
        /// Returns true for any IOException, including a file that does not exist; other exception
        /// types, such as UnauthorizedAccessException, reach the caller.
        /// </summary>
        public static bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                // Opening with FileShare.None fails while any other handle has the file open, so
                // success means no one else holds it.
                stream = file.Open(FileMode.Open, FileAccess.Read, FileShare.None);
                stream.Close();
            }
            catch (IOException)
            {
                //the file is unavailable because it is:
                //still being written to
                //or being processed by another thread
                //or does not exist (has already been processed)
                return true;
            }

            //file is not locked
            return false;
        }

    }
}
