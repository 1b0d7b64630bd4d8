/*
 * Builds a kiosk workspace with the compiled program under mono and serves it for xunit tests that
 * check the folder tree, the served view and states, and receipt rendering. Server runs `/cmd
 * create`, writes a view and state files that exercise nested includes, ids and invalid JSON, then
 * starts `/cmd run` on a free port and polls until it answers. Through IClassFixture one Server is
 * shared by all tests of JalteTorTests and disposed after them, which kills the process and
 * deletes the workspace.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Xunit;

namespace JalteTor.Tests
{
    // a workspace made by `/cmd create`, filled by hand, served by `/cmd run` as the README starts it
    public class Server : IDisposable
    {
        /// <summary>
        /// Four levels up from the test output folder; Start runs bin/Debug/net48/JalteTor.exe
        /// relative to it, so that build must exist before the tests run.
        /// </summary>
        public static readonly string Src = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../src"));
        public readonly string Workspace = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        public readonly HttpClient Http = new HttpClient();
        Process process;

        static Process Start(string args)
        {
            return Process.Start(new ProcessStartInfo("mono", "bin/Debug/net48/JalteTor.exe " + args) { UseShellExecute = false, WorkingDirectory = Src });
        }

        public Server()
        {
            // Waiting for create matters: File.WriteAllText does not make folders, so views and
            // the states subfolders must already exist.
            Start("/cmd create /ws " + Workspace).WaitForExit();
            File.WriteAllText(Path.Combine(Workspace, "views/index.html"), "<h1>kiosk</h1>");
            // start includes menu, which includes items, so the state test proves includes resolve
            // two levels deep.
            File.WriteAllText(Path.Combine(Workspace, "states/example/start.json"), "{ \"menu\": include(chunk/menu.json) }");
            File.WriteAllText(Path.Combine(Workspace, "states/chunk/menu.json"), "{ \"items\": include(chunk/items.json) }");
            File.WriteAllText(Path.Combine(Workspace, "states/chunk/items.json"), "[\"coffee\"]");
            // A state with its own id, which the test expects kept rather than replaced by its
            // path.
            File.WriteAllText(Path.Combine(Workspace, "states/base/named.json"), "{ \"id\": \"own\" }");
            // Invalid JSON, which the test expects to give a 500.
            File.WriteAllText(Path.Combine(Workspace, "states/base/broken.json"), "not json");

            // Binding port 0 lets the OS pick a free port; the listener is stopped so the server
            // can bind it.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            process = Start("/cmd run /ws " + Workspace + " /port " + port);
            Http.BaseAddress = new Uri("http://localhost:" + port);
            // Up to 120 tries 500 ms apart, about a minute, stopping early if the process exits.
            // Any HTTP answer, even an error status, counts as started, since GetAsync throws only
            // when the connection fails.
            for (int i = 0; i < 120 && !process.HasExited; i++)
            {
                try { Http.GetAsync("/").Wait(); return; }
                catch (AggregateException) { Thread.Sleep(500); }
            }
            throw new Exception("the server did not start");
        }

        public Task<HttpResponseMessage> PostJson(string url, string json)
        {
            return Http.PostAsync(url, new StringContent(json, Encoding.UTF8, "application/json"));
        }

        public void Dispose()
        {
            process.Kill();
            Directory.Delete(Workspace, true);
        }
    }

    public class JalteTorTests : IClassFixture<Server>
    {
        Server server;

        public JalteTorTests(Server server)
        {
            this.server = server;
        }

        [Fact]
        public void CreateMakesTheWorkspaceTree()
        {
            foreach (string dir in new[] { "states/chunk", "states/base", "states/config", "states/example",
                "public/audio", "public/images/receipts", "public/libs", "public/style", "views", "receipt" })
                Assert.True(Directory.Exists(Path.Combine(server.Workspace, dir)), dir);
        }

        [Fact]
        public async Task RunServesTheViewAndStates()
        {
            // The root path serves views/index.html unchanged.
            Assert.Equal("<h1>kiosk</h1>", await server.Http.GetStringAsync("/"));

            JObject state = JObject.Parse(await server.Http.GetStringAsync("/state/example/start"));
            Assert.Equal("coffee", (string)state["menu"]["items"][0]);
            // start.json has no id, so the server adds its path under states as the id.
            Assert.Equal("example/start", (string)state["id"]);
            Assert.Equal("own", (string)JObject.Parse(await server.Http.GetStringAsync("/state/base/named"))["id"]);

            Assert.Equal(HttpStatusCode.NotFound, (await server.Http.GetAsync("/state/base/missing")).StatusCode);
            Assert.Equal(HttpStatusCode.InternalServerError, (await server.Http.GetAsync("/state/base/broken")).StatusCode);
        }

        [Fact]
        public async Task ReceiptIsRenderedToAGrayPng()
        {
            var answer = await server.PostJson("/receipt", "{ \"rawhtml\": \"<h2>Kiosk</h2><p>Coffee 2.50</p><p>Total 2.50</p>\", \"width\": 300 }");
            string url = (string)JObject.Parse(await answer.Content.ReadAsStringAsync())["url"];
            // The rendered receipt is stored under the fixed name receipt.png in
            // public/images/receipts.
            Assert.Equal("/images/receipts/receipt.png", url);

            using (var png = new Bitmap(await server.Http.GetStreamAsync(url)))
            {
                Assert.Equal(300, png.Width);
                int dark = 0;
                for (int x = 0; x < png.Width; x++)
                    for (int y = 0; y < png.Height; y++)
                    {
                        Color c = png.GetPixel(x, y);
                        // Every pixel must have equal red, green and blue, that is, be gray.
                        Assert.True(c.R == c.G && c.G == c.B);
                        // Pixels darker than half intensity count as drawn text; at least one
                        // proves the HTML was rendered, not just a blank image.
                        if (c.R < 128) dark++;
                    }
                Assert.True(dark > 0);
            }

            // A receipt without a width must be refused.
            Assert.False((await server.PostJson("/receipt", "{ \"rawhtml\": \"<p>no width</p>\" }")).IsSuccessStatusCode);
        }
    }
}
