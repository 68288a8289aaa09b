using Newtonsoft.Json;

namespace eKasaRestServer
{
    class JsonHandler
    {
        /// <summary>
        /// Returns the stock export as JSON, or an empty string when it is empty.
        /// </summary>
        public static string CreateJsonStore(StoreDataRoot data)
        {
            if (data == null || data.root == null || data.root.Length == 0)
            {
                return string.Empty;
            }

            return JsonConvert.SerializeObject(data);
        }
    }
}
