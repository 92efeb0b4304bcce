/*
 * Declares the dual COM interface that DynamicsCRMSdk exposes: settings, a connection test, export
 * to a file, and an in-memory record request.
 */
using System;
using System.Runtime.InteropServices;

namespace DynamicsCRMDatasourceDll
{
    [ComVisible(true)]
    [Guid("DEBEB12B-A856-4E30-A8DF-7D15AB214BA8")]
    [InterfaceType(ComInterfaceType.InterfaceIsDual)]
    public interface IDynamicsCRMSdk
    {
        bool Connected { get; }
        int ExportIndex { get; }
        int RecordCount { get; }
        bool ExportData(string aFileName);
        string RequestData(int aCount);
        void SetSettings(string aSettings);
        string Test();
    }
}
