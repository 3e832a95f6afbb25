/*
 * Exercises EDSCom's project check and usage log against RegistrationServer, started on a free
 * loopback port after the static ApplicationDefaults URLs are pointed at it. CheckRequestFrom
 * sends a real HTTP request, so EDSCom reads the project URL from a live HttpListenerRequest. The
 * database is initialised once in the static constructor. Hosts carry a new GUID, so rows saved by
 * earlier runs cannot affect a test. The URLs and Utilities.clientIpRouteAddress are static, so
 * tests that reach the server set them first.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading.Tasks;
using DigitalSignApp;
using DscListnerApp;
using DscListnerApp.ClassFiles;
using WpfDscListnerApp.Classfiles;
using Xunit;

namespace WpfDscListnerApp.Tests
{
    // Job 4 (the calling project is checked) and the usage log of job 6, through EDSCom as WebService calls it.
    public class ProjectCheckTests
    {
        static ProjectCheckTests()
        {
            new DaLayer().InitializeDB(); // as WebService does when it starts
        }

        /// <summary>
        /// Binding port 0 lets the system pick a free port, which is read and released for the
        /// caller to bind.
        /// </summary>
        private static int FreePort()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        private static HttpListener StartServer(string logFile, params string[] registeredUrls)
        {
            int port = FreePort();
            // These URLs stay set for the rest of the process, so later EDSCom calls go to this
            // server until another test replaces them.
            ApplicationDefaults.verifyProjectUrl = "http://127.0.0.1:" + port + "/api/common/isregisteredfordsc";
            ApplicationDefaults.uploadLogUrl = "http://127.0.0.1:" + port + "/api/common/submitlog";
            return RegistrationServer.Program.Start(port, logFile, registeredUrls);
        }

        // The project check of a request sent from a page at referrer (none when null), as ProcessRequest makes it.
        private static async Task<ProjectStatus> CheckRequestFrom(string referrer)
        {
            HttpListener service = new HttpListener();
            string prefix = "http://localhost:" + FreePort() + "/";
            service.Prefixes.Add(prefix);
            service.Start();
            using (HttpClient client = new HttpClient())
            {
                HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, prefix + "checkservice");
                if (referrer != null)
                    request.Headers.Referrer = new Uri(referrer);
                // The send is started but not awaited, since its response only arrives after the
                // context below is answered and closed.
                Task<HttpResponseMessage> sent = client.SendAsync(request);
                HttpListenerContext context = await service.GetContextAsync();
                EDSCom edsCom = new EDSCom();
                ApplicationContent edsRequest = new ApplicationContent { projectUrl = edsCom.GetApplicationUrl(context.Request) };
                ApplicationContent result = await edsCom.VerifyProjectAsync(edsRequest);
                // Closing the response completes sent, and stopping the listener releases its
                // port.
                context.Response.Close();
                await sent;
                service.Stop();
                return result.projectStatus;
            }
        }

        [Fact]
        public async Task LocalhostAndNoReferrerAreLocal()
        {
            // A localhost referrer and a request with no referrer are both expected to be Local.
            Assert.Equal(ProjectStatus.Local, await CheckRequestFrom("http://localhost:4200/form"));
            Assert.Equal(ProjectStatus.Local, await CheckRequestFrom(null));
        }

        [Fact]
        public async Task RegisteredProjectIsSavedAndFoundLocallyWithServerStopped()
        {
            // A fresh GUID keeps the host out of the local database, so the first answer has to
            // come from the server.
            string host = "registered-" + Guid.NewGuid().ToString("N") + ".example";
            HttpListener server = StartServer(Path.GetTempFileName(), host);
            Assert.Equal(ProjectStatus.Registered, await CheckRequestFrom("https://" + host + "/sign"));
            // With the server stopped, the second Registered answer can only come from the project
            // saved locally by the first check.
            server.Stop();
            Assert.True(new DaLayer().CheckProjectLocal(host));
            Assert.Equal(ProjectStatus.Registered, await CheckRequestFrom("https://" + host + "/sign"));
        }

        [Fact]
        public void SavingAProjectTwiceFailsAndIsLogged()
        {
            string host = "saved-" + Guid.NewGuid().ToString("N") + ".example";
            DaLayer dl = new DaLayer();
            // The first save succeeds; saving the same host again is expected to fail and log
            // SQLite's unique-constraint error for projectstatus.projectUrl.
            Assert.True(dl.SaveProject(host, 1, 0));
            Assert.False(dl.SaveProject(host, 1, 0));
            Assert.Contains("UNIQUE constraint failed: projectstatus.projectUrl", File.ReadAllText(AppDomain.CurrentDomain.BaseDirectory + "log.txt"));
        }

        [Fact]
        public async Task OtherProjectIsUnregistered()
        {
            HttpListener server = StartServer(Path.GetTempFileName(), "registered.example");
            // The server knows only registered.example, so any other host is expected to be
            // Unregistered.
            Assert.Equal(ProjectStatus.Unregistered, await CheckRequestFrom("https://other-" + Guid.NewGuid().ToString("N") + ".example/"));
            server.Stop();
        }

        [Fact]
        public async Task UsageLogReachesServerWithClientIp()
        {
            string logFile = Path.GetTempFileName();
            HttpListener server = StartServer(logFile);
            // The log entry's clientIp is expected to be this static value.
            Utilities.clientIpRouteAddress = "127.0.0.1";
            ApplicationContent edsRequest = new ApplicationContent { projectUrl = "project.example", isSigned = true, documentType = "PDF", pageCount = 2 };
            Assert.True(await new EDSCom().UploadLogAsync(edsRequest));
            server.Stop();
            // The server writes each body as one line, so the JSON can be matched as compact
            // substrings without spaces.
            string entry = File.ReadAllText(logFile);
            Assert.Contains("\"projectUrl\":\"project.example\"", entry);
            Assert.Contains("\"clientIp\":\"127.0.0.1\"", entry);
        }
    }
}
