// Stand-in for the members of Microsoft's Dynamics CRM SDK that this library calls. The real
// SDK's proxy can't sign in on these machines; see OrganizationServiceProxy.cs.
using System.Collections.Generic;
using Microsoft.Xrm.Sdk.Query;

namespace Microsoft.Xrm.Sdk
{
    public interface IOrganizationService
    {
        EntityCollection RetrieveMultiple(QueryExpression query);
    }

    /// <summary>
    /// Unlike the SDK's Entity, which also carries LogicalName and Id, this stub holds only
    /// Attributes.
    /// </summary>
    public class Entity
    {
        public AttributeCollection Attributes { get; set; } = new AttributeCollection();
    }

    public class AttributeCollection : Dictionary<string, object>
    {
        public bool Contains(string key)
        {
            return ContainsKey(key);
        }
    }

    public class EntityCollection
    {
        public List<Entity> Entities { get; set; } = new List<Entity>();
        public int TotalRecordCount { get; set; }
        public bool MoreRecords { get; set; }
        public string PagingCookie { get; set; }
    }
}

namespace Microsoft.Xrm.Sdk.Query
{
    public class QueryExpression
    {
        public string EntityName { get; set; }
        public ColumnSet ColumnSet { get; set; }
        public PagingInfo PageInfo { get; set; }
    }

    public class PagingInfo
    {
        public int PageNumber { get; set; }
        public int Count { get; set; }
        public bool ReturnTotalRecordCount { get; set; }
        public string PagingCookie { get; set; }
    }

    public class ColumnSet
    {
        public List<string> Columns { get; set; } = new List<string>();

        public void AddColumns(params string[] columns)
        {
            Columns.AddRange(columns);
        }
    }
}
