/*
 * Connects to a Dynamics CRM organization service and reads account, contact and lead records into
 * rows of quoted comma-separated text. EnterCredentials must succeed first, because every query
 * goes through the proxy it stores in _service. getRecords drives a read. It totals all three
 * entity types for progress, emits a header row (and, if asked, a map row), then pages through
 * accounts, contacts and leads in that order until the requested number is reached. Each entity is
 * flattened into an 18-column DynamicsCRMSExportRecord before it becomes text, and log and
 * progress leave through the two events.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace DynamicsCRMDatasourceDll
{
    /// <summary>
    /// One instance owns at most one service proxy. Dispose releases it, and EnterCredentials can
    /// be called again to reconnect.
    /// </summary>
    class DynamicsCRMSdkInstance : IDisposable
    {
        public event ProgressEventHandler OnProgress;
        public event LogEventHandler OnLog;

        IOrganizationService _service;

        /// <summary>
        /// Sum over all three entity types. It is set at the start of each getRecords call and sent
        /// as the second argument of every progress event.
        /// </summary>
        private int _totalRecords;

        /// <summary>
        /// Builds a username/password proxy for the given URL. An empty or malformed URL makes the
        /// Uri constructor throw; that exception is logged and returned as false.
        /// </summary>
        public bool EnterCredentials(string Username, string Password, string DynamicsCRMOrganisationServiceUrl)
        {
            bool result = false;
            try
            {
                // The password is left out of this log line.
                FireLog("Username: " + Username + ", DynamicsCRMOrganisationServiceUrl: " + DynamicsCRMOrganisationServiceUrl);

                Uri serviceUri = new Uri(DynamicsCRMOrganisationServiceUrl);
                ClientCredentials credentials = new ClientCredentials();
                credentials.UserName.UserName = Username;
                credentials.UserName.Password = Password;

                var organizationService = new OrganizationServiceProxy(serviceUri, null, credentials, null);

                if (organizationService != null)
                {
                    // Releases any proxy from an earlier call before the new one takes its place.
                    Dispose();
                    _service = organizationService;
                    FireLog("OrganizationService initiated");
                    result = true;
                }
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                result = false;
            }

            return result;
        }

        /// <summary>
        /// Releases the service proxy and its channel.
        /// </summary>
        public void Dispose()
        {
            (_service as IDisposable)?.Dispose();
            _service = null;
        }

        /// <summary>
        /// One entry per output column, 18 in all, matching the 18 properties of
        /// DynamicsCRMSExportRecord. getFieldMap emits it as the second row when a map is
        /// requested.
        /// </summary>
        const string _fnFieldMap = "C,C,C,S,S,S,S,S,S,S,S,S,S,S,S,S,S,C";

        /// <summary>
        /// Returns the header row followed by one row per record, with no map row. At most Count
        /// records are read, 1000 per page. Any exception from the service is logged and turned
        /// into null.
        /// </summary>
        public List<string> GetRecordsList(int Count)
        {
            List<string> result;
            try
            {
                result = getRecords(Count, 1000, false);
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            return result;
        }

        /// <summary>
        /// Keeps the column order Id, Name, Info, Phone1 to Phone14, Entity, which the header and
        /// map rows must match.
        /// </summary>
        private List<string> dynamicsCrmExportRecordsToString(List<DynamicsCRMSExportRecord> records)
        {
            List<string> list = new List<string>();

            foreach (var record in records)
            {
                var s = new List<string>();

                s.Add(record.Id);
                s.Add(record.Name);
                s.Add(record.Info);
                s.Add(record.Phone1);
                s.Add(record.Phone2);
                s.Add(record.Phone3);
                s.Add(record.Phone4);
                s.Add(record.Phone5);
                s.Add(record.Phone6);
                s.Add(record.Phone7);
                s.Add(record.Phone8);
                s.Add(record.Phone9);
                s.Add(record.Phone10);
                s.Add(record.Phone11);
                s.Add(record.Phone12);
                s.Add(record.Phone13);
                s.Add(record.Phone14);
                s.Add(record.Entity);

                list.Add(listToCommaText(s));
            }

            return list;
        }

        /// <summary>
        /// Reads 50 records per page and includes the map row. Any exception is logged and yields
        /// null.
        /// </summary>
        public string GetCommaTextRecords(int Count)
        {
            List<string> lst;
            try
            {
                lst = getRecords(Count, 50, true);
            }
            catch (Exception ex)
            {
                FireLog(ex.Message);
                return null;
            }

            // Quotes the already-quoted rows a second time and joins them with commas, so the
            // result is a single line. For example, the row "1","A" appears inside it as
            // """1"",""A""".
            return listToCommaText(lst);
        }

        /// <summary>
        /// Header names are the record's property names read by reflection, so renaming a property
        /// changes the header text.
        /// </summary>
        private string getFieldLabels()
        {
            List<string> lst = new List<string>();
            foreach (var propertyInfo in typeof(DynamicsCRMSExportRecord).GetProperties())
            {
                lst.Add(propertyInfo.Name);
            }

            return listToCommaText(lst);
        }

        private string getFieldMap()
        {
            List<string> lst = new List<string>();
            foreach(var f in _fnFieldMap.Split(','))
            {
                lst.Add(f);
            }

            return listToCommaText(lst);
        }

        /// <summary>
        /// The count from each entity carries into the next, so Requested caps the total across all
        /// types. With Requested 50 and 30 accounts, contacts start at 30 and stop at 50, and no
        /// leads are read. With Requested 0, the first account (if any) is still returned, because
        /// the limit is tested only after each record is added.
        /// </summary>
        private List<string> getRecords(int Requested, int PageSize, bool IncludeMap)
        {
            List<string> lst = new List<string>();

            // Recomputed on every call, which costs three extra queries before any records are
            // read.
            _totalRecords = TotalEntitiesCount();
            FireLog("Total records: " + _totalRecords);

            lst.Add(getFieldLabels());

            if (IncludeMap) lst.Add(getFieldMap());

            int count = 0;
            var accountRecords = getEntityRecords(EntityName.account, count, Requested, PageSize, IncludeMap);
            lst.AddRange(dynamicsCrmExportRecordsToString(accountRecords));
            count += accountRecords.Count;
            if (count < Requested)
            {
                var contactRecords = getEntityRecords(EntityName.contact, count, Requested, PageSize, IncludeMap);
                lst.AddRange(dynamicsCrmExportRecordsToString(contactRecords));
                count += contactRecords.Count;
                if (count < Requested)
                {
                    var leadRecords = getEntityRecords(EntityName.lead, count, Requested, PageSize, IncludeMap);
                    lst.AddRange(dynamicsCrmExportRecordsToString(leadRecords));
                }
            }

            return lst;
        }

        /// <summary>
        /// Asks for one record per entity type with ReturnTotalRecordCount set and keeps only each
        /// result's TotalRecordCount.
        /// </summary>
        private int TotalEntitiesCount()
        {
            var q = CreatePagedQueryExpression(EntityName.account, 1);
            EntityCollection results = _service.RetrieveMultiple(q);
            int total = results.TotalRecordCount;

            q = CreatePagedQueryExpression(EntityName.contact, 1);
            results = _service.RetrieveMultiple(q);
            total += results.TotalRecordCount;

            q = CreatePagedQueryExpression(EntityName.lead, 1);
            results = _service.RetrieveMultiple(q);
            total += results.TotalRecordCount;

            return total;
        }

        /// <summary>
        /// getEntityRecords reads accounts and leads by index into these arrays. Reordering entries
        /// therefore changes which attribute lands in which column; contacts are read by literal
        /// names instead.
        /// </summary>
        readonly string[] accountColumns = { "accountid", "accountnumber", "name", "address1_fax", "address1_telephone1", "address1_telephone2", "address1_telephone3",
                                           "address2_fax", "address2_telephone1", "address2_telephone2", "address2_telephone3", "telephone1", "telephone2", "telephone3", "fax"};

        readonly string[] contactColumns = { "contactid", "fullname", "address1_fax", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_fax",
                                           "address2_telephone1", "address2_telephone2", "address2_telephone3", "assistantphone", "mobilephone", "telephone1", "telephone2", "telephone3", "fax"};

        readonly string[] leadColumns = { "leadid", "fullname", "address1_fax", "address1_telephone1", "address1_telephone2", "address1_telephone3", "address2_fax",
                                         "address2_telephone1", "address2_telephone2", "address2_telephone3", "mobilephone", "telephone1", "telephone2", "telephone3", "fax"};

        /// <summary>
        /// Builds a first-page query that carries the entity's column list. The caller advances
        /// PageNumber and PagingCookie for later pages. The entity's logical name is the enum
        /// member's text.
        /// </summary>
        private QueryExpression CreatePagedQueryExpression(EntityName Entity, int InstancePerPage)
        {
            QueryExpression q = new QueryExpression();
            q.PageInfo = new PagingInfo();
            q.PageInfo.PageNumber = 1;
            q.PageInfo.Count = InstancePerPage;
            q.PageInfo.ReturnTotalRecordCount = true;
            q.EntityName = Entity.ToString();

            q.ColumnSet = new ColumnSet();
            switch (Entity)
            {
                case EntityName.account: q.ColumnSet.AddColumns(accountColumns); break;
                case EntityName.contact: q.ColumnSet.AddColumns(contactColumns); break;
                case EntityName.lead: q.ColumnSet.AddColumns(leadColumns); break;
            }

            return q;
        }

        /// <summary>
        /// Flat row shape shared by all three entity types. A property left unset stays null and is
        /// written as an empty quoted field.
        /// </summary>
        public class DynamicsCRMSExportRecord
        {
            public string Id { get; set; }
            public string Name { get; set; }
            public string Info { get; set; }
            public string Phone1 { get; set; }
            public string Phone2 { get; set; }
            public string Phone3 { get; set; }
            public string Phone4 { get; set; }
            public string Phone5 { get; set; }
            public string Phone6 { get; set; }
            public string Phone7 { get; set; }
            public string Phone8 { get; set; }
            public string Phone9 { get; set; }
            public string Phone10 { get; set; }
            public string Phone11 { get; set; }
            public string Phone12 { get; set; }
            public string Phone13 { get; set; }
            public string Phone14 { get; set; }
            public string Entity { get; set; }
        }

        /// <summary>
        /// Member names are used verbatim as the queried entity's logical name and as the Entity
        /// column, so renaming one changes what is queried.
        /// </summary>
        private enum EntityName
        {
            account,
            contact,
            lead
        }

        /// <summary>
        /// Count is the number already gathered by earlier entities and grows by one per record.
        /// Progress indexes therefore run on across entity types, and reading stops once Count
        /// reaches Requested. Pages are fetched until the service reports no more records or that
        /// limit is hit.
        /// </summary>
        private List<DynamicsCRMSExportRecord> getEntityRecords(EntityName Entity, int Count, int Requested, int PageSize, bool IncludeMap)
        {
            List<DynamicsCRMSExportRecord> result = new List<DynamicsCRMSExportRecord>();
            QueryExpression q = CreatePagedQueryExpression(Entity, PageSize);
            EntityCollection results = new EntityCollection();

            FireLog("Start EntityCollection loop");
            while (true)
            {
                results = _service.RetrieveMultiple(q);
                if (results.Entities != null)
                {
                    FireLog("PageNumber=" + q.PageInfo.PageNumber + ", PageSize=" + q.PageInfo.Count + ", PageEntitiesCount=" + results.Entities.Count + ", TotalRecordCount=" + results.TotalRecordCount);
                    foreach (var et in results.Entities)
                    {
                        var item = new DynamicsCRMSExportRecord();
                        switch (Entity)
                        {
                            // Name comes from name and Info from accountnumber. The twelve phone
                            // and fax columns fill Phone1 to Phone12, leaving Phone13 and Phone14
                            // empty.
                            case EntityName.account:
                                item.Id = entityAttributeAsString(et, accountColumns[0]);
                                item.Name = entityAttributeAsString(et, accountColumns[2]); // Name of the Account.
                                item.Info = entityAttributeAsString(et, accountColumns[1]);
                                item.Phone1 = entityAttributeAsString(et, accountColumns[3]);
                                item.Phone2 = entityAttributeAsString(et, accountColumns[4]);
                                item.Phone3 = entityAttributeAsString(et, accountColumns[5]);
                                item.Phone4 = entityAttributeAsString(et, accountColumns[6]);
                                item.Phone5 = entityAttributeAsString(et, accountColumns[7]);
                                item.Phone6 = entityAttributeAsString(et, accountColumns[8]);
                                item.Phone7 = entityAttributeAsString(et, accountColumns[9]);
                                item.Phone8 = entityAttributeAsString(et, accountColumns[10]);
                                item.Phone9 = entityAttributeAsString(et, accountColumns[11]);
                                item.Phone10 = entityAttributeAsString(et, accountColumns[12]);
                                item.Phone11 = entityAttributeAsString(et, accountColumns[13]);
                                item.Phone12 = entityAttributeAsString(et, accountColumns[14]);
                                item.Entity = Entity.ToString();
                                break;
                            // Contacts have no Info value. Their fourteen phone and fax attributes
                            // fill Phone1 to Phone14.
                            case EntityName.contact:
                                item.Id = entityAttributeAsString(et, "contactid");
                                item.Name = entityAttributeAsString(et, "fullname");
                                item.Phone1 = entityAttributeAsString(et, "address1_fax");
                                item.Phone2 = entityAttributeAsString(et, "address1_telephone1");
                                item.Phone3 = entityAttributeAsString(et, "address1_telephone2");
                                item.Phone4 = entityAttributeAsString(et, "address1_telephone3");
                                item.Phone5 = entityAttributeAsString(et, "address2_fax");
                                item.Phone6 = entityAttributeAsString(et, "address2_telephone1");
                                item.Phone7 = entityAttributeAsString(et, "address2_telephone2");
                                item.Phone8 = entityAttributeAsString(et, "address2_telephone3");
                                item.Phone9 = entityAttributeAsString(et, "assistantphone");
                                item.Phone10 = entityAttributeAsString(et, "mobilephone");
                                item.Phone11 = entityAttributeAsString(et, "telephone1");
                                item.Phone12 = entityAttributeAsString(et, "telephone2");
                                item.Phone13 = entityAttributeAsString(et, "telephone3");
                                item.Phone14 = entityAttributeAsString(et, "fax");
                                item.Entity = Entity.ToString();
                                break;
                            // Leads leave Info and Phone14 empty. Indexes 2 to 14 of leadColumns
                            // fill Phone1 to Phone13.
                            case EntityName.lead:
                                item.Id = entityAttributeAsString(et, leadColumns[0]);
                                item.Name = entityAttributeAsString(et, leadColumns[1]);
                                item.Phone1 = entityAttributeAsString(et, leadColumns[2]);
                                item.Phone2 = entityAttributeAsString(et, leadColumns[3]);
                                item.Phone3 = entityAttributeAsString(et, leadColumns[4]);
                                item.Phone4 = entityAttributeAsString(et, leadColumns[5]);
                                item.Phone5 = entityAttributeAsString(et, leadColumns[6]);
                                item.Phone6 = entityAttributeAsString(et, leadColumns[7]);
                                item.Phone7 = entityAttributeAsString(et, leadColumns[8]);
                                item.Phone8 = entityAttributeAsString(et, leadColumns[9]);
                                item.Phone9 = entityAttributeAsString(et, leadColumns[10]);
                                item.Phone10 = entityAttributeAsString(et, leadColumns[11]);
                                item.Phone11 = entityAttributeAsString(et, leadColumns[12]);
                                item.Phone12 = entityAttributeAsString(et, leadColumns[13]);
                                item.Phone13 = entityAttributeAsString(et, leadColumns[14]);
                                item.Entity = Entity.ToString();
                                break;
                        }

                        FireLog("Add " + Entity.ToString() + ": " +  item.Id+ ", " + item.Name);
                        result.Add(item);

                        // FireProgress passes this on only when the running count is a multiple of
                        // 1000.
                        FireProgress(++Count, _totalRecords, false);
                        // This break leaves only the foreach; the check below then ends the page
                        // loop.
                        if (Count >= Requested) break;
                    }

                    if (results.MoreRecords == false || Count >= Requested)
                    {
                        break;
                    }
                    // The next page request reuses the paging cookie the service returned for this
                    // page.
                    q.PageInfo.PageNumber++;
                    q.PageInfo.PagingCookie = results.PagingCookie;
                }
            }

            // Forced so the final count is reported even when it is not a multiple of 1000.
            // getRecords therefore emits one such report for each entity type it reads.
            FireProgress(Count, _totalRecords, true);

            return result;
        }

        /// <summary>
        /// Wraps every field in double quotes and doubles any quote inside it, so say "hi" becomes
        /// "say ""hi""". A null field becomes "", and an empty list gives an empty string.
        /// </summary>
        private string listToCommaText(List<string> record)
        {
            List<string> quotedFields = new List<string>();
            foreach(var field in record)
            {
                if(field != null)
                {
                    quotedFields.Add("\"" + field.Replace("\"", "\"\"") + "\"");
                }
                else
                {
                    quotedFields.Add("\"\"");
                }
            }
            
            return string.Join(",", quotedFields);
        }

        /// <summary>
        /// A missing attribute becomes an empty string. A present one uses the value's ToString, so
        /// a Guid id comes out in its standard hyphenated text form.
        /// </summary>
        private string entityAttributeAsString(Entity et, string Property)
        {
            if (et.Attributes.Contains(Property) == true) 
                return et.Attributes[Property].ToString();            
            else 
                return "";
        }

        /// <summary>
        /// The class-name prefix lets these lines be told apart from the wrapper's own log lines;
        /// handler exceptions are swallowed.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (this.OnLog != null)
                    this.OnLog("[DynamicsCRMSdkInstance]: " + Log);
            }
            catch { }
        }

        /// <summary>
        /// Example: records 1 to 2500 produce reports at 1000 and 2000, then the forced 2500 from
        /// getEntityRecords. Handler exceptions are swallowed.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount, bool Force)
        {
            try
            {
                if (ExportIndex % 1000 == 0 || Force)
                {
                    if (this.OnProgress != null)
                        this.OnProgress(ExportIndex, RecordCount);
                }
            }
            catch { }
        }

    }
}
