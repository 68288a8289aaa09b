// Stand-in for the Grapevine REST server library (not served by the registry): a server on
// HttpListener. Routes are the public methods marked [RestRoute] in classes marked [RestResource]
// of the loaded assemblies; BasePath + PathInfo is matched segment by segment, and a segment
// written as [name] is a path parameter. Requests are handled one at a time; Stop waits for the
// one in hand.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using Grapevine.Core.Interfaces.Server;
using Grapevine.Core.Server.Attributes;
using Grapevine.Core.Shared;
using HttpStatusCode = Grapevine.Core.Shared.HttpStatusCode;

namespace Grapevine.Core.Server
{
    public class RestServer : IDisposable
    {
        private HttpListener listener;
        private Thread thread;
        private List<Route> routes;

        public string Host { get; set; } = "localhost";

        public string Port { get; set; } = "1234";

        public bool UseHttps { get; set; }

        internal bool LogRequests { get; set; }

        public RestServer Start()
        {
            routes = Route.Scan();
            listener = new HttpListener();
            listener.Prefixes.Add((UseHttps ? "https://" : "http://") + Host + ":" + Port + "/");
            listener.Start();
            thread = new Thread(Listen) { IsBackground = true, Name = "Grapevine" };
            thread.Start();
            return this;
        }

        public void Stop()
        {
            if (listener != null)
            {
                listener.Close();
                listener = null;
            }
            // A route may go on working after it has answered; it is let finish.
            if (thread != null && thread != Thread.CurrentThread)
                thread.Join();
        }

        public void ThreadSafeStop()
        {
            lock (this)
            {
                Stop();
            }
        }

        public void Dispose()
        {
            ThreadSafeStop();
        }

        private void Listen()
        {
            HttpListener current = listener;
            while (current != null && current.IsListening)
            {
                HttpListenerContext raw;
                try
                {
                    raw = current.GetContext();
                }
                catch (Exception)
                {
                    return;
                }

                Handle(raw);
            }
        }

        internal void Handle(HttpListenerContext raw)
        {
            HttpContext context = new HttpContext(raw);
            if (LogRequests)
                Console.WriteLine("{0} {1} {2}", DateTime.Now.ToString("s"), raw.Request.HttpMethod, raw.Request.Url.AbsolutePath);

            try
            {
                foreach (Route route in routes)
                {
                    Dictionary<string, string> parameters = route.Match(raw.Request.HttpMethod, raw.Request.Url.AbsolutePath);
                    if (parameters == null)
                        continue;

                    context.request.PathParameters = parameters;
                    route.Invoke(context);
                    if (context.Response.ResponseSent)
                        return;
                }

                if (!context.matched)
                {
                    context.Response.StatusCode = HttpStatusCode.NotFound;
                    context.Response.SendResponse("Route Not Found for " + raw.Request.HttpMethod + " " + raw.Request.Url.AbsolutePath);
                }
            }
            catch (Exception ex)
            {
                if (!context.Response.ResponseSent)
                {
                    context.Response.StatusCode = HttpStatusCode.InternalServerError;
                    context.Response.SendResponse((ex.InnerException ?? ex).Message);
                }
            }
            finally
            {
                // A route that sets a status without a body still answers with that status.
                if (!context.Response.ResponseSent)
                    context.Response.SendResponse(string.Empty);
            }
        }
    }

    internal class Route
    {
        private Type type;
        private MethodInfo method;
        private HttpMethod httpMethod;
        private string[] segments;

        internal static List<Route> Scan()
        {
            List<Route> routes = new List<Route>();
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                foreach (Type type in types)
                {
                    RestResourceAttribute resource = type.GetCustomAttribute<RestResourceAttribute>();
                    if (resource == null)
                        continue;

                    foreach (MethodInfo method in type.GetMethods(BindingFlags.Public | BindingFlags.Instance))
                    {
                        foreach (RestRouteAttribute attr in method.GetCustomAttributes<RestRouteAttribute>())
                        {
                            routes.Add(new Route
                            {
                                type = type,
                                method = method,
                                httpMethod = attr.HttpMethod,
                                segments = Split(resource.BasePath + attr.PathInfo)
                            });
                        }
                    }
                }
            }
            return routes;
        }

