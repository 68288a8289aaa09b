/*
 * Starts the CHDU device program under socat, which links a pseudo-terminal at chdu.pty in a new
 * test folder, and points the driver's config file at that link. The device keeps its blocks in
 * chdu.blocks and its print output in print.out in the same folder, so Stop and Start can cut and
 * restore the device while its data stays.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;

namespace Tests
{
    /// <summary>
    /// A new CHDU: the device stand-in behind a socat pty, and the driver's default config file
    /// (next to PrireTia.dll) pointing at it.
    /// </summary>
    class ChduStandIn : IDisposable
    {
        public readonly string Folder = TestFiles.NewFolder();
        Process socat;

        public ChduStandIn()
        {
            Start();
            string config = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChduConfig.xml");
            File.WriteAllText(config, "<EKasaDriver><Chdu><Inicialization><Port><PortName>" + Pty + "</PortName></Port></Inicialization></Chdu></EKasaDriver>");
        }

        public string Blocks { get { return Path.Combine(Folder, "chdu.blocks"); } }
        public string Print { get { return Path.Combine(Folder, "print.out"); } }
        public string Pty { get { return Path.Combine(Folder, "chdu.pty"); } }

        public byte[] Printed
        {
            // Before anything is printed this gives an empty array.
            get { return File.Exists(Print) ? File.ReadAllBytes(Print) : new byte[0]; }
        }

        public void Start()
        {
            string device = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ChduDevice.exe");
            socat = Process.Start(new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} \"EXEC:mono {1} {2} {3}\"", Pty, device, Blocks, Print)) { UseShellExecute = false });
            // Waits up to 100 × 50 ms = 5 s for socat to create the link, and returns without it
            // after that.
            for (int i = 0; i < 100 && !File.Exists(Pty); i++)
                Thread.Sleep(50);
        }

        public void Stop()
        {
            if (!socat.HasExited)
            {
                socat.Kill();
                socat.WaitForExit();
            }
            // A killed socat leaves its link behind.
            File.Delete(Pty);
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
