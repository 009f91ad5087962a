using Extensibility;
using System;
using System.Runtime.InteropServices;
using PowerPoint = Microsoft.Office.Interop.PowerPoint;

namespace PowerPointComAddIn
{
    /// <summary>
    /// The class PowerPoint creates and calls when it loads the add-in. It keeps the running
    /// PowerPoint for PowerPointProcessor, which reads it from Application.
    /// </summary>
    [ComVisible(true)]
    [Guid("DE66C217-4BDD-4F1F-94F3-E9EEF3399B30")]
    [ProgId("PowerPointComAddIn.Connect")]
    public class Connect : IDTExtensibility2
    {
        public static PowerPoint.Application? Application { get; private set; }

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            Application = (PowerPoint.Application)application;
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            Application = null;
        }

        public void OnAddInsUpdate(ref Array custom)
        {
        }

        public void OnStartupComplete(ref Array custom)
        {
        }

        public void OnBeginShutdown(ref Array custom)
        {
        }
    }
}
