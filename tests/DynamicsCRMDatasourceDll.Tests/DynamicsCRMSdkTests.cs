using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using OrganizationService;
using Xunit;

namespace DynamicsCRMDatasourceDll.Tests
{
    /// <summary>
    /// Drives DynamicsCRMSdk as its COM caller does, against the stand-in Organization Service.
    /// </summary>
    public class DynamicsCRMSdkTests : IDisposable
    {
        /// <summary>
        /// Records by entity name: a1's name holds quotes to exercise CSV escaping, and a2 lacks
        /// most columns.
        /// </summary>
        const string SampleRecords = """
            {
              "account": [
                { "accountid": "a1", "accountnumber": "N-1", "name": "Say \"hi\"", "telephone1": "111", "fax": "119" },
                { "accountid": "a2", "name": "Bare" }
              ],
              "contact": [ { "contactid": "c1", "fullname": "Cee", "assistantphone": "222", "fax": "229" } ],
              "lead": [ { "leadid": "l1", "fullname": "Lee", "mobilephone": "333", "telephone3": "339" } ]
            }
            """;

        /// <summary>
        /// Header row with 18 quoted columns: Id, Name, Info, fourteen phone slots and Entity.
        /// </summary>
        const string Header = "\"Id\",\"Name\",\"Info\",\"Phone1\",\"Phone2\",\"Phone3\",\"Phone4\",\"Phone5\",\"Phone6\",\"Phone7\",\"Phone8\",\"Phone9\",\"Phone10\",\"Phone11\",\"Phone12\",\"Phone13\",\"Phone14\",\"Entity\"";
        /// <summary>
        /// The name Say "hi" is written with its quotes doubled; telephone1 lands in Phone9 and fax
        /// in Phone12.
        /// </summary>
        const string Account1 = "\"a1\",\"Say \"\"hi\"\"\",\"N-1\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"111\",\"\",\"\",\"119\",\"\",\"\",\"account\"";
        /// <summary>
        /// Columns the record lacks come out as empty quoted fields, not as missing fields.
        /// </summary>
        const string Account2 = "\"a2\",\"Bare\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"account\"";
        /// <summary>
        /// The contact's fax is expected in Phone14, whereas the account's fax is expected in
        /// Phone12.
        /// </summary>
        const string Contact1 = "\"c1\",\"Cee\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"222\",\"\",\"\",\"\",\"\",\"229\",\"contact\"";
        const string Lead1 = "\"l1\",\"Lee\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"\",\"333\",\"\",\"\",\"339\",\"\",\"\",\"lead\"";

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own directory.
        /// </summary>
        private readonly string _dir = Directory.CreateTempSubdirectory().FullName;
        private readonly List<string> _logs = new List<string>();
        private readonly List<(int, int)> _progress = new List<(int, int)>();
        /// <summary>
        /// Settings fragment for a port that FreePort found free and then released, so connecting
        /// there is expected to fail.
        /// </summary>
        private readonly string _deadUrl = "serviceurl=http://127.0.0.1:" + FreePort() + "/XRMServices/2011/Organization.svc";
        private HttpListener _listener;

        public void Dispose()
        {
            // Stays null if Connect never ran; closing the listener ends the host's GetContext
            // loop.
            _listener?.Close();
            Directory.Delete(_dir, true);
        }

        [Fact]
        public void Test_AnswersEmptyForKnownUserAndAMessageOtherwise()
        {
            var sdk = Connect(SampleRecords);
            // Jane's valid credentials give an empty string, not a success message.
            Assert.Equal("", sdk.Test());
            // The proxy's connection is released once the call is done.
            int port = new Uri(_listener.Prefixes.First()).Port;
            // The port comes from the listener's only prefix; any established connection to it
            // would fail the test.
            Assert.DoesNotContain(IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections(), c => c.RemoteEndPoint.Port == port && c.State == TcpState.Established);

            sdk.SetSettings("password=wrong");
            Assert.Equal("Test failed. Please check your credentials", sdk.Test());

            sdk.SetSettings("password=secret," + _deadUrl);
            // Only the prefix of the message is fixed; the rest is not checked.
            Assert.StartsWith("Communication failed.", sdk.Test());
        }

        [Fact]
        public void ExportData_WritesHeaderThenAccountsContactsAndLeads()
        {
            var sdk = Connect(SampleRecords);
            string file = Path.Combine(_dir, "out.csv");
            Assert.True(sdk.ExportData(file));
            // Rows follow entity order (account, contact, lead) and, within an entity, the data
            // file's order.
            Assert.Equal(new[] { Header, Account1, Account2, Contact1, Lead1 }, File.ReadAllLines(file));

            // A file in a directory that does not exist gives false rather than an exception.
            Assert.False(sdk.ExportData(Path.Combine(_dir, "missing", "out.csv")));

            sdk.SetSettings("password=wrong");
            Assert.False(sdk.ExportData(file));

            sdk.SetSettings("password=secret," + _deadUrl);
            Assert.False(sdk.ExportData(file));
        }

