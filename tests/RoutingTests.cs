/*
 * Checks that a GET on the receipts route reaches the program's resource, which answers 404 with a
 * USE POST METHOD body.
 */
using System.Net;
using Grapevine.Core.Server;
using Xunit;

namespace Tests
{
    public class RoutingTests
    {
        [Fact]
        public void GetOnReceiptsIsRoutedToTheResource()
        {
            // Referencing Resource ensures its assembly is loaded before server.Start.
            typeof(eKasaRestServer.Resource).ToString();
            using (RestServer server = new RestServer { Host = "127.0.0.1", Port = eKasaRestServer.Program.PORT.ToString() })
            {
                server.Start();
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + eKasaRestServer.Program.PORT + "/ekasa/v1/receipts");

                // HttpWebRequest throws a WebException for a 404; its Response still holds the
                // status and the body.
                WebException ex = Assert.Throws<WebException>(() => request.GetResponse());
                HttpWebResponse response = (HttpWebResponse)ex.Response;

                Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
                Assert.Contains("<data>USE POST METHOD</data>", new System.IO.StreamReader(response.GetResponseStream()).ReadToEnd());
            }
        }
    }
}
