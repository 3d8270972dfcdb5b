/*
 * Declares managed views of COM types so .NET code can call a crypto manager component through COM
 * interop, without implementing any of its logic. Callers create SessionCryptoManagerClass or
 * WSKSClass, either directly or through the SessionCryptoManager and WSKS coclass interfaces. The
 * runtime forwards each call on them to the COM object and raises HRESULT failures as exceptions.
 * Key events arrive through ICryptoMgrEvents, which managed code subscribes to as the KeyChanged
 * event of ICryptoMgrEvents_Event. The enums carry the integer codes both sides exchange, so their
 * values must stay equal to the type library's.
 */
namespace CryptoManagerLib {
    
    
    /// <summary>
    /// Outgoing event interface: the COM object calls into it, so managed code does not call it
    /// directly. Because it is InterfaceIsIDispatch, calls arrive through IDispatch::Invoke and are
    /// matched to members by DispId, not by declaration order.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("49C911CD-16B7-41A0-856E-0DBAEF28E12B")]
    [System.Runtime.InteropServices.InterfaceTypeAttribute(System.Runtime.InteropServices.ComInterfaceType.InterfaceIsIDispatch)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable)]
    public interface ICryptoMgrEvents {
        
        /// <summary>
        /// The COM object invokes DispId 1, so changing it stops delivery of this event. The BSTR
        /// uuid is converted to a managed string, and a null BSTR arrives as null.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        void KeyChanged([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uuid);
    }
    
    /// <summary>
    /// Handler type for the KeyChanged event. Its parameter list and marshaling must match
    /// ICryptoMgrEvents.KeyChanged, because it stands for that same callback on the managed side.
    /// </summary>
    [System.Runtime.InteropServices.ComVisible(false)]
    public delegate void ICryptoMgrEvents_KeyChangedEventHandler([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uuid);
    
    /// <summary>
    /// The managed events of ICryptoMgrEvents. The runtime hands a COM object cast to this
    /// interface to the event provider that ComEventInterface names.
    /// </summary>
    [System.Runtime.InteropServices.ComEventInterfaceAttribute(typeof(CryptoManagerLib.ICryptoMgrEvents), typeof(CryptoManagerLib.ICryptoMgrEvents_EventProvider))]
    [System.Runtime.InteropServices.ComVisible(false)]
    public interface ICryptoMgrEvents_Event {
        
        event CryptoManagerLib.ICryptoMgrEvents_KeyChangedEventHandler KeyChanged;
    }
    
    /// <summary>
    /// Dual interface: FDual is set, and InterfaceIsDual is the default because no InterfaceType is
    /// given. Besides the DispIds, the runtime calls these members through vtable slots in
    /// declaration order, so they must not be reordered, inserted or removed.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("70501E08-3CB5-428E-AC46-663AA2C829B8")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface ISessionCryptoManager {
        
        /// <summary>
        /// Returns an int, and Close, GetRefCount and KeyOperate each take an int hdl. Nothing on
        /// the managed side checks or tracks this value.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        int Open();
        
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        void Close([System.Runtime.InteropServices.InAttribute()] int hdl);
        
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        int GetRefCount([System.Runtime.InteropServices.InAttribute()] int hdl);
        
        /// <summary>
        /// Every argument is passed in. By default COM interop marshals the byte[] and uint[]
        /// parameters and the byte[] result as SAFEARRAYs, the bools as VARIANT_BOOL, the enums as
        /// 4-byte ints and the strings as BSTRs.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        byte[] KeyOperate([System.Runtime.InteropServices.InAttribute()] int hdl, [System.Runtime.InteropServices.InAttribute()] SESSION_KEY_OPERATION_TYPE operateType, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string tkuuid, [System.Runtime.InteropServices.InAttribute()] KEY_STORAGE_TYPE kst, [System.Runtime.InteropServices.InAttribute()] bool IsProtected, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Password, [System.Runtime.InteropServices.InAttribute()] byte[] xData, [System.Runtime.InteropServices.InAttribute()] uint[] pcrList, [System.Runtime.InteropServices.InAttribute()] byte[] operateSecret);
    }
    
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("AB42711B-B955-486D-AFFA-C06CADA03E79")]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FDispatchable | System.Runtime.InteropServices.TypeLibTypeFlags.FNonExtensible | System.Runtime.InteropServices.TypeLibTypeFlags.FDual)]
    public interface IWSKS {
        
        /// <summary>
        /// Two results come back: the RETURN_CODE retval and keyuuid as an out BSTR. Callers have
        /// to check the returned code as well as catch exceptions, because a code such as
        /// WSKS_BADSECRET comes back as an ordinary value. Only an HRESULT failure throws, and then
        /// there is no code to read.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        CryptoManagerLib.RETURN_CODE GetWSKSKey([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string secret, [System.Runtime.InteropServices.InAttribute()] CryptoManagerLib.KEY_TYPE KeyType, [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string keyuuid);
        
        /// <summary>
        /// The C# out keyword alone marks certBlob as output. It arrives as a SAFEARRAY of bytes,
        /// which the runtime converts into a new managed array.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        CryptoManagerLib.RETURN_CODE GetWSKSCert([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string secret, [System.Runtime.InteropServices.InAttribute()] CryptoManagerLib.KEY_TYPE KeyType, out byte[] certBlob);
        
        /// <summary>
        /// Unlike the two WSKS methods above, this returns its string directly, so failure shows
        /// only as a thrown COMException. StorageType, BitLength and the scheme and usage values
        /// are raw numbers sent as 4- and 2-byte unsigned ints, and no enum here limits them.
        /// </summary>
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        string GenerateKeyEx([System.Runtime.InteropServices.InAttribute()] uint StorageType, [System.Runtime.InteropServices.InAttribute()] uint BitLength, [System.Runtime.InteropServices.InAttribute()] ushort EncScheme, [System.Runtime.InteropServices.InAttribute()] ushort SigScheme, [System.Runtime.InteropServices.InAttribute()] ushort Usage, [System.Runtime.InteropServices.InAttribute()] bool IsMigratable, [System.Runtime.InteropServices.InAttribute()] bool IsProtected, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Password, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uuid);
    }
    
    /// <summary>
    /// Coclass interface: `new SessionCryptoManager()` creates SessionCryptoManagerClass by its CLSID.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("70501E08-3CB5-428E-AC46-663AA2C829B8")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(CryptoManagerLib.SessionCryptoManagerClass))]
    public interface SessionCryptoManager : CryptoManagerLib.ISessionCryptoManager {
    }
    
    /// <summary>
    /// Coclass interface: `new WSKS()` creates WSKSClass by its CLSID.
    /// </summary>
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.GuidAttribute("AB42711B-B955-486D-AFFA-C06CADA03E79")]
    [System.Runtime.InteropServices.CoClassAttribute(typeof(CryptoManagerLib.WSKSClass))]
    public interface WSKS : CryptoManagerLib.IWSKS {
    }
    
    /// <summary>
    /// Sequential layout with Pack=4 places the single uint at offset 0 and makes the struct 4
    /// bytes, which matches the native struct when it is passed by value.
    /// </summary>
    [System.Runtime.InteropServices.StructLayoutAttribute(System.Runtime.InteropServices.LayoutKind.Sequential, Pack=4)]
    public struct _PCR_VALUE_PAIR {
        
        public uint pcrNdx;
    }
    
    /// <summary>
    /// Passed as KeyOperate's kst argument, and the values 0 to 2 must match the type library. Any
    /// other int can still be cast to this type and sent unchecked.
    /// </summary>
    public enum KEY_STORAGE_TYPE {
        
        KST_NONE = 0,
        
        KST_USER = 1,
        
        KST_SYSTEM = 2,
    }
    
    /// <summary>
    /// Passed as KeyType to GetWSKSKey and GetWSKSCert, and its values must match the native side.
    /// </summary>
    public enum KEY_TYPE {
        
        WAIK = 0,
        
        CKS = 1,
        
        CKE = 2,
    }
    
    /// <summary>
    /// Returned as a value, not thrown. Zero means success and each listed failure is a distinct
    /// negative number, so a test such as rc &lt; 0 catches all of them. A code outside this list
    /// can still arrive as an undeclared enum value.
    /// </summary>
    public enum RETURN_CODE {
        
        WSKS_SUCCESS = 0,
        
        WSKS_BADSECRET = -1,
        
        WSKS_ERROR = -2,
        
        WSKS_BADKEY = -3,
        
        WSKS_KEY_NOT_EXIST = -4,
        
        WSKS_ERROR_INVALID_PLATFORM_STATE = -5,
        
        WSKS_TPM_E_DEFEND_LOCK_RUNNING = -6,
    }
    
    /// <summary>
    /// Sent to KeyOperate as a plain int to choose the operation it performs on its inputs.
    /// </summary>
    public enum SESSION_KEY_OPERATION_TYPE {
        
        KEY_UNBIND = 0,
        
        KEY_UNQUOTE = 1,
        
        KEY_UNSEAL = 2,
    }
    
    /// <summary>
    /// This CLSID differs from the interface GUIDs. Constructing the class calls CoCreateInstance
    /// with it, so the COM server must be registered or construction throws a COMException.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("E941351D-4622-4900-99C0-EF4B26975C86")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    public class SessionCryptoManagerClass : CryptoManagerLib.ISessionCryptoManager, CryptoManagerLib.SessionCryptoManager {
        
        /// <summary>
        /// InternalCall with no body: the runtime routes the call to the COM object through
        /// ISessionCryptoManager, so these signatures must match that interface exactly.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        public extern virtual int Open();
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        public extern virtual void Close([System.Runtime.InteropServices.InAttribute()] int hdl);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        public extern virtual int GetRefCount([System.Runtime.InteropServices.InAttribute()] int hdl);
        
        /// <summary>
        /// Has the same signature and marshaling as ISessionCryptoManager.KeyOperate, so any change
        /// to one has to be made in both.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(4)]
        public extern virtual byte[] KeyOperate([System.Runtime.InteropServices.InAttribute()] int hdl, [System.Runtime.InteropServices.InAttribute()] CryptoManagerLib.SESSION_KEY_OPERATION_TYPE operateType, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string tkuuid, [System.Runtime.InteropServices.InAttribute()] CryptoManagerLib.KEY_STORAGE_TYPE kst, [System.Runtime.InteropServices.InAttribute()] bool IsProtected, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Password, [System.Runtime.InteropServices.InAttribute()] byte[] xData, [System.Runtime.InteropServices.InAttribute()] uint[] pcrList, [System.Runtime.InteropServices.InAttribute()] byte[] operateSecret);
    }
    
    /// <summary>
    /// Created the same way as SessionCryptoManagerClass, from its own CLSID, and reached through
    /// the IWSKS interface.
    /// </summary>
    [System.Runtime.InteropServices.GuidAttribute("6A5D8EA0-9D97-4DB2-A1D6-EB132E24902F")]
    [System.Runtime.InteropServices.ComImportAttribute()]
    [System.Runtime.InteropServices.ClassInterfaceAttribute(System.Runtime.InteropServices.ClassInterfaceType.None)]
    [System.Runtime.InteropServices.TypeLibTypeAttribute(System.Runtime.InteropServices.TypeLibTypeFlags.FCanCreate)]
    public class WSKSClass : CryptoManagerLib.IWSKS, CryptoManagerLib.WSKS {
        
        /// <summary>
        /// Must keep the out BStr marshaling of IWSKS.GetWSKSKey. A mismatch would read the
        /// returned string as the wrong native type.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(1)]
        public extern virtual CryptoManagerLib.RETURN_CODE GetWSKSKey([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string secret, [System.Runtime.InteropServices.InAttribute()] CryptoManagerLib.KEY_TYPE KeyType, [System.Runtime.InteropServices.OutAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] out string keyuuid);
        
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(2)]
        public extern virtual CryptoManagerLib.RETURN_CODE GetWSKSCert([System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string secret, [System.Runtime.InteropServices.InAttribute()] CryptoManagerLib.KEY_TYPE KeyType, out byte[] certBlob);
        
        /// <summary>
        /// The returned BSTR becomes a managed string, and the runtime frees the native copy once
        /// the conversion is done.
        /// </summary>
        [System.Runtime.CompilerServices.MethodImplAttribute(System.Runtime.CompilerServices.MethodImplOptions.InternalCall)]
        [System.Runtime.InteropServices.DispIdAttribute(3)]
        [return: System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)]
        public extern virtual string GenerateKeyEx([System.Runtime.InteropServices.InAttribute()] uint StorageType, [System.Runtime.InteropServices.InAttribute()] uint BitLength, [System.Runtime.InteropServices.InAttribute()] ushort EncScheme, [System.Runtime.InteropServices.InAttribute()] ushort SigScheme, [System.Runtime.InteropServices.InAttribute()] ushort Usage, [System.Runtime.InteropServices.InAttribute()] bool IsMigratable, [System.Runtime.InteropServices.InAttribute()] bool IsProtected, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string Password, [System.Runtime.InteropServices.InAttribute()] [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.BStr)] string uuid);
    }
}