        [Fact]
        public void RequestData_QuotesLabelsMapAndTheFirstRecordsAcrossEntities()
        {
            var sdk = Connect(SampleRecords);
            // One type letter per column: C for Id, Name, Info and Entity, S for the fourteen
            // phone slots.
            string map = "\"C\",\"C\",\"C\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"S\",\"C\"";
            // Each whole line, including the header and the map, becomes one CSV field; for
            // example "Id" becomes """Id""", and the fields are then joined with commas.
            var expected = new[] { Header, map, Account1, Account2, Contact1 }.Select(l => "\"" + l.Replace("\"", "\"\"") + "\"");
            // With a count of 3, the rows are a1, a2 and then c1 from the next entity, so the lead
            // is left out.
            Assert.Equal(string.Join(",", expected), sdk.RequestData(3));

            sdk.SetSettings("password=wrong");
            // Refused credentials give null here, while a failed connection gives an empty string.
            Assert.Null(sdk.RequestData(3));

            sdk.SetSettings("password=secret," + _deadUrl);
            Assert.Equal("", sdk.RequestData(3));
        }

        [Fact]
        public void SetSettings_SplitsOnTheFirstEqualsAndRejectsMalformedText()
        {
            var sdk = Connect(SampleRecords);
            // Splitting only at the first '=' keeps joe's password as b=c, which the host accepts.
            sdk.SetSettings("username=joe,password=b=c");
            Assert.Equal("", sdk.Test());

            // Empty text, a key without '=' and a repeated key are each expected to throw.
            Assert.ThrowsAny<Exception>(() => sdk.SetSettings(""));
            Assert.ThrowsAny<Exception>(() => sdk.SetSettings("username"));
            Assert.ThrowsAny<Exception>(() => sdk.SetSettings("username=a,username=b"));
        }

        [Fact]
        public void ExportData_PagesThroughAllRecordsReportingProgressAndLog()
        {
            // 1001 accounts are one more than a page of 1000, so a second page is needed.
            var accounts = Enumerable.Range(1, 1001).Select(i => "{ \"accountid\": \"a" + i + "\" }");
            var sdk = Connect("{ \"account\": [" + string.Join(",", accounts) + "], \"contact\": [ { \"contactid\": \"c1\" } ] }");
            string file = Path.Combine(_dir, "out.csv");
            Assert.True(sdk.ExportData(file));

            var lines = File.ReadAllLines(file);
            Assert.Equal(1003, lines.Length);
            Assert.StartsWith("\"a1001\",", lines[1001]);
            Assert.StartsWith("\"c1\",", lines[1002]);
            // The pairs are expected after the first page (1000), the second page (1001) and the
            // contact (1002), then a repeat of (1002, 1002); the total is 1002 records.
            Assert.Equal(new[] { (1000, 1002), (1001, 1002), (1002, 1002), (1002, 1002) }, _progress);
            // Text before the first ": " must parse as a date; a line without ": " makes IndexOf
            // give -1 and Substring throw.
            Assert.All(_logs, l => Assert.True(DateTime.TryParse(l.Substring(0, l.IndexOf(": ")), out _)));
            // Shows that the second page was requested with a page size of 1000.
            Assert.Contains(_logs, l => l.Contains(": [DynamicsCRMSdkInstance]: PageNumber=2, PageSize=1000"));
        }

        /// <summary>
        /// Serves Records on a free loopback port and returns an object signed in as jane.
        /// </summary>
        private DynamicsCRMSdk Connect(string Records)
        {
            string dataFile = Path.Combine(_dir, "organization.json");
            // The host's Web JSON defaults map the lower-case users and records keys onto its
            // properties.
            File.WriteAllText(dataFile, "{ \"users\": { \"jane\": \"secret\", \"joe\": \"b=c\" }, \"records\": " + Records + " }");
            string prefix = "http://127.0.0.1:" + FreePort() + "/";
            // Nothing listens on the port until this call returns the started listener.
            _listener = OrganizationServiceHost.Start(dataFile, prefix);

            var sdk = new DynamicsCRMSdk();
            sdk.OnLog += _logs.Add;
            sdk.OnProgress += (ExportIndex, RecordCount) => _progress.Add((ExportIndex, RecordCount));
            // The host serves everything under the prefix, so the Organization.svc path reaches
            // it.
            sdk.SetSettings("username=jane,password=secret,serviceurl=" + prefix + "XRMServices/2011/Organization.svc");
            return sdk;
        }

        private static int FreePort()
        {
            // Port 0 lets the operating system choose an unused port, which is read and then
            // released.
            var tcp = new TcpListener(IPAddress.Loopback, 0);
            tcp.Start();
            int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
            tcp.Stop();
            return port;
        }
    }
}
