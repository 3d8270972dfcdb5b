// Stand-in for the native CryptoManager COM server and the TPM behind it: sessions, RSA keys by
// storage and uuid, the workstation keys, and KeyChanged through a connection point.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;

namespace CryptoManagerLib.Stubs
{
    public sealed class CryptoManagerServer : SessionCryptoManager, WSKS, ICryptoMgrEvents_Event, IConnectionPointContainer, IDisposable
    {
        private const int E_HANDLE = unchecked((int)0x80070006);
        private const int E_ACCESSDENIED = unchecked((int)0x80070005);
        private const int E_INVALIDARG = unchecked((int)0x80070057);
        private const int CONNECT_E_NOCONNECTION = unchecked((int)0x80040200);

        private sealed class Key
        {
            public RSACryptoServiceProvider Rsa;
            public bool IsProtected;
            public string Password;
        }

        private readonly string secret;
        private readonly Dictionary<string, Key> keys = new Dictionary<string, Key>();
        private readonly Dictionary<KEY_TYPE, string> workstationKeys = new Dictionary<KEY_TYPE, string>();
        private readonly ConnectionPoint connectionPoint = new ConnectionPoint();
        private ICryptoMgrEvents_Event eventProvider;
        private int handle;
        private int refCount;

        public CryptoManagerServer(string secret)
        {
            this.secret = secret;
        }

        public int Open()
        {
            if (refCount++ == 0)
            {
                handle++;
            }
            return handle;
        }

        public void Close(int hdl)
        {
            CheckOpen(hdl);
            refCount--;
        }

        public int GetRefCount(int hdl)
        {
            CheckOpen(hdl);
            return refCount;
        }

        public byte[] KeyOperate(int hdl, SESSION_KEY_OPERATION_TYPE operateType, string tkuuid, KEY_STORAGE_TYPE kst, bool IsProtected, string Password, byte[] xData, uint[] pcrList, byte[] operateSecret)
        {
            CheckOpen(hdl);
            Key key;
            if (!keys.TryGetValue(KeyId(kst, tkuuid), out key))
            {
                throw new COMException("No key " + tkuuid + " in " + kst, E_INVALIDARG);
            }
            if (key.IsProtected && (!IsProtected || Password != key.Password))
            {
                throw new COMException("Wrong password for key " + tkuuid, E_ACCESSDENIED);
            }
            try
            {
                return key.Rsa.Decrypt(xData, true);
            }
            catch (CryptographicException e)
            {
                throw new COMException(e.Message, E_INVALIDARG);
            }
        }

        public RETURN_CODE GetWSKSKey(string secret, KEY_TYPE KeyType, out string keyuuid)
        {
            keyuuid = null;
            if (secret != this.secret)
            {
                return RETURN_CODE.WSKS_BADSECRET;
            }
            if (!workstationKeys.TryGetValue(KeyType, out keyuuid))
            {
                keyuuid = Guid.NewGuid().ToString();
                keys[KeyId(KEY_STORAGE_TYPE.KST_SYSTEM, keyuuid)] = new Key { Rsa = new RSACryptoServiceProvider(2048) };
                workstationKeys[KeyType] = keyuuid;
            }
            return RETURN_CODE.WSKS_SUCCESS;
        }

        public RETURN_CODE GetWSKSCert(string secret, KEY_TYPE KeyType, out byte[] certBlob)
        {
            certBlob = null;
            string keyuuid;
            if (secret != this.secret)
            {
                return RETURN_CODE.WSKS_BADSECRET;
            }
            if (!workstationKeys.TryGetValue(KeyType, out keyuuid))
            {
                return RETURN_CODE.WSKS_KEY_NOT_EXIST;
            }
            // The public key blob stands in for the certificate, which Mono cannot make.
            certBlob = keys[KeyId(KEY_STORAGE_TYPE.KST_SYSTEM, keyuuid)].Rsa.ExportCspBlob(false);
            return RETURN_CODE.WSKS_SUCCESS;
        }

        public string GenerateKeyEx(uint StorageType, uint BitLength, ushort EncScheme, ushort SigScheme, ushort Usage, bool IsMigratable, bool IsProtected, string Password, string uuid)
        {
            if (StorageType != (uint)KEY_STORAGE_TYPE.KST_USER && StorageType != (uint)KEY_STORAGE_TYPE.KST_SYSTEM)
            {
                throw new COMException("Bad storage type " + StorageType, E_INVALIDARG);
            }
            RSACryptoServiceProvider rsa;
            try
            {
                rsa = new RSACryptoServiceProvider((int)BitLength);
            }
            catch (CryptographicException e)
            {
                throw new COMException(e.Message, E_INVALIDARG);
            }
            if (string.IsNullOrEmpty(uuid))
            {
                uuid = Guid.NewGuid().ToString();
            }
            keys[KeyId((KEY_STORAGE_TYPE)StorageType, uuid)] = new Key { Rsa = rsa, IsProtected = IsProtected, Password = Password };
            connectionPoint.KeyChanged(uuid);
            return uuid;
        }

        // As the runtime does for a COM object: the event provider that ICryptoMgrEvents_Event
        // names handles add and remove, with this server as its connection-point container.
        public event ICryptoMgrEvents_KeyChangedEventHandler KeyChanged
        {
            add { EventProvider().KeyChanged += value; }
            remove { EventProvider().KeyChanged -= value; }
        }

        public void FindConnectionPoint(ref Guid riid, out IConnectionPoint ppCP)
        {
            if (riid != typeof(ICryptoMgrEvents).GUID)
            {
                throw new COMException("No connection point for " + riid, CONNECT_E_NOCONNECTION);
            }
            ppCP = (IConnectionPoint)connectionPoint.CreateComObject();
        }

        public void EnumConnectionPoints(out IEnumConnectionPoints ppEnum)
        {
            // Throws NotImplementedException in this stub, whereas under the COM
            // IConnectionPointContainer contract EnumConnectionPoints hands back an enumerator
            // over the container's connection points; only FindConnectionPoint is usable here.
            throw new NotImplementedException();
        }

        // As the runtime does when the COM object is released.
        public void Dispose()
        {
            if (eventProvider != null)
            {
                ((IDisposable)eventProvider).Dispose();
            }
        }

        private ICryptoMgrEvents_Event EventProvider()
        {
            if (eventProvider == null)
            {
                ComEventInterfaceAttribute attribute = (ComEventInterfaceAttribute)Attribute.GetCustomAttribute(
                    typeof(ICryptoMgrEvents_Event), typeof(ComEventInterfaceAttribute));
                eventProvider = (ICryptoMgrEvents_Event)Activator.CreateInstance(attribute.EventProvider, this);
            }
            return eventProvider;
        }

        private static string KeyId(KEY_STORAGE_TYPE kst, string uuid)
        {
            return kst + "/" + uuid;
        }

        private void CheckOpen(int hdl)
        {
            if (refCount == 0 || hdl != handle)
            {
                throw new COMException("Handle " + hdl + " is not open", E_HANDLE);
            }
        }
    }
}