        private static string[] Split(string path)
        {
            return path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);
        }

        internal Dictionary<string, string> Match(string verb, string path)
        {
            // Routes match only segment by segment, with [name] parameters. A PathInfo written as
            // a regular expression, which Grapevine accepts when it begins with ^, is taken
            // literally in this stub and never matches a real path.
            if (httpMethod != HttpMethod.ALL && !httpMethod.ToString().Equals(verb, StringComparison.OrdinalIgnoreCase))
                return null;

            string[] parts = Split(path);
            if (parts.Length != segments.Length)
                return null;

            Dictionary<string, string> parameters = new Dictionary<string, string>();
            for (int i = 0; i < parts.Length; i++)
            {
                string part = Uri.UnescapeDataString(parts[i]);
                if (segments[i].StartsWith("[") && segments[i].EndsWith("]"))
                    parameters[segments[i].Substring(1, segments[i].Length - 2)] = part;
                else if (!segments[i].Equals(part, StringComparison.OrdinalIgnoreCase))
                    return null;
            }
            return parameters;
        }

        internal void Invoke(HttpContext context)
        {
            context.matched = true;
            object instance = Activator.CreateInstance(type, true);
            try
            {
                method.Invoke(instance, new object[] { context });
            }
            catch (TargetInvocationException ex)
            {
                throw ex.InnerException;
            }
        }
    }

    internal class HttpContext : IHttpContext
    {
        internal readonly HttpRequest request;
        internal bool matched;

        public HttpContext(HttpListenerContext raw)
        {
            request = new HttpRequest(raw.Request);
            Response = new HttpResponse(raw.Response);
        }

        public IHttpRequest Request
        {
            get { return request; }
        }

        public IHttpResponse Response { get; private set; }
    }

    internal class HttpRequest : IHttpRequest
    {
        private readonly HttpListenerRequest raw;
        private string payload;

        public HttpRequest(HttpListenerRequest raw)
        {
            this.raw = raw;
        }

        public string Payload
        {
            get
            {
                if (payload == null)
                {
                    using (StreamReader reader = new StreamReader(raw.InputStream, raw.ContentEncoding ?? Encoding.UTF8))
                        payload = reader.ReadToEnd();
                }
                return payload;
            }
        }

        public IPEndPoint RemoteEndPoint
        {
            get { return raw.RemoteEndPoint; }
        }

        public Dictionary<string, string> PathParameters { get; set; }
    }

    internal class HttpResponse : IHttpResponse
    {
        private readonly HttpListenerResponse raw;

        public HttpResponse(HttpListenerResponse raw)
        {
            this.raw = raw;
            StatusCode = HttpStatusCode.Ok;
            ContentEncoding = Encoding.UTF8;
            ContentType = ContentType.HTML;
        }

        public HttpStatusCode StatusCode { get; set; }

        public Encoding ContentEncoding { get; set; }

        public ContentType ContentType { get; set; }

        public bool ResponseSent { get; private set; }

        /// <summary>
        /// This stub has only the string form; Grapevine also sends a byte array body.
        /// </summary>
        public void SendResponse(string response)
        {
            if (ResponseSent)
                return;

            ResponseSent = true;
            byte[] body = ContentEncoding.GetBytes(response ?? string.Empty);
            raw.StatusCode = (int)StatusCode;
            raw.ContentType = ContentType.ToValue() + "; charset=" + ContentEncoding.WebName;
            raw.ContentLength64 = body.Length;
            raw.OutputStream.Write(body, 0, body.Length);
            raw.OutputStream.Close();
        }
    }
}

namespace Grapevine.Core.Log
{
    using Grapevine.Core.Server;

    public static class LoggingExtensions
    {
        /// <summary>
        /// Writes one line per request to the console.
        /// </summary>
        public static RestServer LogToConsole(this RestServer server)
        {
            server.LogRequests = true;
            return server;
        }
    }
}
