/*
 * Wraps a CRM export in a COM object for a host that is not .NET. SetSettings stores three
 * connection values in private fields. ExportData, RequestData and Test each build a fresh
 * DynamicsCRMSdkInstance and pass its log (and, except in Test, progress) events on to this
 * object's own events. Each then connects with the stored values, runs one job and disposes the
 * instance, so SetSettings must come first; until then the service URL is empty and connecting
 * fails. Those three methods report failure through return values and log lines.
 */
using Microsoft.Xrm.Sdk;
using Microsoft.Xrm.Sdk.Client;
using Microsoft.Xrm.Sdk.Query;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.ServiceModel;
using System.ServiceModel.Description;

namespace DynamicsCRMDatasourceDll
{
    /// <summary>
    /// ComSourceInterfaces binds the OnLog and OnProgress events to the dispatch event interface by
    /// matching names. ClassInterfaceType.None means COM clients see only IDynamicsCRMSdk, and
    /// ProgId lets them create the object by name.
    /// </summary>
    [ComSourceInterfaces(typeof(IDynamicsCRMSdkEvents))]
    [ComVisible(true)]
    [Guid("A7B90070-8600-4977-B36F-BBB98C16EF1F")]
    [ClassInterface(ClassInterfaceType.None)]
    [ProgId("DynamicsCRMSdk")]    
    public class DynamicsCRMSdk : IDynamicsCRMSdk
    {
        public DynamicsCRMSdk()
        {
        }

        ~DynamicsCRMSdk()
        {
        }

        #region public vars
        /// <summary>
        /// The three interface properties throw NotSupportedException on every read, so callers
        /// learn progress only through the OnProgress event.
        /// </summary>
        public bool Connected { get { throw new NotSupportedException(); } }
        public int ExportIndex { get { throw new NotSupportedException(); } }
        public int RecordCount { get { throw new NotSupportedException(); } }
        #endregion

        /// <summary>
        /// Returns true only when connecting, reading and writing all succeed; each failing stage
        /// is logged and yields false.
        /// </summary>
        public bool ExportData(string aFileName)
        {
            FireLog("Start Export");
            bool result = false;
            DynamicsCRMSdkInstance _sdk = new DynamicsCRMSdkInstance();
            _sdk.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            _sdk.OnProgress += new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            if (_sdk.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");
                // Asks for up to 1,000,000 records in pages of 1000. Null means a query threw, and
                // the instance has already logged the message.
                var list = _sdk.GetRecordsList(1000000);
                if (list != null)
                {
                    FireLog("GetRecords success");
                    FireLog("Write to file: '" + aFileName + "'");
                    try
                    {
                        // Writes one line per list entry: the field-label header first, then one
                        // quoted comma-separated row per record. An existing file is overwritten.
                        System.IO.File.WriteAllLines(aFileName, list);
                        FireLog("Write to file: '" + aFileName + "' succes");

                        result = true;
                    }
                    catch (Exception ex)
                    {
                        FireLog("Write to file: '" + aFileName + "' failed, Exception: " + ex.Message);
                        result = false;
                    }
                }
                else
                {
                    FireLog("GetRecords failed");
                    result = false;
                }
            }
            else
            {
                FireLog("EnterCredentials failed");
                result = false;
            }

            FireLog("End Export");

            // Removal matches the handlers added earlier because delegates for the same target and
            // method compare equal.
            _sdk.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            _sdk.OnProgress -= new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);
            _sdk.Dispose();

            return result;
        }

        /// <summary>
        /// Returns up to aCount records as one comma-text string, or an empty string when
        /// connecting fails. If a query throws, the null from GetCommaTextRecords is passed back
        /// unchanged.
        /// </summary>
        public string RequestData(int aCount)
        {
            FireLog("Start RequestData");
            string result = "";
            DynamicsCRMSdkInstance _sdk = new DynamicsCRMSdkInstance();
            _sdk.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            _sdk.OnProgress += new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);

