/*
 * Serves HTTP routes under /terminal that move receipt XML between clients and files, and that run
 * an external program set in the settings to import data built by CreateVydajka or to export stock
 * as JSON. Each data handler makes a SQLDriver and checks a feature flag from it. On most replies
 * it also writes the caller address, time, status and text into static Resource fields, which keep
 * their values from one request to the next. The two routes that run the external program keep a
 * fixed order: write the request XML, generate an ini file, run the program and wait for it to
 * exit, then read its result through XmlHandler. Failures in that step are logged through
 * ProgramLog, answered with 500 and shown on the server in a message box.
 */
using Grapevine.Core.Interfaces.Server;
using Grapevine.Core.Server;
using Grapevine.Core.Server.Attributes;
using Grapevine.Core.Shared;
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace eKasaRestServer
{
    /// <summary>
    /// Grapevine puts BasePath in front of each PathInfo below, so GetData answers GET
    /// /terminal/get/receipts and GetStatus answers GET /terminal itself.
    /// </summary>
    [RestResource(BasePath = "/terminal")]
    internal class TerminalResource
    {
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/get/receipts")]
        public IHttpContext GetData(IHttpContext context)
        {
            // A new SQLDriver is made on every request, and each sql.Get call reads a setting
            // again. In this file, element 1 of the returned array is used for on/off flags and
            // element 0 for paths and credentials.
            SQLDriver sql = new SQLDriver();

            // The match is exact and case-sensitive. A stored "True" or "true " fails it and leads
            // to the disabled reply.
            if (sql.Get("EnableTerminal")[1].Equals("true"))
            {
                // The TerminalDelete value goes through bool.Parse, which accepts "true" or
                // "false" in any letter case with surrounding whitespace. Any other text throws,
                // and nothing in this method catches it.
                string content = XmlHandler.GetXmlDataFromFile(sql.Get("TerminalGET")[0], bool.Parse(sql.Get("TerminalDelete")[1]));
                context.Response.StatusCode = HttpStatusCode.Created;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.HTML;
                // These static fields hold the details of the latest handled request. The disabled
                // branch below leaves them unchanged.
                Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                Resource.statusCode = context.Response.StatusCode.ToInteger();
                Resource.statusText = "OK";
                Resource.payload = context.Request.Payload;
                context.Response.SendResponse(content);
                return context;
            }
            else
            {
                // When the flag is off, the reply is 405 with a fixed XML body, and nothing is
                // read from or written to disk.
                context.Response.StatusCode = HttpStatusCode.MethodNotAllowed;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.HTML;
                context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>DISABLED IN SETTINGS</status>\n<data>NOT ALLOWED</data>\n</response>");
                return context;
            }
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/post/receipts")]
        public IHttpContext PostData(IHttpContext context)
        {
            SQLDriver sql = new SQLDriver();

            if (sql.Get("EnableTerminal")[1].Equals("true"))
            {
                // The raw request body is written unchanged to the path stored under TerminalPOST.
                // This handler does not parse it.
                XmlHandler.PutXmlDataToFile(sql.Get("TerminalPOST")[0], context.Request.Payload);
                context.Response.StatusCode = HttpStatusCode.Created;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.HTML;
                Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                Resource.statusCode = context.Response.StatusCode.ToInteger();
                Resource.statusText = "OK";
                Resource.payload = context.Request.Payload;
                context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>CREATED</status>\n</response>");
                return context;
            }
            else
            {
                context.Response.StatusCode = HttpStatusCode.MethodNotAllowed;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.HTML;
                context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>DISABLED IN SETTINGS</status>\n<data>NOT ALLOWED</data>\n</response>");
                return context;
            }
        }

        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/export/receipts")]
        public IHttpContext ExportData(IHttpContext context)
        {
            SQLDriver sql = new SQLDriver();

            // Only the EnableVydajka flag gates this route. EnableTerminal, which guards the two
            // routes above, is not checked here.
            if (sql.Get("EnableVydajka")[1].Equals("true"))
            {
                // The program path is checked before any directory is created or any XML is
                // parsed, so a missing path returns 424 without touching the disk.
                if(string.IsNullOrEmpty(sql.Get("PohodaPath")[0]))
                {
                    context.Response.StatusCode = HttpStatusCode.FailedDependency;
                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = ContentType.HTML;
                    Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                    Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    Resource.statusCode = context.Response.StatusCode.ToInteger();
                    Resource.statusText = "V nastaveniach nebola zadaná cesta k programu Pohoda !";
                    Resource.payload = context.Request.Payload;
                    context.Response.SendResponse("V nastaveniach nebola zadaná cesta k programu Pohoda !");
                    return context;
                }

                // CreateDirectory also creates any missing parent folders. The check only skips
                // the call when the folder already exists.
                if (!Directory.Exists(Program.terminalPath))
                {
                    Directory.CreateDirectory(Program.terminalPath);
                }

                // The request body is parsed here. When ReadXML returns false, the reply is 500
                // and no request file is written.
                XmlHandler terminalXml = new XmlHandler(context.Request.Payload);
                if (!terminalXml.ReadXML())
                {
                    context.Response.StatusCode = HttpStatusCode.InternalServerError;
                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = ContentType.HTML;
                    Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                    Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    Resource.statusCode = context.Response.StatusCode.ToInteger();
                    Resource.statusText = "Chyba pri čítaní XML !";
                    Resource.payload = context.Request.Payload;
                    context.Response.SendResponse("Chyba pri čítaní XML !");
                    return context;
                }
                // The output of CreateVydajka replaces whatever is at Program.terminalRequestPath.
                // Both the manual branch and the automatic branch below depend on this file.
                XmlHandler.PutXmlDataToFile(Program.terminalRequestPath, terminalXml.CreateVydajka());

                // When VydajkaAuto is false, the external program is not run. Explorer is opened
                // on the folder of the written file and the reply is sent at once. Like the other
                // flags, the value must parse as a bool, or this line throws.
                if (!bool.Parse(sql.Get("VydajkaAuto")[1]))
                {
                    if (File.Exists(Program.terminalRequestPath))
                    {
                        // The folder is the text before the last backslash. For example,
                        // "C:\data\req.xml" gives "C:\data".
                        Process.Start("explorer.exe", Program.terminalRequestPath.Substring(0, Program.terminalRequestPath.LastIndexOf("\\")));
                        context.Response.StatusCode = HttpStatusCode.Created;
                        context.Response.ContentEncoding = Encoding.UTF8;
                        context.Response.ContentType = ContentType.HTML;
                        Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                        Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        Resource.statusCode = context.Response.StatusCode.ToInteger();
                        Resource.statusText = "OK";
                        Resource.payload = context.Request.Payload;
                        context.Response.SendResponse("OK");
                    }
                    else
                    {
                        context.Response.StatusCode = HttpStatusCode.InternalServerError;
                        context.Response.ContentEncoding = Encoding.UTF8;
                        context.Response.ContentType = ContentType.HTML;
                        Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                        Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        Resource.statusCode = context.Response.StatusCode.ToInteger();
                        Resource.statusText = "Nastala chyba pri vytváraní XML súboru výdajky !";
                        Resource.payload = context.Request.Payload;
                        context.Response.SendResponse("Nastala chyba pri vytváraní XML súboru výdajky !");
                    }
                    // Both outcomes of the manual branch end here, so the code that runs the
                    // external program is never reached in manual mode.
                    return context;
                }

                // The ini file is generated before the credentials are checked, so it is created
                // even when the reply will be 401.
                string iniPath = XmlHandler.GeneratePohodaIni();
                string user = sql.Get("PohodaUser")[0];
                string pass = sql.Get("PohodaPass")[0];

                // Both the user and the password must be non-empty. If either is missing, the
                // reply is 401 and no process is started.
                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass))
                {
                    try
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.CreateNoWindow = false;
                        startInfo.UseShellExecute = false;
                        // Forward slashes in the stored path become backslashes. For example,
                        // "C:/App/run.exe" becomes "C:\App\run.exe".
                        startInfo.FileName = sql.Get("PohodaPath")[0].Replace("/", "\\");
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        // Each value is wrapped in double quotes, so the argument line reads /XML
                        // "<user>" "<pass>" "<ini path>" and paths with spaces stay single
                        // arguments.
                        startInfo.Arguments = "/XML \"" + user + "\" \"" + pass + "\" \"" + iniPath + "\"";

                        using (Process exeProcess = Process.Start(startInfo))
                        {
                            // WaitForExit blocks this request until the external program ends. The
                            // import response is read only after that, when the program has
                            // finished writing it.
                            exeProcess.WaitForExit();
                        }

                        // Element 0 is compared with "error" to tell failure from success. On
                        // failure, element 1 is put into the exception message.
                        string[] response = XmlHandler.ReadPohodaImportResponse();
                        // A failed import is answered as an error; the catch below replies first and
                        // only then shows the message.
                        if (response[0].Equals("error"))
                        {
                            throw new Exception("Došlo k chybe pri importe výdajky !\nInfo:\n" + response[1]);
                        }

                        context.Response.StatusCode = HttpStatusCode.Created;
                        context.Response.ContentEncoding = Encoding.UTF8;
                        context.Response.ContentType = ContentType.HTML;
                        Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                        Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        Resource.statusCode = context.Response.StatusCode.ToInteger();
                        Resource.statusText = "OK";
                        Resource.payload = context.Request.Payload;
                        context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>OK</status>\n</response>");
                        return context;
                    }
                    catch (Exception ex)
                    {
                        // Any exception from starting the process, waiting for it or reading its
                        // result ends up here, including the one thrown above.
                        new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                        context.Response.StatusCode = HttpStatusCode.InternalServerError;
                        context.Response.ContentEncoding = Encoding.UTF8;
                        context.Response.ContentType = ContentType.HTML;
                        Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                        Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        Resource.statusCode = context.Response.StatusCode.ToInteger();
                        Resource.statusText = ex.Message;
                        Resource.payload = context.Request.Payload;
                        context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>ERROR</status>\n</response>");
                        // In developer mode the message box also shows the stack trace. Otherwise
                        // it shows only the message.
                        if(sql.Get("DeveloperMode")[1].Equals("true"))
                        {
                            MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        return context;
                    }
                }
                else
                {
                    context.Response.StatusCode = HttpStatusCode.Unauthorized;
                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = ContentType.HTML;
                    Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                    Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    Resource.statusCode = context.Response.StatusCode.ToInteger();
                    Resource.statusText = "V nastaveniach neboli zadané prístupové údaje do Pohody !";
                    Resource.payload = context.Request.Payload;
                    context.Response.SendResponse("V nastaveniach neboli zadané prístupové údaje do Pohody !");
                    return context;
                }
            }
            else
            {
                context.Response.StatusCode = HttpStatusCode.MethodNotAllowed;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.HTML;
                context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>DISABLED IN SETTINGS</status>\n<data>NOT ALLOWED</data>\n</response>");
                return context;
            }
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/get/stock/[stockID]")]
        public IHttpContext GetStockItem(IHttpContext context)
        {
            SQLDriver sql = new SQLDriver();
            // EnableStore gates this route in the same way EnableVydajka gates the export route.
            if (sql.Get("EnableStore")[1].Equals("true"))
            {
                if(string.IsNullOrEmpty(sql.Get("PohodaPath")[0]))
                {
                    context.Response.StatusCode = HttpStatusCode.FailedDependency;
                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = ContentType.HTML;
                    Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                    Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    Resource.statusCode = context.Response.StatusCode.ToInteger();
                    Resource.statusText = "V nastaveniach nebola zadaná cesta k programu Pohoda !";
                    Resource.payload = context.Request.Payload;
                    context.Response.SendResponse("V nastaveniach nebola zadaná cesta k programu Pohoda !");
                    return context;
                }

                if (!Directory.Exists(Program.terminalPath))
                {
                    Directory.CreateDirectory(Program.terminalPath);
                }

                // The value comes from the [stockID] segment of the route. For example, GET
                // /terminal/get/stock/42 gives "42".
                string stockID = context.Request.PathParameters["stockID"];
                // The request file built by RequestStoreExport is written to the same
                // Program.terminalRequestPath used by the export route, replacing what is there.
                XmlHandler.PutXmlDataToFile(Program.terminalRequestPath, XmlHandler.RequestStoreExport(stockID));

                string iniPath = XmlHandler.GeneratePohodaIni();
                string user = sql.Get("PohodaUser")[0];
                string pass = sql.Get("PohodaPass")[0];

                if (!string.IsNullOrEmpty(user) && !string.IsNullOrEmpty(pass))
                {
                    try
                    {
                        ProcessStartInfo startInfo = new ProcessStartInfo();
                        startInfo.CreateNoWindow = false;
                        startInfo.UseShellExecute = false;
                        startInfo.FileName = sql.Get("PohodaPath")[0].Replace("/", "\\");
                        startInfo.WindowStyle = ProcessWindowStyle.Hidden;
                        startInfo.Arguments = "/XML \"" + user + "\" \"" + pass + "\" \"" + iniPath + "\"";

                        using (Process exeProcess = Process.Start(startInfo))
                        {
                            exeProcess.WaitForExit();
                        }

                        // The export result is read and turned into JSON. A null or empty result
                        // is turned into an exception so that it gets the same logging and 500
                        // reply as other failures.
                        string response = JsonHandler.CreateJsonStore(XmlHandler.ReadStoreExport());
                        if (string.IsNullOrEmpty(response))
                        {
                            throw new Exception("Došlo k chybe pri exporte zásob alebo je export prázdny !");
                        }

                        context.Response.StatusCode = HttpStatusCode.Created;
                        context.Response.ContentEncoding = Encoding.UTF8;
                        // This is the only reply in this file with a JSON content type. All other
                        // replies are sent as HTML.
                        context.Response.ContentType = ContentType.JSON;
                        Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                        Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        Resource.statusCode = context.Response.StatusCode.ToInteger();
                        Resource.statusText = "OK";
                        context.Response.SendResponse(response);
                        return context;
                    }
                    catch (Exception ex)
                    {
                        new ProgramLog(ex.Message, ex.Source, ex.StackTrace, LogType.ErrorLog);
                        context.Response.StatusCode = HttpStatusCode.InternalServerError;
                        context.Response.ContentEncoding = Encoding.UTF8;
                        context.Response.ContentType = ContentType.HTML;
                        Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                        Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                        Resource.statusCode = context.Response.StatusCode.ToInteger();
                        Resource.statusText = ex.Message;
                        Resource.payload = context.Request.Payload;
                        context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>ERROR</status>\n</response>");
                        // MessageBox.Show waits until someone on the server closes it. Because the
                        // reply is already sent, the client does not wait on the dialog.
                        if (sql.Get("DeveloperMode")[1].Equals("true"))
                        {
                            MessageBox.Show(ex.Message + "\n" + ex.StackTrace, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        else
                        {
                            MessageBox.Show(ex.Message, "ERROR", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        }
                        return context;
                    }
                }
                else
                {
                    context.Response.StatusCode = HttpStatusCode.Unauthorized;
                    context.Response.ContentEncoding = Encoding.UTF8;
                    context.Response.ContentType = ContentType.HTML;
                    Resource.addr = context.Request.RemoteEndPoint.Address.ToString();
                    Resource.datetime = DateTime.Now.ToString("dd.MM.yyyy HH:mm:ss");
                    Resource.statusCode = context.Response.StatusCode.ToInteger();
                    Resource.statusText = "V nastaveniach neboli zadané prístupové údaje do Pohody !";
                    Resource.payload = context.Request.Payload;
                    context.Response.SendResponse("V nastaveniach neboli zadané prístupové údaje do Pohody !");
                    return context;
                }
            }
            else
            {
                context.Response.StatusCode = HttpStatusCode.MethodNotAllowed;
                context.Response.ContentEncoding = Encoding.UTF8;
                context.Response.ContentType = ContentType.HTML;
                context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>DISABLED IN SETTINGS</status>\n<data>NOT ALLOWED</data>\n</response>");
                return context;
            }
        }

        /// <summary>
        /// A GET on the POST-only path gets a 400 reply that tells the caller to use POST. It does
        /// not read settings.
        /// </summary>
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/post/receipts")]
        public IHttpContext WrongGetDataMethod(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BadRequest;
            context.Response.ContentType = ContentType.HTML;
            context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>ACTIVE</status>\n<data>USE POST METHOD FOR THIS CALL</data>\n</response>");
            return context;
        }

        /// <summary>
        /// The empty PathInfo matches the base path /terminal. The reply reports the resource as
        /// active, with status 400.
        /// </summary>
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "")]
        public IHttpContext GetStatus(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BadRequest;
            context.Response.ContentType = ContentType.HTML;
            context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL</server>\n<status>ACTIVE</status>\n</response>");
            return context;
        }

        /// <summary>
        /// A GET on the export path only reports that export is active. It does not read settings.
        /// </summary>
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/export/receipts")]
        public IHttpContext GetExportStatus(IHttpContext context)
        {
            context.Response.StatusCode = HttpStatusCode.BadRequest;
            context.Response.ContentType = ContentType.HTML;
            context.Response.SendResponse("<response>\n<server>EVLEVEX | TERMINAL EXPORT</server>\n<status>ACTIVE</status>\n</response>");
            return context;
        }
    }
}
