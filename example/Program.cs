// Plays the COM caller's part: Example SETTINGS test | export FILE | request N
using System;
using DynamicsCRMDatasourceDll;

namespace Example
{
    class Program
    {
        /// <summary>
        /// args[0] is the settings text and args[1] the command; args[2] is the file path or the
        /// record count.
        /// </summary>
        static void Main(string[] args)
        {
            var sdk = new DynamicsCRMSdk();
            // The handlers are attached before SetSettings and the command, so their events reach
            // the console.
            sdk.OnLog += Console.WriteLine;
            sdk.OnProgress += (ExportIndex, RecordCount) => Console.WriteLine("Progress: " + ExportIndex + " of " + RecordCount);
            sdk.SetSettings(args[0]);

            // A command other than the three listed prints nothing.
            switch (args[1])
            {
                case "test": Console.WriteLine(sdk.Test()); break;
                case "export": Console.WriteLine(sdk.ExportData(args[2])); break;
                case "request": Console.WriteLine(sdk.RequestData(int.Parse(args[2]))); break;
            }
        }
    }
}
