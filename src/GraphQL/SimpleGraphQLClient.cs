/*
 * Sends a GraphQL query and its variables as a JSON POST to the root of the given URL and returns
 * the response body parsed as a JObject.
 */
using Newtonsoft.Json.Linq;
using RestSharp;
using System.Collections.Generic;

namespace SMLoggerFree.GraphQL
{
    class SimpleGraphQLClient
    {
        private RestClient _client;

        public SimpleGraphQLClient(string GraphQLApiUrl)
        {
            // The constructor also sets the security protocol for the whole process, which affects
            // every later HTTP connection, not just this client.
            this._client = new RestClient(GraphQLApiUrl);
            // for TLS1.2
            System.Net.ServicePointManager.SecurityProtocol = System.Net.SecurityProtocolType.Tls | System.Net.SecurityProtocolType.Tls11 | System.Net.SecurityProtocolType.Tls12;
        }

        public dynamic Execute(string query, dynamic variables, Dictionary<string, string> additionalHeaders = null, int timeout = 0)
        {
            var request = new RestRequest("/", Method.POST);
            request.Timeout = timeout;

            if (additionalHeaders != null && additionalHeaders.Count > 0)
            {
                foreach (var header in additionalHeaders)
                {
                    request.AddHeader(header.Key, header.Value);
                }
            }

            request.AddJsonBody(new { query = query, variables = (object)variables });

            // Parsing throws when the body is empty or not JSON; sendRequest catches this.
            return JObject.Parse(this._client.Execute(request).Content);
        }
    }


}
