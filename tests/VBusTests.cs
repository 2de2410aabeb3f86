/*
 * Tests VBusCredentialStore and VBusAccountSession serialization. A saved session must round-trip
 * through Load while none of its four values appears as UTF-8 text in the file. A file in the
 * older plain JSON form loads as no session and is deleted. Plain session JSON with only username
 * and token still deserializes, with the other values empty.
 */
using System.Text.Json;

namespace RenlaBex.Tests;

public class VBusTests
{
    [Fact]
    public void CredentialStoreKeepsNoPlainSecretAndClearsIt()
    {
        var store = new VBusCredentialStore(Run.TempDir());
        var session = new VBusAccountSession("测试账号", "vbus-test-token-0123456789", "10001", "测试昵称");
        store.Save(session);
        var stored = File.ReadAllBytes(store.CredentialPath);
        Assert.NotEmpty(stored);
        foreach (var secret in new[] { session.Username, session.Token, session.Uid, session.Nickname })
            Assert.DoesNotContain(Encoding.UTF8.GetString(stored), secret);
        Assert.Equal(session, store.Load());

        // After Clear the file is gone and Load returns null.
        store.Clear();
        Assert.False(File.Exists(store.CredentialPath));
        Assert.Null(store.Load());
    }

    [Fact]
    public void UnreadableCredentialFileLoadsAsNoSessionAndIsRemoved()
    {
        var store = new VBusCredentialStore(Run.TempDir());
        // Writes plain JSON straight into the credential path. Load treats it as unreadable,
        // returns null and removes the file.
        File.WriteAllText(store.CredentialPath, "{\"username\":\"旧账号\",\"token\":\"old-token\"}");
        Assert.Null(store.Load());
        Assert.False(File.Exists(store.CredentialPath));
    }

    [Fact]
    public void OlderSessionJsonWithOnlyUsernameAndTokenLoads()
    {
        var session = JsonSerializer.Deserialize<VBusAccountSession>(
            "{\"username\":\"旧账号\",\"token\":\"old-token\"}", new JsonSerializerOptions(JsonSerializerDefaults.Web));
        Assert.Equal(new VBusAccountSession("旧账号", "old-token", "", ""), session);
    }
}
