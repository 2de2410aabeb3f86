/*
 * Runs console self-checks of CustomerSupport parsing and caching and returns whether all of them
 * held. The Parse checks use JSON built from one two-item fixture by string replacement. They
 * cover generated and kept links, and expect InvalidDataException for bad group links and numbers.
 * The cache checks create CustomerSupport instances over one temporary directory with stubbed
 * fetch delegates. Those steps depend on each other, because later instances read what earlier
 * refreshes left behind, and the directory is removed at the end.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace RenlaBex;

internal static class CustomerSupportSelfCheck
{
    internal static async Task<bool> RunAsync()
    {
        bool passed = true;
        // Prints name=value and ANDs the result into passed, so every check still runs after a
        // failure and one false makes the whole result false.
        void Assert(string name, bool value)
        {
            Console.WriteLine($"{name}={value}");
            passed &= value;
        }

        Assert("contactDefaultsAreEmpty",
            CustomerSupport.Parse("{\"items\":[]}").Length == 0);
        // Replace inserts a groupLink right after the group item's kind, leaving the qq item
        // without one.
        var parsed = CustomerSupport.Parse("{\"managed\":true,\"items\":[{\"id\":\"test\",\"title\":\"测试客服\",\"kind\":\"qq\",\"number\":\"123456789\",\"placements\":[\"about\",\"vip_required\"]},{\"id\":\"group\",\"title\":\"测试反馈群\",\"kind\":\"group\",\"number\":\"987654321\",\"placements\":[\"about\",\"vip_required\"]}]}"
            .Replace("\"kind\":\"group\"", "\"kind\":\"group\",\"groupLink\":\"http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321\""));
        // Order must match the input items, not just the set of numbers.
        Assert("contactDefaultsContainOnlyCurrentQqAndGroup",
            parsed.Select(e => e.Number)
                .SequenceEqual(new[] { "123456789", "987654321" }));
        // The qq link is generated from the number, while the group link must come back unchanged.
        Assert("contactQqOpensDesktopProfileCardAndGroupPreservesInvitation",
            parsed[0].Link == "tencent://ntqq-open?subCmd=profile&action=openMiniBuddyProfile&actionParams={\"uin\":\"123456789\",\"sourceType\":\"QrCodeShareBuddyLink\"}"
            && parsed[1].Link == "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321");
        var oldServerData = CustomerSupport.Parse("{\"managed\":true,\"items\":[{\"id\":\"test\",\"title\":\"测试客服\",\"kind\":\"qq\",\"number\":\"123456789\",\"placements\":[\"about\",\"vip_required\"]},{\"id\":\"group\",\"title\":\"测试反馈群\",\"kind\":\"group\",\"number\":\"987654321\",\"placements\":[\"about\",\"vip_required\"]}]}"
            .Replace("\"kind\":\"qq\"", "\"kind\":\"qq\",\"link\":\"https://wpa.qq.com/msgrd?v=3&uin=999999999\""));
        // The qq item here carries a server link field, yet its Link must equal the generated one,
        // so that field is expected to be ignored.
        Assert("contactOldServerLinkCannotRestoreWebChat",
            oldServerData[0].Link == parsed[0].Link);
        Assert("contactQqUsesDesktopProtocolHandler",
            new Uri(parsed[0].Link).Scheme == "tencent");
        // A group item without groupLink is expected to get an empty Link, not a generated one.
        Assert("contactLegacyGroupDoesNotGenerateOldCardLink",
            oldServerData[1].Link.Length == 0);
        // Each variant changes one part of the valid invite. The changes are a suffix on the host,
        // a userinfo prefix, an explicit port, a group_code that differs from the item's number, a
        // repeated k, a fragment, an encoded newline, a malformed percent escape, a dot segment in
        // the path, another host, and another scheme.
        foreach (var unsafeUrl in new[]
        {
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321".Replace("qm.qq.com", "qm.qq.com.evil.example"),
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321".Replace("qm.qq.com", "user@qm.qq.com"),
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321".Replace("qm.qq.com", "qm.qq.com:80"),
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321".Replace("987654321", "123456789"),
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321&k=second",
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321#x",
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321".Replace("test%2Fkey+01", "bad%0Akey"),
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321".Replace("test%2Fkey+01", "bad%ZZkey"),
            "http://qm.qq.com/cgi-bin/qm/qr?_wv=1027&k=test-Key_01&authKey=test%2Fkey+01&noverify=0&group_code=987654321".Replace("/cgi-bin/", "/x/../cgi-bin/"),
            "https://wpa.qq.com/msgrd?v=3&uin=987654321",
            "tencent://AddContact/?uin=987654321"
        })
        {
            bool rejected = false;
            try
            {
                // JsonSerializer.Serialize turns the URL into a quoted, escaped JSON string before
                // it is spliced in.
                CustomerSupport.Parse("{\"managed\":true,\"items\":[{\"id\":\"test\",\"title\":\"测试客服\",\"kind\":\"qq\",\"number\":\"123456789\",\"placements\":[\"about\",\"vip_required\"]},{\"id\":\"group\",\"title\":\"测试反馈群\",\"kind\":\"group\",\"number\":\"987654321\",\"placements\":[\"about\",\"vip_required\"]}]}"
                    .Replace("\"kind\":\"group\"", $"\"kind\":\"group\",\"groupLink\":{JsonSerializer.Serialize(unsafeUrl)}"));
            }
            catch (System.IO.InvalidDataException) { rejected = true; }
            // Every variant reports under this one name, so the line prints once per variant.
            Assert("contactUnsafeGroupInviteRejected", rejected);
        }
        bool invalidQq = false;
        // Only the qq item's number contains 123456789, so only it becomes a value with & and =.
        // Exceptions other than InvalidDataException are not caught and fault RunAsync.
        try { CustomerSupport.Parse("{\"managed\":true,\"items\":[{\"id\":\"test\",\"title\":\"测试客服\",\"kind\":\"qq\",\"number\":\"123456789\",\"placements\":[\"about\",\"vip_required\"]},{\"id\":\"group\",\"title\":\"测试反馈群\",\"kind\":\"group\",\"number\":\"987654321\",\"placements\":[\"about\",\"vip_required\"]}]}".Replace("123456789", "12345&url=bad")); }
        catch (System.IO.InvalidDataException) { invalidQq = true; }
        Assert("contactNumberCannotInjectLinkParameters", invalidQq);

        // The "N" format gives 32 hex digits without hyphens, so each run gets its own empty
        // directory.
        var directory = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "haozhui-contact-test-" + Guid.NewGuid().ToString("N"));
        try
        {
            var contacts = new CustomerSupport(directory, () => Task.FromResult(
                "{\"managed\":true,\"items\":[{\"id\":\"edited\",\"title\":\"点击联系测试客服\",\"kind\":\"group\",\"number\":\"123456789\",\"placements\":[\"about\"]}]}"));
            // This successful refresh writes the state that the offline, bad and empty instances
            // below read from the same directory.
            await contacts.RefreshAsync();
            var contact = contacts.Entries("about").Single();
            Assert("contactRemoteTitleTypeAndNumberApplyTogether",
                contact.Title == "点击联系测试客服" && contact.Kind == "group" && contact.Number == "123456789");
            Assert("contactPlacementDoesNotLeakIntoOtherPages",
                contacts.Entries("vip_required").Length == 0);
            // The fetch fails with IOException, so the entry can only come from what the first
            // instance stored.
            var offline = new CustomerSupport(directory, () => Task.FromException<string>(new System.IO.IOException("fixture offline")));
            await offline.RefreshAsync();
            Assert("contactOfflineRestartKeepsLastValidDirectory",
                offline.Entries("about").Single().Number == "123456789");
            // The reply has no items, so it is expected to leave the stored entry in place.
            var bad = new CustomerSupport(directory, () => Task.FromResult("{}"));
            await bad.RefreshAsync();
            Assert("contactInvalidReplyCannotOverwriteDirectory",
                bad.Entries("about").Single().Number == "123456789");
            // An empty item list is valid and clears stale entries instead of
            // bringing local defaults back.
            var empty = new CustomerSupport(directory, () => Task.FromResult("{\"items\":[]}"));
            await empty.RefreshAsync();
            // The second instance is never refreshed, so it shows what the empty reply stored.
            Assert("contactEmptyConfigRemovesEntriesWithoutRestoringDefaults",
                empty.Entries("about").Length == 0 &&
                new CustomerSupport(directory, () => Task.FromResult("{}")).Entries("about").Length == 0);

            // A corrupt cache, or one that lacks the managed marker, must not
            // restore entries when the network fails.
            foreach (var corrupt in new[]
            {
                "broken",
                "{\"managed\":true,\"items\":[{\"id\":\"test\",\"title\":\"测试客服\",\"kind\":\"qq\",\"number\":\"123456789\",\"placements\":[\"about\",\"vip_required\"]},{\"id\":\"group\",\"title\":\"测试反馈群\",\"kind\":\"group\",\"number\":\"987654321\",\"placements\":[\"about\",\"vip_required\"]}]}".Replace("\"managed\":true,", "")
            })
            {
                // The cache file is overwritten directly, first with non-JSON and then with the
                // fixture minus managed, before an offline refresh.
                System.IO.File.WriteAllText(System.IO.Path.Combine(directory, "customer_support.json"), corrupt);
                var stale = new CustomerSupport(directory, () => Task.FromException<string>(new System.IO.IOException("offline")));
                await stale.RefreshAsync();
                Assert("contactCorruptOrUnmanagedCacheCannotRestoreDefaults", stale.Entries("about").Length == 0);
            }
        }
        finally
        {
            // Remove the temporary fixture directory.
            if (System.IO.Directory.Exists(directory))
            {
                // Files are deleted first because Directory.Delete without recursion requires an
                // empty directory.
                foreach (var file in System.IO.Directory.GetFiles(directory))
                    System.IO.File.Delete(file);
                System.IO.Directory.Delete(directory);
            }
        }

        return passed;
    }
}
