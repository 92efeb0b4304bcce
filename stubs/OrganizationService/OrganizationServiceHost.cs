// Stand-in for the Dynamics CRM Organization Service. It serves the users and records of a JSON
// data file over HTTP on a loopback prefix, for the stand-in OrganizationServiceProxy.
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Query;

namespace OrganizationService
{
    public static class OrganizationServiceHost
    {
        /// <summary>
        /// Serves DataFile on Prefix until the returned listener is stopped. A plain request gets
        /// an empty answer, a query from an unknown user name and password gets 401.
        /// </summary>
        public static HttpListener Start(string DataFile, string Prefix)
        {
            var organization = JsonSerializer.Deserialize<Organization>(File.ReadAllText(DataFile), new JsonSerializerOptions(JsonSerializerDefaults.Web));
            var listener = new HttpListener();
            listener.Prefixes.Add(Prefix);
            listener.Start();

            // GetContext throws once the listener is stopped, which ends the loop.
            Task.Run(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    if (context.Request.HttpMethod == "POST")
                    {
                        var request = JsonSerializer.Deserialize<Request>(context.Request.InputStream);
                        if (organization.Users.TryGetValue(request.UserName ?? "", out var password) && password == request.Password)
                            JsonSerializer.Serialize(context.Response.OutputStream, Retrieve(organization, request.Query));
                        else
                            context.Response.StatusCode = 401;
                    }
                    context.Response.Close();
                }
            });

            return listener;
        }

        /// <summary>
        /// Gives the page of the entity's records that PageNumber and Count select, in the file's
        /// order, each with only the requested columns that it holds.
        /// </summary>
        private static EntityCollection Retrieve(Organization organization, QueryExpression query)
        {
            var records = organization.Records.GetValueOrDefault(query.EntityName) ?? new List<Dictionary<string, string>>();
            var paging = query.PageInfo;
            int skip = (paging.PageNumber - 1) * paging.Count;
            var result = new EntityCollection
            {
                MoreRecords = records.Count > skip + paging.Count,
                TotalRecordCount = paging.ReturnTotalRecordCount ? records.Count : -1,
                PagingCookie = paging.PageNumber.ToString()
            };

            foreach (var record in records.Skip(skip).Take(paging.Count))
            {
                var entity = new Entity();
                foreach (var column in query.ColumnSet.Columns.Where(record.ContainsKey))
                    entity.Attributes[column] = record[column];
                result.Entities.Add(entity);
            }

            return result;
        }

        private class Organization
        {
            public Dictionary<string, string> Users { get; set; }
            public Dictionary<string, List<Dictionary<string, string>>> Records { get; set; }
        }

        private class Request
        {
            public string UserName { get; set; }
            public string Password { get; set; }
            public QueryExpression Query { get; set; }
        }
    }
}
