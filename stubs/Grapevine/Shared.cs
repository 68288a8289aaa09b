// Stand-in for the Grapevine REST server library (not served by the registry): the shared types
// the program uses. Status codes come in both spellings the callers use.
namespace Grapevine.Core.Shared
{
    /// <summary>
    /// Far fewer HTTP methods, content types and status codes exist here than in Grapevine, and any
    /// content type other than XML and JSON is sent as text/html.
    /// </summary>
    public enum HttpMethod
    {
        ALL,
        GET,
        POST
    }

    public enum ContentType
    {
        TEXT_XML,
        HTML,
        JSON
    }

    public enum HttpStatusCode
    {
        Ok = 200,
        Created = 201,
        CREATED = 201,
        BadRequest = 400,
        BAD_REQUEST = 400,
        Unauthorized = 401,
        NotFound = 404,
        NOT_FOUND = 404,
        MethodNotAllowed = 405,
        NOT_ACCEPTABLE = 406,
        FailedDependency = 424,
        InternalServerError = 500,
        INTERNAL_SERVER_ERROR = 500
    }

    public static class SharedExtensions
    {
        public static int ToInteger(this HttpStatusCode code)
        {
            return (int)code;
        }

        public static string ToValue(this ContentType type)
        {
            switch (type)
            {
                case ContentType.TEXT_XML: return "text/xml";
                case ContentType.JSON: return "application/json";
                default: return "text/html";
            }
        }
    }
}

namespace Grapevine.Core.Server.Attributes
{
    using System;
    using Grapevine.Core.Shared;

    [AttributeUsage(AttributeTargets.Class)]
    public class RestResourceAttribute : Attribute
    {
        public string BasePath { get; set; } = string.Empty;
    }

    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public class RestRouteAttribute : Attribute
    {
        public HttpMethod HttpMethod { get; set; } = HttpMethod.ALL;

        public string PathInfo { get; set; } = string.Empty;
    }
}

namespace Grapevine.Core.Interfaces.Server
{
    using System.Collections.Generic;
    using System.Net;
    using System.Text;
    using Grapevine.Core.Shared;

    public interface IHttpContext
    {
        IHttpRequest Request { get; }

        IHttpResponse Response { get; }
    }

    public interface IHttpRequest
    {
        string Payload { get; }

        IPEndPoint RemoteEndPoint { get; }

        Dictionary<string, string> PathParameters { get; }
    }

    public interface IHttpResponse
    {
        Grapevine.Core.Shared.HttpStatusCode StatusCode { get; set; }

        Encoding ContentEncoding { get; set; }

        ContentType ContentType { get; set; }

        bool ResponseSent { get; }

        void SendResponse(string response);
    }
}
