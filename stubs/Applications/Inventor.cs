// Stand-in for a running Inventor application, reached through COM. Which file it has open comes from
// the setting STANDIN_INVENTOR_FILE (unset or empty: no file open); with STANDIN_INVENTOR_BUSY=true it
// answers as a busy Inventor does, with COMException RPC_E_SERVERCALL_RETRYLATER.
using System;
using System.Runtime.InteropServices;

namespace StandIn.Applications
{
    [ProgId("Inventor.Application")]
    public class InventorApplication
    {
        private const int RpcEServerCallRetryLater = unchecked((int)0x8001010A);

        public InventorDocument ActiveDocument
        {
            get
            {
                if (Environment.GetEnvironmentVariable("STANDIN_INVENTOR_BUSY") == "true")
                    throw new COMException("The application is busy.", RpcEServerCallRetryLater);
                return new InventorDocument(Environment.GetEnvironmentVariable("STANDIN_INVENTOR_FILE") ?? "");
            }
        }
    }

    public class InventorDocument(string fullFileName)
    {
        public string FullFileName { get; } = fullFileName;
    }
}
