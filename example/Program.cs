/*
 * Runs the session and workstation-key interfaces end to end from the command line. It subscribes
 * to key changes and opens a session twice. It then fetches the CKS workstation key and its public
 * blob, encrypts the text to that blob and has the session unbind it again. Last, it generates a
 * user key and releases everything. Both interface variables point at one server object, so
 * handles, keys and handlers are shared between them. Exit code 2 means wrong arguments, and 1
 * means a failed key or certificate lookup.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using CryptoManagerLib;
using CryptoManagerLib.Stubs;

// Usage: WSKS_SECRET=<server secret> dotnet run --project example -- <secret> <text>
internal static class Program
{
    private static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: example <secret> <text>");
            return 2;
        }
        // A Windows caller writes `new SessionCryptoManager()` and `new WSKS()`; there is no COM
        // here, so both are the stand-in server, made with the server secret from WSKS_SECRET.
        CryptoManagerServer server = new CryptoManagerServer(Environment.GetEnvironmentVariable("WSKS_SECRET"));
        SessionCryptoManager manager = server;
        WSKS wsks = server;

        ICryptoMgrEvents_KeyChangedEventHandler onKeyChanged = uuid => Console.WriteLine("KeyChanged: " + uuid);
        ((ICryptoMgrEvents_Event)manager).KeyChanged += onKeyChanged;

        // Each Open below is matched by its own Close at the end, so both returned handles are
        // kept.
        int first = manager.Open();
        int second = manager.Open();
        Console.WriteLine("Open twice, GetRefCount: " + manager.GetRefCount(first));

        string keyuuid;
        // args[0] is checked against the server's secret. The key is requested before the
        // certificate so that its uuid is known for the unbind below.
        RETURN_CODE code = wsks.GetWSKSKey(args[0], KEY_TYPE.CKS, out keyuuid);
        Console.WriteLine("GetWSKSKey: " + code + " " + keyuuid);
        if (code != RETURN_CODE.WSKS_SUCCESS)
        {
            return 1;
        }
        byte[] certBlob;
        code = wsks.GetWSKSCert(args[0], KEY_TYPE.CKS, out certBlob);
        Console.WriteLine("GetWSKSCert: " + code);
        if (code != RETURN_CODE.WSKS_SUCCESS)
        {
            return 1;
        }

        RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider();
        publicKey.ImportCspBlob(certBlob);
        // The true argument selects OAEP padding with SHA-1, which limits the text to the key's
        // byte length minus 42. For a 2048-bit key that is 214 UTF-8 bytes, and longer text makes
        // Encrypt throw CryptographicException.
        byte[] bound = publicKey.Encrypt(Encoding.UTF8.GetBytes(args[1]), true);
        byte[] unbound = manager.KeyOperate(first, SESSION_KEY_OPERATION_TYPE.KEY_UNBIND, keyuuid,
            KEY_STORAGE_TYPE.KST_SYSTEM, false, null, bound, null, null);
        Console.WriteLine("KeyOperate KEY_UNBIND: " + Encoding.UTF8.GetString(unbound));

        // The arguments ask for a 2048-bit, unprotected, non-migratable key in user storage, with
        // zero schemes and usage. No password and a null uuid are passed, so the uuid comes back
        // as the result. If the server raises KeyChanged, the handler above prints it.
        string generated = wsks.GenerateKeyEx((uint)KEY_STORAGE_TYPE.KST_USER, 2048, 0, 0, 0, false, false, null, null);
        Console.WriteLine("GenerateKeyEx: " + generated);

        manager.Close(first);
        manager.Close(second);
        Console.WriteLine("Closed both handles");
        ((ICryptoMgrEvents_Event)manager).KeyChanged -= onKeyChanged;
        // The handler is removed before Dispose, so the release finds no connection left to drop.
        server.Dispose();
        return 0;
    }
}
