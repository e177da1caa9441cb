// Stand-in for the caller-ID device maker's ActiveX interop assemblies (Interop.cidv5callerid.dll and
// AxInterop.cidv5callerid.dll), which can't be had here. It is not the device: it holds only what
// CidHardwareService calls, and as no device is attached it reports no call.
using System.ComponentModel;
using System.Windows.Forms;

namespace Axcidv5callerid
{
    public delegate void ICIDv5Events_OnCallerIDEventHandler(object sender, ICIDv5Events_OnCallerIDEvent e);

    public class ICIDv5Events_OnCallerIDEvent
    {
        public string phoneNumber = "";
    }

    public class AxCIDv5 : Control, ISupportInitialize
    {
#pragma warning disable CS0067 // raised by the device, and none is attached
        public event ICIDv5Events_OnCallerIDEventHandler? OnCallerID;
#pragma warning restore CS0067

        public void BeginInit()
        {
        }

        public void EndInit()
        {
        }

        public void Start()
        {
        }
    }
}
