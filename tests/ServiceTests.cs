/*
 * Starts the real service process once for the class, with one seeded layout, and drives its HTTP
 * routes with WebClient. Replies are JSON objects with success, status and a data field that holds
 * a JSON string, which GetJson parses a second time. Tests share the fixture's folders, so counts
 * and file checks read the folder state at the moment of the check. xUnit runs tests within one
 * class one after another.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Newtonsoft.Json.Linq;
using Xunit;

namespace QooxdooLayoutService.Tests
{
    // The service started as Program starts it, on 127.0.0.1 at a free port, once for this class.
    public class ServiceFixture : IDisposable
    {
        public readonly Install App = new Install();
        public readonly string Url;

        public ServiceFixture()
        {
            // Binding to port 0 lets the OS choose a free port. The listener is stopped at once so
            // the service can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();

            Url = "http://127.0.0.1:" + port + "/";
            // The config names the port, the layouts folder, the folder for the generated class,
            // and the class name app.Layouts.
            App.WriteConfig(port, App.JsonDir, App.QxDir, "app.Layouts");
            // The seeded layout "first" is the one the list and read tests expect to find.
            File.WriteAllText(Path.Combine(App.JsonDir, "first.json"), "{ \"objname\": \"first\", \"objcontainer\": { \"objclass\": \"qx.ui.form.Button\" } }");
            App.Start("");
            // Requests are only sent once the process has logged its running banner.
            App.WaitFor("-= SERVICE IS RUNNING =-");
        }

        public string Get(string route)
        {
            return new WebClient().DownloadString(Url + route);
        }

        // The reply, with its data string parsed as JSON too.
        public JObject GetJson(string route)
        {
            JObject reply = JObject.Parse(Get(route));
            // data arrives as a string, so it is replaced by its parsed object. This throws if
            // data is not a JSON object string.
            reply["data"] = JObject.Parse((string)reply["data"]);
            return reply;
        }

        public void Dispose()
        {
            App.Stop();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        private readonly ServiceFixture service;

        public ServiceTests(ServiceFixture service)
        {
            this.service = service;
        }

        private int LayoutCount()
        {
            return Directory.GetFiles(service.App.JsonDir, "*.json").Length;
        }

        private void AssertClassBaked(JToken result)
        {
            Assert.Equal(service.App.QxDir + "/Layouts.js", (string)result["path"]);
            // files should equal the number of .json files present now, so a bake is expected to
            // include every layout in the folder.
            Assert.Equal(LayoutCount(), (int)result["files"]);
            Assert.True(File.Exists(service.App.QxDir + "/Layouts.js"));
        }

        [Fact]
        public void MainPageListsTheRoutes()
        {
            JObject reply = service.GetJson("");
            Assert.True((bool)reply["success"]);
            Assert.NotNull(reply["data"]["GET /initservice"]);
            Assert.NotNull(reply["data"]["GET /layouts"]);
            Assert.NotNull(reply["data"]["GET /layouts/{name}"]);
        }

        [Fact]
        public void LayoutsListsNamesWithReadonlyFlag()
        {
            JObject reply = service.GetJson("layouts");
            Assert.True((bool)reply["success"]);
            Assert.False((bool)reply["data"]["names"]["first"]["readonly"]);
        }

        [Fact]
        public void LayoutReadGivesContentOrNotFound()
        {
            JObject reply = service.GetJson("layouts/first");
            Assert.True((bool)reply["success"]);
            Assert.Equal(File.ReadAllText(Path.Combine(service.App.JsonDir, "first.json")), (string)reply["data"]["content"]);

            reply = service.GetJson("layouts/unknown");
            Assert.False((bool)reply["success"]);
            Assert.Equal("Not found: 'unknown'", (string)reply["status"]);
        }

        [Fact]
        public void SaveContentWritesTheLayoutAndBakesTheClass()
        {
            string content = "{ \"objname\": \"saved\", \"objcontainer\": { \"objclass\": \"qx.ui.basic.Label\" } }";
            // The layout text is escaped so its braces and quotes survive as a query value.
            JObject reply = service.GetJson("layouts/saved?savecontent=" + Uri.EscapeDataString(content));

            Assert.True((bool)reply["success"]);
            Assert.Equal(content, File.ReadAllText(Path.Combine(service.App.JsonDir, "saved.json")));
            AssertClassBaked(reply["data"]["qooxdoojavascriptclassresult"]);
            Assert.Contains("saved: function", File.ReadAllText(service.App.QxDir + "/Layouts.js"));
        }

        [Fact]
        public void DeleteRemovesTheLayoutAndBakesTheClass()
        {
            File.WriteAllText(Path.Combine(service.App.JsonDir, "doomed.json"), "{}");
            JObject reply = service.GetJson("layouts/doomed?delete=true");

            Assert.True((bool)reply["success"]);
            Assert.False(File.Exists(Path.Combine(service.App.JsonDir, "doomed.json")));
            AssertClassBaked(reply["data"]["qooxdoojavascriptclassresult"]);
        }

        [Fact]
        public void InitServiceAndBakeClassWriteTheClass()
        {
            JObject reply = service.GetJson("initservice");
            Assert.True((bool)reply["success"]);
            AssertClassBaked(reply["data"]["qooxdoojavascriptclassresult"]);

            // The class file is deleted before bakeclass, so the later existence check proves that
            // bakeclass wrote it again. This route returns the result directly as data.
            File.Delete(service.App.QxDir + "/Layouts.js");
            reply = service.GetJson("bakeclass");
            Assert.True((bool)reply["success"]);
            AssertClassBaked(reply["data"]);
        }

        [Fact]
        public void CallbackWrapsTheJsonReply()
        {
            string plain = service.Get("layouts");
            Assert.StartsWith("{", plain);
            // With ?callback=cb the same JSON body comes back wrapped as a JSONP call,
            // "cb(<json>);".
            Assert.Equal("cb(" + plain + ");", service.Get("layouts?callback=cb"));
        }

        [Fact]
        public void EnterClosesTheHost()
        {
            // A separate process is used so that stopping it leaves the shared fixture running.
            var stopped = new ServiceFixture();

            string log = stopped.App.Stop();

            // Stop returns the process log, which should end with STOPPING. The failed request
            // that follows shows the port no longer answers.
            Assert.EndsWith("STOPPING", log.Trim());
            Assert.Throws<WebException>(() => stopped.Get(""));
        }
    }
}
