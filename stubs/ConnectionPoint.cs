// Stand-in for the native CryptoManager COM server and the TPM behind it: the connection point
// of ICryptoMgrEvents. It is a COM object to the runtime (a vtable of IUnknown and
// IConnectionPoint built from delegates), since the library releases it with
// Marshal.ReleaseComObject.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace CryptoManagerLib.Stubs
{
    internal sealed class ConnectionPoint
    {
        private delegate int QueryInterfaceFn(IntPtr self, ref Guid iid, out IntPtr ppv);
        private delegate int CountFn(IntPtr self);
        private delegate int AdviseFn(IntPtr self, IntPtr sink, out int cookie);
        private delegate int UnadviseFn(IntPtr self, int cookie);

        private readonly Dictionary<int, ICryptoMgrEvents> sinks = new Dictionary<int, ICryptoMgrEvents>();
        // Static, since the runtime may release a wrapper in its finalizer after this object is gone.
        private static readonly List<Delegate> keepAlive = new List<Delegate>();
        private readonly IntPtr vtable;
        private int nextCookie;

        public ConnectionPoint()
        {
            // IUnknown: QueryInterface, AddRef, Release; IConnectionPoint: GetConnectionInterface,
            // GetConnectionPointContainer, Advise, Unadvise, EnumConnections. Uncalled slots stay empty.
            Delegate[] slots = {
                new QueryInterfaceFn(QueryInterface), new CountFn(AddRefOrRelease), new CountFn(AddRefOrRelease),
                null, null, new AdviseFn(Advise), new UnadviseFn(Unadvise), null };
            vtable = Marshal.AllocHGlobal(IntPtr.Size * slots.Length);
            for (int i = 0; i < slots.Length; i++)
            {
                if (slots[i] != null)
                {
                    keepAlive.Add(slots[i]);
                }
                Marshal.WriteIntPtr(vtable, i * IntPtr.Size,
                    slots[i] == null ? IntPtr.Zero : Marshal.GetFunctionPointerForDelegate(slots[i]));
            }
        }

        // A new COM object over the same sinks; the runtime wraps it for the caller.
        public object CreateComObject()
        {
            IntPtr self = Marshal.AllocHGlobal(IntPtr.Size);
            Marshal.WriteIntPtr(self, vtable);
            return Marshal.GetObjectForIUnknown(self);
        }

        public void KeyChanged(string uuid)
        {
            foreach (ICryptoMgrEvents sink in new List<ICryptoMgrEvents>(sinks.Values))
            {
                sink.KeyChanged(uuid);
            }
        }

        private int QueryInterface(IntPtr self, ref Guid iid, out IntPtr ppv)
        {
            ppv = self;
            return 0;
        }

        // Nothing is freed, so no count is kept.
        private int AddRefOrRelease(IntPtr self)
        {
            return 1;
        }

        private int Advise(IntPtr self, IntPtr sink, out int cookie)
        {
            cookie = ++nextCookie;
            sinks.Add(cookie, (ICryptoMgrEvents)Marshal.GetObjectForIUnknown(sink));
            return 0;
        }

        private int Unadvise(IntPtr self, int cookie)
        {
            sinks.Remove(cookie);
            return 0;
        }
    }
}
