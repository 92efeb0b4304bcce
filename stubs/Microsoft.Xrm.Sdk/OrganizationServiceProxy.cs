// Stand-in for the SDK's OrganizationServiceProxy. It talks JSON over HTTP to the stand-in
// Organization Service in stubs/OrganizationService, not to a real Dynamics CRM server.
using System;
using System.Net.Http;
using System.ServiceModel.Description;
using System.Text;
using System.Text.Json;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Sdk.Client
{
    public class OrganizationServiceProxy : IOrganizationService, IDisposable
    {
        // Each proxy holds its own connection, as the real one holds its own channel, until Dispose.
        private readonly HttpClient _client = new HttpClient();
        private readonly Uri _uri;
        private readonly string _userName;
        private readonly string _password;

        public OrganizationServiceProxy(Uri uri, Uri homeRealmUri, ClientCredentials clientCredentials, ClientCredentials deviceCredentials)
        {
            // Reaches the service once, as the real proxy does when it reads the service's metadata.
            _client.Send(new HttpRequestMessage(HttpMethod.Get, uri)).EnsureSuccessStatusCode();
            _uri = uri;
            _userName = clientCredentials.UserName.UserName;
            _password = clientCredentials.UserName.Password;
        }

        /// <summary>
        /// Throws when the service refuses the user name and password or the call fails.
        /// </summary>
        public EntityCollection RetrieveMultiple(QueryExpression query)
        {
            string body = JsonSerializer.Serialize(new { UserName = _userName, Password = _password, Query = query });
            var request = new HttpRequestMessage(HttpMethod.Post, _uri) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
            var response = _client.Send(request).EnsureSuccessStatusCode();
            return JsonSerializer.Deserialize<EntityCollection>(response.Content.ReadAsStream());
        }

        public void Dispose()
        {
            _client.Dispose();
        }
    }
}
