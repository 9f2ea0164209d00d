/*
 * Runs the service once for the ServiceTests class through ServiceFixture and drives its HTTP API
 * as different Basic-auth users. Before the service starts, the fixture saves and deletes the
 * stored settings and batch files. In Dispose it stops the service and writes back the saved
 * contents, or leaves a file absent if it did not exist before. Send wraps each request, asserts
 * the status and parses JSON replies. Each test reads its changes back through the same API.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using Cyverex.Migrator.ExchangeHybrid;
using Cyverex.Migrator.Service;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Cyverex.Migrator.Tests
{
    /// <summary>
    /// Runs the service on a free port beside the directory stand-in, from empty settings and no
    /// pending batches; the stored files are put back afterwards.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public static readonly string SettingsPath = Path.Combine(PendingBatchManager.ConfigFolder, "settings.json");
        /// <summary>
        /// Paired by index with savedContents, where null means the file did not exist before the
        /// run.
        /// </summary>
        private readonly string[] savedFiles = { SettingsPath, Path.Combine(PendingBatchManager.ConfigFolder, "batches.json") };
        private readonly string[] savedContents;
        private readonly ServiceApp app;

        public ServiceFixture()
        {
            savedContents = savedFiles.Select(f => File.Exists(f) ? File.ReadAllText(f) : null).ToArray();
            // File.Delete does nothing for an absent file, so the service always starts with no
            // settings and no pending batches.
            Array.ForEach(savedFiles, File.Delete);
            Environment.SetEnvironmentVariable("MIGRATOR_EXO_ENDPOINTS", Path.Combine(TestHosts.RepoRoot, "stubs", "System.Management.Automation", "endpoints.json"));
            // The trailing slash matters: HttpClient resolves the tests' relative paths against
            // BaseAddress, and without it the last segment would be replaced.
            Url = $"http://127.0.0.1:{TestHosts.FreePort()}/DaltatorMigration/";
            app = new ServiceApp();
            app.Start(Url);
        }

        /// <summary>
        /// The port lives in a static Lazy, so this instance uses the same directory server as
        /// every other LdapStandIn.
        /// </summary>
        public LdapStandIn Directory { get; } = new LdapStandIn();

        public string Url { get; }

        public HttpClient Client(string user)
        {
            var client = new HttpClient { BaseAddress = new Uri(Url) };
            // The password part is always "any"; the tests tell callers apart only by user name.
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.ASCII.GetBytes(user + ":any")));
            // Mono may hang at exit while a kept-alive connection is open.
            client.DefaultRequestHeaders.ConnectionClose = true;
            return client;
        }

        public void Dispose()
        {
            app.Stop();
            for (int i = 0; i < savedFiles.Length; i++)
            {
                // Deleting first ensures that a file absent before the run is absent again
                // afterwards.
                File.Delete(savedFiles[i]);
                if (savedContents[i] != null)
                {
                    File.WriteAllText(savedFiles[i], savedContents[i]);
                }
            }
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;
        private readonly HttpClient root;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
            root = service.Client("root");
        }

        /// <summary>
        /// With no expected status any 2xx code passes; otherwise the code must match exactly. The
        /// failure message carries the method, path, status and body. Bodies starting with { or [
        /// are returned parsed, and anything else as a string token.
        /// </summary>
        private JToken Send(HttpMethod method, string path, object body = null, HttpStatusCode? expected = null)
        {
            var request = new HttpRequestMessage(method, path);
            if (body != null)
            {
                request.Content = new StringContent(JToken.FromObject(body).ToString(), Encoding.UTF8, "application/json");
            }
            var response = root.SendAsync(request).Result;
            var text = response.Content.ReadAsStringAsync().Result;
            Assert.True(expected == null ? response.IsSuccessStatusCode : expected == response.StatusCode, $"{method} {path}: {response.StatusCode} {text}");
            return text.StartsWith("{") || text.StartsWith("[") ? JToken.Parse(text) : text;
        }

        [Fact]
        public void AdministratorsAreServedAndOthersRefused()
        {
            Assert.Equal("root", (string)Send(HttpMethod.Get, "api/sessions/current")["name"]);
            Assert.Equal("root", (string)Send(HttpMethod.Get, "api/sessions")[0]["name"]);
            // An authenticated user outside the administrators gets 403. A request with no
            // Authorization header gets 401 and needs the full URL because it has no BaseAddress.
            Assert.Equal(HttpStatusCode.Forbidden, service.Client("nobody").GetAsync("api/sessions/current").Result.StatusCode);
            var anonymous = new HttpClient();
            anonymous.DefaultRequestHeaders.ConnectionClose = true;
            Assert.Equal(HttpStatusCode.Unauthorized, anonymous.GetAsync(service.Url + "api/batches").Result.StatusCode);
        }

        [Fact]
        public void PageAndDebugLogAreServed()
        {
            var page = root.GetStringAsync("").Result;
            Assert.Contains("api/sessions/current", page);
            Assert.Contains("api/batches", page);
            // The startup line contains the URL chosen by the fixture, which ties the log to this
            // service instance.
            Assert.Contains("Starting the service at " + service.Url, (string)Send(HttpMethod.Get, "api/debuglog"));
        }

        [Fact]
        public void ConnectionSettingsAreStoredAndShownWithoutPasswords()
        {
            Send(HttpMethod.Put, "api/settings/exchonprem", new { ewsUrl = "https://mail.example.test/EWS/Exchange.asmx", userName = "svc", password = "secret-1" });
            // This PUT omits the password. The file check below shows the earlier password is
            // still stored, while the GETs never return it.
            Send(HttpMethod.Put, "api/settings/exchonprem", new { ewsUrl = "https://ews.example.test/EWS/Exchange.asmx", userName = "svc" });

            var shown = Send(HttpMethod.Get, "api/settings/exchonprem");
            Assert.Equal("https://ews.example.test/EWS/Exchange.asmx", (string)shown["ewsUrl"]);
            Assert.Null((string)shown["password"]);
            Assert.Equal("svc", (string)Send(HttpMethod.Get, "api/settings")["exchonprem"]["userName"]);
            Assert.Contains("secret-1", File.ReadAllText(ServiceFixture.SettingsPath));

            // Unknown settings sections give 404 for both reading and writing.
            Send(HttpMethod.Get, "api/settings/unknown", expected: HttpStatusCode.NotFound);
            Send(HttpMethod.Put, "api/settings/unknown", new { }, HttpStatusCode.NotFound);
        }

        [Fact]
        public void SecurityGroupsAreStoredBySid()
        {
            Send(HttpMethod.Put, "api/settings/security", new { adminGroupName = @"BUILTIN\Administrators", userGroupName = @"BUILTIN\Users" });
            // An unresolvable group name is rejected with 500, and the reads below show the values
            // from the first PUT are still stored.
            Send(HttpMethod.Put, "api/settings/security", new { adminGroupName = @"BUILTIN\Administrators", userGroupName = "NoSuchGroup" }, HttpStatusCode.InternalServerError);

            var security = Send(HttpMethod.Get, "api/settings/security");
            // Names are stored as the SIDs of the built-in Administrators and Users groups, and
            // the group name is returned as it was entered.
            Assert.Equal("S-1-5-32-544", (string)security["adminGroupSid"]);
            Assert.Equal("S-1-5-32-545", (string)security["userGroupSid"]);
            Assert.Equal(@"BUILTIN\Users", (string)security["userGroupName"]);
        }

        [Fact]
        public void BatchesAreCreatedChangedStartedAndRemoved()
        {
            Send(HttpMethod.Put, "api/settings/activedirectory", new { domain = service.Directory.Domain });
            Send(HttpMethod.Put, "api/settings/exchonline", new { userName = "admin@tenant.test", password = "pw", defaultEmailDomain = "tenant.mail.test" });

            // The filter combines a name term with an attribute:value term, so only the Sales
            // users among the "jo" matches come back.
            var onPremises = Send(HttpMethod.Get, "api/mailusers?type=exchonprem&filter=jo department:Sales");
            Assert.Equal(new[] { "John Smith", "Mary Jones" }, onPremises.Select(u => (string)u["displayName"]).OrderBy(n => n));
            Assert.Equal("exchonprem", (string)onPremises[0]["type"]);

            Send(HttpMethod.Post, "api/batches", new { batchName = "api-batch", emailAddresses = new[] { "john.smith@example.test" }, plannedStart = DateTime.UtcNow.AddDays(1) });
            var pending = Send(HttpMethod.Get, "api/batches?filter=pending").Single(b => (string)b["batchName"] == "api-batch");
            // Once John Smith belongs to a batch he drops out of the search, leaving only Mary
            // Jones.
            Assert.Equal("Mary Jones", (string)Send(HttpMethod.Get, "api/mailusers?type=exchonprem&filter=jo department:Sales").Single()["displayName"]);

            // Posting to a batch ID replaces its address list. With startNow the batch starts at
            // once and moves from the pending list to the started ones with both users.
            Send(HttpMethod.Post, "api/batches/" + pending["batchId"], new { emailAddresses = new[] { "john.smith@example.test", "mary.jones@example.test" }, startNow = true });
            var started = Send(HttpMethod.Get, "api/batches").Single(b => (string)b["batchName"] == "api-batch");
            Assert.Equal(2, (int)started["totalCount"]);
            Assert.DoesNotContain(Send(HttpMethod.Get, "api/batches?filter=pending"), b => (string)b["batchName"] == "api-batch");

            Send(HttpMethod.Delete, "api/batchusers/mary.jones@example.test");
            Assert.Equal(new[] { "john.smith@example.test" }, Send(HttpMethod.Get, "api/batchusers").Where(u => (string)u["batch"] == "api-batch").Select(u => (string)u["identity"]));

            // Deleting a batch goes through a POST with batchAction, not the DELETE verb.
            Send(HttpMethod.Post, "api/batches", new { batchAction = "delete", batchId = started["batchId"] });
            Assert.DoesNotContain(Send(HttpMethod.Get, "api/batches"), b => (string)b["batchName"] == "api-batch");
        }
    }
}
