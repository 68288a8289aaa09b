/*
 * Posts a Nexo payment as JSON to the URL carried in the payment data and returns the HTTP
 * outcome. Basic credentials come from the first values that SQLDriver returns for NexoUser and
 * NexoPass. The response body is parsed only when the call succeeds.
 */
using eKasaRestServer.nexo;
using Newtonsoft.Json;
using RestSharp;
using System;

namespace eKasaRestServer
{
    class NexoHandler
    {
        public NexoPaymentResponse send(NexoPaymentData data)
        {
            string requestPayload = JsonConvert.SerializeObject(new NexoPayment(data));

            var restClient = new RestClient(data.Url);

            var request = new RestRequest(Method.POST);
            SQLDriver sql = new SQLDriver();
            // The header value follows the HTTP Basic scheme: "user:pass", UTF-8 encoded, then
            // Base64.
            request.AddHeader("Authorization", "Basic " + Base64Encode(sql.Get("NexoUser")[0] + ":" + sql.Get("NexoPass")[0]));
            request.AddHeader("Content-Type", "application/json; charset=utf-8");
            // The payload is already JSON text and goes out as the body unchanged.
            request.AddParameter("application/json; charset=utf-8", requestPayload, ParameterType.RequestBody);

            IRestResponse response = restClient.Execute(request);

            var nexoResponse = new NexoPaymentResponse()
            {
                StatusCode = response.StatusCode,
                IsSuccessful = response.IsSuccessful
            };

            System.Console.WriteLine(response.Content);
            // If the call fails, SaleToPOIResponse is left unset, so callers see only the status
            // code.
            if (nexoResponse.IsSuccessful)
            {
                nexoResponse.SaleToPOIResponse = JsonConvert.DeserializeObject<eKasaRestServer.NexoPaymentResponse>(response.Content).SaleToPOIResponse;
            }
            return nexoResponse;            
        }

        /// <summary>
        /// For example, "a:b" becomes bytes 61 3A 62, which encode to "YTpi".
        /// </summary>
        public static string Base64Encode(string plainText)
        {
            var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
            return System.Convert.ToBase64String(plainTextBytes);
        }
    }
}
