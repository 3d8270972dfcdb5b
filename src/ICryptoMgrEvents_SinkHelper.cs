using System.Runtime.InteropServices;

namespace CryptoManagerLib
{
    // The sink that ICryptoMgrEvents_EventProvider advises: COM calls its KeyChanged, and the uuid
    // goes on unchanged to the handler that the provider stored in it.
    [ClassInterface(ClassInterfaceType.None)]
    internal sealed class ICryptoMgrEvents_SinkHelper : ICryptoMgrEvents
    {
        public int m_dwCookie;
        public ICryptoMgrEvents_KeyChangedEventHandler m_KeyChangedDelegate;

        public void KeyChanged(string uuid)
        {
            if (m_KeyChangedDelegate != null)
            {
                m_KeyChangedDelegate(uuid);
            }
        }
    }
}
