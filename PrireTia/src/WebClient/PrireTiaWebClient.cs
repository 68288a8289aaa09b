/*
 * Sends eKasa data messages as SOAP over HTTP POST and folds every outcome into a response object.
 * SendMessage builds the XML with a MessageCreator holding the key store, picks the production or
 * test URL, lets the EKASA_URL environment variable override it, and calls sendSoapData.
 * sendSoapData reports network and HTTP errors as fields, not exceptions, and SendMessage catches
 * everything else, so callers read ErrorType and Message instead of catching.
 */
using System;
using System.Text;
using System.Net;
using System.IO;
using PrireTia.CHDU;
using System.Diagnostics;
using Microsoft.Win32;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace PrireTia.WebClient
{
    /// <summary>
    /// Klient na webové služby eKasa
    /// </summary>
    public class PrireTiaWebClient
    {
        private PrireTiaKeyStore _keyStore;

        #region Konstruktory

        /// <summary>
        /// Konštruktor klienta webovej služby
        /// </summary>
        /// <param name="keyStore">Aktuálne platné Verejné kľúče čipu (máximálne 3)</param>
        public PrireTiaWebClient(PrireTiaKeyStore keyStore)
        {
            _keyStore = keyStore;
        }

        #endregion

        #region static methods of PrireTiaWebClient

        public static void SetProfile(object o)
        {
           
        }

        /// <summary>
        /// Posts UTF-8 SOAP text to url; on success it returns the body with StateCode 0, Message
        /// OK and ErrorType left at 0.
        /// </summary>
        private static EKasaSoapResponse sendSoapData(string url, string data, int timeout)
        {
            EKasaSoapResponse response = new EKasaSoapResponse();

            WebRequest request = WebRequest.Create(url);
            // WebRequest.Create returns an HttpWebRequest only for http and https URLs; any other
            // scheme throws InvalidCastException here, before the try.
            HttpWebRequest xmlrequest = (HttpWebRequest)request;

            // Timeout is in milliseconds: the argument wins when positive, then the global
            // setting, and when both are zero or less the HttpWebRequest default of 100 seconds
            // applies; timeout 0 with a setting of 5000 gives 5000.
            if (timeout > 0)
                xmlrequest.Timeout = timeout;
            else if (PrireTia.Settings.FsServiceTimeout > 0)
                xmlrequest.Timeout = PrireTia.Settings.FsServiceTimeout;

            Stopwatch stopwatch = new Stopwatch();

            // This is a process-wide setting, so it also applies to later requests the process
            // makes through ServicePointManager.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            
            xmlrequest.ContentType = "application/soap+xml; charset=utf-8";
            xmlrequest.Accept = "application/soap+xml";
            xmlrequest.Headers.Add("Cache-Control: no-cache");
            xmlrequest.Method = "POST";

            HttpWebResponse xmlresponse = null;
            try
            {
                byte[] inputbytes = Encoding.UTF8.GetBytes(data);
                using (Stream stream = xmlrequest.GetRequestStream())
                {
                    stream.Write(inputbytes, 0, inputbytes.Length);
                }
                stopwatch.Start();
                xmlresponse = (HttpWebResponse)xmlrequest.GetResponse();
                stopwatch.Stop();

                response.ResponseData = new StreamReader(xmlresponse.GetResponseStream()).ReadToEnd();
                response.StateCode = 0;
                response.Message = "OK";
                xmlresponse.Close();
            }
            catch (Exception ex)
            {
                // Any WebException is reported rather than thrown: ErrorType Network with the
                // exception message, and with no HTTP response, as on a timeout, StateCode stays 0
                // and there is no body.
                if (ex is WebException)
                {
                    response.ErrorType = (int)PrireTiaErrorCode.WebClient.Network;
                    response.Message = ex.Message;

                    WebException exception = (WebException)ex;
                    if (exception.Status == WebExceptionStatus.ProtocolError)
                    {
                        HttpWebResponse webResponse = exception.Response as HttpWebResponse;
                        if (webResponse != null)
                        {
                            // HTTP 400 is read as an error returned by the service; other statuses
                            // keep ErrorType Network.
                            if (webResponse.StatusCode == HttpStatusCode.BadRequest)
                                response.ErrorType = (int)PrireTiaErrorCode.WebClient.FSReturnedError;

                            // The HTTP status is stored negated, so 400 becomes -400 and 503
                            // becomes -503.
                            response.StateCode = -(int)webResponse.StatusCode;
                        }
                        if (string.IsNullOrEmpty(response.ResponseData)) //cez toto hreším na 400 a potom na 50x pravdepodobne
                        {
                            try
                            {
                                // The error body is kept so SendMessage can still parse it; a
                                // failure to read it is ignored.
                                response.ResponseData = new StreamReader(webResponse.GetResponseStream()).ReadToEnd();
                            }
                            catch (Exception) { }
                        }
                        webResponse?.Close();
                    }
                }
                else
                    throw new PrireTiaWebClientException(PrireTiaErrorCode.WebClient.OtherBySendingSoap, ex.Message, ex);
            }
            finally
            {
                xmlresponse?.Close();
            }
            return response;
        }

        #endregion

        #region internal methods of PrireTiaWebClient

        /// <summary>
        /// Never throws; from the SOAP result it copies only Message, ErrorType and the parsed
        /// body, not StateCode.
        /// </summary>
        internal PrireTiaWebClientResponse SendMessage(DataMessage message, PrireTiaWebClientSendMode mode, int timeout)
        {
            PrireTiaWebClientResponse response = new PrireTiaWebClientResponse();
          
            try
            {
                MessageCreator creator = new MessageCreator();
                creator.setKeyStore(_keyStore);

                string xmldata = creator.createXml(message);
                
                // Filled before the mode check, so even a failed call returns the built request
                // body.
                response.RequestMessage = creator.body;

                if (mode == PrireTiaWebClientSendMode.NotSet)
                    throw new Exception("PrireTiaWebClientSendMode not set");

                string url = MessageConstants.EKASA_URL;
                if (mode == PrireTiaWebClientSendMode.Test)
                   url = MessageConstants.EKASA_URL_TEST;
                // The environment variable EKASA_URL points the client at another service.
                url = Environment.GetEnvironmentVariable("EKASA_URL") ?? url;

                EKasaSoapResponse soapResponse = sendSoapData(url, xmldata, timeout);

                // A body is parsed even after an HTTP error, so a 400 reply still yields a
                // ResponseMessage; a parse failure jumps to the catch and skips the two
                // assignments below.
                if(!string.IsNullOrEmpty(soapResponse.ResponseData))
                    response.ResponseMessage = new ResponseMessage(soapResponse.ResponseData);
                
                response.Message = soapResponse.Message;
                response.ErrorType = soapResponse.ErrorType;

            }
            catch(Exception ex)
            {
                // A PrireTiaWebClientException keeps its own ErrorType; any other exception, such
                // as InvalidCastException for a non-HTTP URL or a NotSet mode, becomes Other.
                if (ex is PrireTiaWebClientException)
                {
                    PrireTiaWebClientException wrex = (PrireTiaWebClientException)ex;
                    response.ErrorType = wrex.ErrorType;
                    response.Message = wrex.Message;                                       
                }
                else
                {
                    response.ErrorType = (int)PrireTiaErrorCode.WebClient.Other;
                    response.Message = ex.Message;
                }

                return response;
            }
            return response;
        }
        #endregion
        
        #region Private Classes

        public class EKasaSoapResponse
        {
            public int ErrorType { get; set; }
            public int StateCode { get; set; }
            public string Message { get; set; }
            public string ResponseData { get; set; }
        }

        #endregion
    }
}
