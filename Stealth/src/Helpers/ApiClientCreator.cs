using System.Collections.Generic;
using System.Net.Http.Headers;
using ApiLib;
using MultyDomenHttpClient;
using Stealth.Models;

namespace Stealth.Helpers
{
    /// <summary>
    /// Create ApiClient
    /// </summary>
    class ApiClientCreator
    {
        /// <summary>
        /// Create public ApiClient
        /// </summary>
        /// <returns></returns>
        public static ApiClient CreatePublicApiClient()
        {
            // This HttpClient is the MultyDomenHttpClient type, not System.Net.Http. Each call
            // builds a new one with the primary endpoint listed before the alternate.
            HttpClient httpClient = new HttpClient(new List<string>() { Config.apiEndpoint, Config.altApiEndpoint }, Log.Write);
            return new ApiClient(httpClient);
        }
        /// <summary>
        /// Create authorized ApiClient
        /// </summary>
        /// <param name="garvevelToken"></param>
        /// <returns></returns>
        public static ApiClient CreateAuthorizedApiClient(string garvevelToken)
        {
            // The token is sent as a Bearer authorization header supplied at creation, so a
            // different token needs a new client.
            var header = new AuthenticationHeaderValue("Bearer", garvevelToken);
            HttpClient httpClient = new HttpClient(new List<string> { Config.apiEndpoint, Config.altApiEndpoint }, header, Log.Write);

            return new ApiClient(httpClient);
        }
    }
}
