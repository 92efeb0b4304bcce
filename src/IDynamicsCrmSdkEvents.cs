/*
 * Declares the dispatch interface through which COM clients receive the OnProgress and OnLog
 * events that DynamicsCRMSdk raises.
 */
using System;
using System.Runtime.InteropServices;

namespace DynamicsCRMDatasourceDll
{
    [ComVisible(true)]
    [Guid("6B23EA32-EBBD-47A3-B2D7-AC4B8E61EFB2")]
        [InterfaceType(ComInterfaceType.InterfaceIsIDispatch)]
    public interface IDynamicsCRMSdkEvents
    {
        void OnProgress(int ExportIndex, int RecordCount);
        void OnLog(String Log);
    }
}
