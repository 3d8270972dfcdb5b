/*
 * Tests the session, workstation-key and event interfaces through properties that all return one
 * CryptoManagerServer. xUnit builds a new JobTests instance for each Fact, so every test starts
 * with no keys, no open handles and no handlers. The helpers make an unprotected 1024-bit user key
 * and encrypt text to the current CKS public blob. The KeyOperate tests then unbind that text and
 * compare it with the original.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using CryptoManagerLib;
using CryptoManagerLib.Stubs;
using Xunit;

public class JobTests
{
    private const string Secret = "secret";

    // Where a Windows caller creates the COM classes, the tests use the stand-in server.
    private readonly CryptoManagerServer server = new CryptoManagerServer(Secret);
    private SessionCryptoManager Manager { get { return server; } }
    private WSKS Wsks { get { return server; } }
    private ICryptoMgrEvents_Event Events { get { return server; } }

    private string GenerateUserKey()
    {
        // An empty uuid, like null, makes the server choose a new one. Each call therefore adds a
        // distinct key and raises exactly one KeyChanged.
        return Wsks.GenerateKeyEx((uint)KEY_STORAGE_TYPE.KST_USER, 1024, 0, 0, 0, false, false, null, "");
    }

    private byte[] BindToWorkstationKey(string text)
    {
        byte[] certBlob;
        // This only succeeds after GetWSKSKey has created the CKS key. Before that, the lookup
        // reports WSKS_KEY_NOT_EXIST.
        Assert.Equal(RETURN_CODE.WSKS_SUCCESS, Wsks.GetWSKSCert(Secret, KEY_TYPE.CKS, out certBlob));
        RSACryptoServiceProvider publicKey = new RSACryptoServiceProvider();
        publicKey.ImportCspBlob(certBlob);
        return publicKey.Encrypt(Encoding.UTF8.GetBytes(text), true);
    }

    [Fact]
    public void SessionHandles()
    {
        int hdl = Manager.Open();
        // Opening twice must return the same handle and raise the count to 2. After the second
        // Close the count is 0, so the handle is no longer open and GetRefCount throws.
        Assert.Equal(hdl, Manager.Open());
        Assert.Equal(2, Manager.GetRefCount(hdl));
        Manager.Close(hdl);
        Assert.Equal(1, Manager.GetRefCount(hdl));
        Manager.Close(hdl);
        Assert.Throws<COMException>(() => Manager.GetRefCount(hdl));
    }

    [Fact]
    public void WorkstationKeyAndCertificate()
    {
        string keyuuid;
        byte[] certBlob;
        // A wrong secret must fail before any key is made and leave the out value null. The
        // certificate lookup before any key exists gives null as well.
        Assert.Equal(RETURN_CODE.WSKS_BADSECRET, Wsks.GetWSKSKey("wrong", KEY_TYPE.CKS, out keyuuid));
        Assert.Null(keyuuid);
        Assert.Equal(RETURN_CODE.WSKS_KEY_NOT_EXIST, Wsks.GetWSKSCert(Secret, KEY_TYPE.CKS, out certBlob));
        Assert.Null(certBlob);
        Assert.Equal(RETURN_CODE.WSKS_SUCCESS, Wsks.GetWSKSKey(Secret, KEY_TYPE.CKS, out keyuuid));
        string again;
        // A second request returns the same uuid, so only one workstation key is made per type.
        Assert.Equal(RETURN_CODE.WSKS_SUCCESS, Wsks.GetWSKSKey(Secret, KEY_TYPE.CKS, out again));
        Assert.Equal(keyuuid, again);
        Assert.Equal(RETURN_CODE.WSKS_SUCCESS, Wsks.GetWSKSCert(Secret, KEY_TYPE.CKS, out certBlob));
        Assert.NotNull(certBlob);
    }

    [Fact]
    public void KeyOperationUnbindsWithTheKeyFromItsStorage()
    {
        string keyuuid;
        Wsks.GetWSKSKey(Secret, KEY_TYPE.CKS, out keyuuid);
        byte[] bound = BindToWorkstationKey("text");
        int hdl = Manager.Open();
        byte[] unbound = Manager.KeyOperate(hdl, SESSION_KEY_OPERATION_TYPE.KEY_UNBIND, keyuuid, KEY_STORAGE_TYPE.KST_SYSTEM, false, null, bound, null, null);
        Assert.Equal("text", Encoding.UTF8.GetString(unbound));
        // The same uuid fails in user storage, because keys are found by storage and uuid
        // together.
        Assert.Throws<COMException>(() => Manager.KeyOperate(hdl, SESSION_KEY_OPERATION_TYPE.KEY_UNBIND, keyuuid, KEY_STORAGE_TYPE.KST_USER, false, null, bound, null, null));
    }

    [Fact]
    public void KeyGeneration()
    {
        List<string> changed = new List<string>();
        Events.KeyChanged += changed.Add;
        string uuid = GenerateUserKey();
        Assert.Equal(new[] { uuid }, changed);

        // A protected key put in place of the workstation key, so that data can be bound to it.
        string keyuuid;
        Wsks.GetWSKSKey(Secret, KEY_TYPE.CKS, out keyuuid);
        // Generating into system storage under the workstation key's uuid replaces that entry. The
        // CKS blob and the bind below then use the new password-protected key, so only the
        // matching password unbinds it.
        Wsks.GenerateKeyEx((uint)KEY_STORAGE_TYPE.KST_SYSTEM, 1024, 0, 0, 0, false, true, "pw", keyuuid);
        byte[] bound = BindToWorkstationKey("text");
        int hdl = Manager.Open();
        Assert.Throws<COMException>(() => Manager.KeyOperate(hdl, SESSION_KEY_OPERATION_TYPE.KEY_UNBIND, keyuuid, KEY_STORAGE_TYPE.KST_SYSTEM, true, "wrong", bound, null, null));
        byte[] unbound = Manager.KeyOperate(hdl, SESSION_KEY_OPERATION_TYPE.KEY_UNBIND, keyuuid, KEY_STORAGE_TYPE.KST_SYSTEM, true, "pw", bound, null, null);
        Assert.Equal("text", Encoding.UTF8.GetString(unbound));
    }

    [Fact]
    public void KeyChangedHandlersAreAddedAndRemoved()
    {
        List<string> first = new List<string>();
        List<string> second = new List<string>();
        ICryptoMgrEvents_KeyChangedEventHandler firstHandler = first.Add;
        ICryptoMgrEvents_KeyChangedEventHandler secondHandler = second.Add;
        Events.KeyChanged += firstHandler;
        Events.KeyChanged += secondHandler;
        string uuid = GenerateUserKey();
        Assert.Equal(new[] { uuid }, first);
        Assert.Equal(new[] { uuid }, second);

        Events.KeyChanged -= firstHandler;
        // Removing a delegate that was never added must do nothing and leave the second handler
        // subscribed.
        Events.KeyChanged -= (ICryptoMgrEvents_KeyChangedEventHandler)(u => { });
        GenerateUserKey();
        Assert.Single(first);
        Assert.Equal(2, second.Count);

        Events.KeyChanged -= secondHandler;
        GenerateUserKey();
        Assert.Equal(2, second.Count);

        // A handler can be added again after its removal, and it then receives the next event,
        // which becomes first[1].
        Events.KeyChanged += firstHandler;
        uuid = GenerateUserKey();
        Assert.Equal(uuid, first[1]);
    }

    [Fact]
    public void DisposeUnadvisesEveryHandler()
    {
        List<string> changed = new List<string>();
        Events.KeyChanged += changed.Add;
        // Dispose drops every subscribed handler, so the key generated afterwards reaches none of
        // them.
        server.Dispose();
        GenerateUserKey();
        Assert.Empty(changed);
    }
}
