/*
 * Declares the delegate types used by the progress and log events.
 */
using System;

namespace DynamicsCRMDatasourceDll
{
    public delegate void ProgressEventHandler(int ExportIndex, int RecordCount);
    public delegate void LogEventHandler(String Log);
}
