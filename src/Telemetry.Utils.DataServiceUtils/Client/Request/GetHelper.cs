/*
 * Blocking HTTP GET helpers over one shared HttpClient. A failed connection, an exception or a
 * non-success status all come back as null.
 */
using System;
using System.Net.Http;
using System.Text;

namespace Telemetry.Utils.DataServiceUtils.Client.Request
{
    public static class GetHelper
    {
        private static readonly HttpClient _client = new HttpClient();

        public static string TryGetStringByHttp(string uri)
        {
            var bytes = TryGetByteArrayByHttp(uri);
            // Decodes as UTF-8 whatever charset the response declares.
            return bytes == null ? null : Encoding.UTF8.GetString(bytes);
        }

        // GET-запрос; null, если запрос не удался
        public static byte[] TryGetByteArrayByHttp(string uri)
        {
            try
            {
                // .Result blocks the calling thread until the response arrives. Network errors
                // surface as exceptions and end up in the catch.
                using (var response = _client.GetAsync(uri).Result)
                {
                    return response.IsSuccessStatusCode ? response.Content.ReadAsByteArrayAsync().Result : null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
