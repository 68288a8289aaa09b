// Stand-in for the maker's servers: the update server and the FTP server that receives error
// logs.
//   mono VendorServer.exe HTTP_PORT FTP_PORT UPLOAD_DIR USER PASSWORD
// HTTP on 127.0.0.1:HTTP_PORT answers every GET with updateinfo.xml next to this program. FTP on
// 127.0.0.1:FTP_PORT accepts the login USER/PASSWORD only and stores uploaded files (STOR, passive
// mode) in UPLOAD_DIR under their file names.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace VendorServer
{
    static class Program
    {
        static string uploadDir, user, password;

        static void Main(string[] args)
        {
            uploadDir = args[2];
            user = args[3];
            password = args[4];
            Directory.CreateDirectory(uploadDir);

            TcpListener ftp = new TcpListener(IPAddress.Loopback, int.Parse(args[1]));
            ftp.Start();
            new Thread(() => { while (true) Ftp(ftp.AcceptTcpClient()); }) { IsBackground = true }.Start();

            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://127.0.0.1:" + args[0] + "/");
            http.Start();
            Console.WriteLine("Vendor servers on ports " + args[0] + " and " + args[1]);
            while (true)
            {
                HttpListenerContext context = http.GetContext();
                byte[] body = File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "updateinfo.xml"));
                context.Response.ContentType = "text/xml; charset=utf-8";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        }

        static void Ftp(TcpClient client)
        {
            using (client)
            using (StreamReader reader = new StreamReader(client.GetStream(), Encoding.UTF8))
            using (StreamWriter writer = new StreamWriter(client.GetStream(), Encoding.ASCII) { AutoFlush = true, NewLine = "\r\n" })
            {
                TcpListener passive = null;
                bool loggedIn = false;
                string name = null;
                writer.WriteLine("220 Vendor FTP");
                string line;
                while ((line = reader.ReadLine()) != null)
                {
                    string[] parts = line.Split(new[] { ' ' }, 2);
                    string argument = parts.Length > 1 ? parts[1] : string.Empty;
                    switch (parts[0].ToUpperInvariant())
                    {
                        case "USER": name = argument; writer.WriteLine("331 Password required"); break;
                        case "PASS":
                            loggedIn = name == user && argument == password;
                            writer.WriteLine(loggedIn ? "230 Logged in" : "530 Login incorrect");
                            break;
                        case "QUIT": writer.WriteLine("221 Bye"); return;
                        default:
                            if (!loggedIn)
                                writer.WriteLine("530 Not logged in");
                            else
                                passive = Command(parts[0].ToUpperInvariant(), argument, writer, passive);
                            break;
                    }
                }
            }
        }

        static TcpListener Command(string command, string argument, StreamWriter writer, TcpListener passive)
        {
            switch (command)
            {
                case "PWD": writer.WriteLine("257 \"/\""); break;
                // CWD answers 250 for any path and changes nothing, so uploads always land
                // directly in UPLOAD_DIR; a real FTP server moves into that directory or answers
                // 550 when it does not exist.
                case "CWD": writer.WriteLine("250 OK"); break;
                case "TYPE": writer.WriteLine("200 OK"); break;
                case "PASV":
                    passive = new TcpListener(IPAddress.Loopback, 0);
                    passive.Start();
                    int port = ((IPEndPoint)passive.LocalEndpoint).Port;
                    writer.WriteLine("227 Entering Passive Mode (127,0,0,1,{0},{1})", port / 256, port % 256);
                    break;
                case "STOR":
                    writer.WriteLine("150 Opening data connection");
                    using (TcpClient data = passive.AcceptTcpClient())
                    using (FileStream file = File.Create(Path.Combine(uploadDir, Path.GetFileName(argument))))
                        data.GetStream().CopyTo(file);
                    passive.Stop();
                    writer.WriteLine("226 Transfer complete");
                    break;
                // Only the commands above are handled; PORT, LIST, RETR and the rest get 502 here,
                // where a full FTP server carries them out.
                default: writer.WriteLine("502 Not implemented"); break;
            }
            return passive;
        }
    }
}