            if (_sdk.EnterCredentials(_username, _password, _serviceurl))
            {
                FireLog("EnterCredentials success");

                result = _sdk.GetCommaTextRecords(aCount);
            }
            else
            {
                FireLog("EnterCredentials failed");
                result = "";
            }

            FireLog("End RequestData");

            _sdk.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            _sdk.OnProgress -= new ProgressEventHandler(OnProgressDynamicsCRMSdkInstance);
            _sdk.Dispose();

            return result;
        }

        private string _username = "";
        private string _password = "";
        private string _serviceurl = "";

        /// <summary>
        /// Each comma-separated piece splits at its first '=', so values may contain '=' but not
        /// ','. A piece without '=' throws IndexOutOfRangeException, and a repeated key throws
        /// ArgumentException from Dictionary.Add. The fields change only after the whole string
        /// parses. Unknown keys are ignored, and absent keys keep their earlier values.
        /// </summary>
        public void SetSettings(string aSettings)
        {
            //Very simple non failsafe CSV parser
            Dictionary<string, string> set = new Dictionary<string, string>();
            foreach (string ss in aSettings.Split(','))
            {
                string[] keyValue = ss.Split(new char[] { '=' }, 2);
                set.Add(keyValue[0], keyValue[1]);
            }

            if (set.ContainsKey("username"))
                _username = set["username"];
            if (set.ContainsKey("password"))
                _password = set["password"];
            if (set.ContainsKey("serviceurl"))
                _serviceurl = set["serviceurl"];
        }

        /// <summary>
        /// Returns an empty string on success, otherwise a message meant for the user. Success
        /// needs both a connection and a one-record query that does not throw.
        /// </summary>
        public string Test()
        {
            string result = "";
            FireLog("Starting test");

            DynamicsCRMSdkInstance _sdk = new DynamicsCRMSdkInstance();
            _sdk.OnLog += new LogEventHandler(OnLogDynamicsCRMSdkInstance);

            if (_sdk.EnterCredentials(_username, _password, _serviceurl)) 
            {
                FireLog("EnterCredentials success");
                FireLog("Test Getrecord");
                var list = _sdk.GetRecordsList(1);
                if (list == null)
                {
                    result = "Test failed. Please check your credentials";
                    FireLog("Test unsuccesfull: " + result);
                }
            }
            else
            {
                result = "Communication failed. Make sure that Windows Identity Framework KB974405 is installed. Also check your serviceurl settings.\n\n"
                   + "The Organization Service url can be found in Dynamics CRM Online via:\n"
                   + "Settings > Customizations > Developer Resources";
                FireLog("Test unsuccesfull: " + result);
            }

            _sdk.OnLog -= new LogEventHandler(OnLogDynamicsCRMSdkInstance);
            _sdk.Dispose();
            return result;
        }

        #region private
        /// <summary>
        /// These two handlers relay the instance's events, so its log lines also pick up this
        /// object's timestamp prefix.
        /// </summary>
        private void OnProgressDynamicsCRMSdkInstance(int ExportIndex, int RecordCount)
        {
            FireProgress(ExportIndex, RecordCount);
        }

        private void OnLogDynamicsCRMSdkInstance(string Log)
        {
            FireLog(Log);
        }
        #endregion

        #region events
        public event ProgressEventHandler OnProgress;

        public event LogEventHandler OnLog;

        /// <summary>
        /// Exceptions thrown by a client's handler are swallowed so they cannot abort an export in
        /// progress.
        /// </summary>
        protected virtual void FireProgress(int ExportIndex, int RecordCount)
        {
            try
            {
                if (this.OnProgress != null)
                    this.OnProgress(ExportIndex, RecordCount);
            }
            catch { }
        }

        /// <summary>
        /// Prefixes each line with the local time in the current culture's default format.
        /// </summary>
        protected virtual void FireLog(string Log)
        {
            try
            {
                if (this.OnLog != null)
                    this.OnLog(DateTime.Now.ToString() + ": " + Log);
            }
            catch { }
        }
        #endregion
    }
}
