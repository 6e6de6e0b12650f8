using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using DrareNo;
using DrareNo.SkyDrive;
using Xunit;
using Ini = DrareNo.Base.Ini;
using SkyConfig = DrareNo.SkyDrive.Config;

namespace Backend.Tests
{
    public class SkyDriveTests
    {
        private static string Temp(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
        }

        private static SkyConfig Write(string file)
        {
            var config = new SkyConfig();
            config.Init(file);
            var ruleSet = new SkyConfig.RuleSet { name = "invoices", type = "Invoice", condition = "name.StartsWith(\"A\")" };
            var rule = new SkyConfig.Rule { name = "name + extension", path = "folder.a.b!1", objectType = "Document", overwrite = SkyConfig.OverWrite.Rename };
            rule.fields.Add(new DrareNo.Base.Field("Total", "fields[\"Total\"]"));
            ruleSet.rules.Add(rule);
            var connection = new SkyConfig.Connection(config) { name = "one", username = "bob", password = "secret" };
            connection.ruleSets.Add(ruleSet);
            config.Connections.Add(connection);
            config.Connections.Add(new SkyConfig.Connection(config) { name = "two" });
            config.Types.Add(new DrareNo.Base.Type("Invoice", "document"));
            config.WriteConfig();
            // a shorter list leaves no section of the longer one behind
            config.Connections.RemoveAt(1);
            config.WriteConfig();
            return config;
        }

        private static void AssertReadBack(string file)
        {
            var config = new SkyConfig();
            config.Init(file);
            var connection = (SkyConfig.Connection)Assert.Single(config.Connections);
            Assert.Equal(new[] { "one", "bob", "secret" }, new[] { connection.name, connection.username, connection.password });
            var type = Assert.Single(config.Types);
            Assert.Equal(new[] { "Invoice", "document" }, new[] { type.Name, type.Code });
            var ruleSet = Assert.Single(connection.ruleSets);
            Assert.Equal(new[] { "invoices", "Invoice", "name.StartsWith(\"A\")" }, new[] { ruleSet.name, ruleSet.type, ruleSet.condition });
            var rule = Assert.Single(ruleSet.rules);
            Assert.Equal(new[] { "name + extension", "folder.a.b!1", "Document" }, new[] { rule.name, rule.path, rule.objectType });
            Assert.Equal(SkyConfig.OverWrite.Rename, rule.overwrite);
            var field = Assert.Single(rule.fields);
            Assert.Equal("fields[\"Total\"]", field.Value);
        }

        [Fact]
        public void IniConfigurationReadsBackWhatWasWritten()
        {
            var ini = Temp(".ini");
            Write(ini);
            AssertReadBack(ini);
            Assert.Equal(1, Ini.GetIntValue(ini, "DrareNo.SkyDrive", "connections.Count"));
            Assert.Equal("", Ini.GetStringValue(ini, "DrareNo.SkyDrive.connections_02", "name"));
        }

        [Fact]
        public async Task XmlConfigurationReadsBackWhatWasWritten()
        {
            var xml = Temp(".xml");
            Write(xml);
            AssertReadBack(xml);
            Assert.Contains("target=\"DrareNo.SkyDrive.dll\"", File.ReadAllText(xml));

            // other elements inside a rule set are skipped
            var config = new SkyConfig();
            var read = Task.Run(() => config.InitFromBuffer("<config><connection name=\"c\"><ruleset name=\"r\" type=\"\"><note>x</note><rule name=\"n\" type=\"Folder\" /></ruleset></connection></config>"));
            Assert.Same(read, await Task.WhenAny(read, Task.Delay(10000)));
            Assert.Equal("n", Assert.Single(Assert.Single(((SkyConfig.Connection)Assert.Single(config.Connections)).ruleSets).rules).name);
        }

        [Fact]
        public void RuleSetsOfOtherTypesOrConditionsNeedNoConnection()
        {
            var config = new SkyConfig();
            var connection = new SkyConfig.Connection(config);
            var rule = new SkyConfig.Rule { objectType = "Document" };
            var other = new SkyConfig.RuleSet { type = "Receipt" };
            other.rules.Add(rule);
            var unmet = new SkyConfig.RuleSet { condition = "name.StartsWith(\"B\")" };
            unmet.rules.Add(rule);
            connection.ruleSets.AddRange(new[] { other, unmet, new SkyConfig.RuleSet() });
            var evaluator = new Scripting.Evaluator(new Dictionary<string, object> { { "name", "Acme" }, { "type", "Invoice" } });

            Assert.True(connection.target.AddObject(config, connection, evaluator, new Dictionary<string, string>(), new[] { "doc.pdf" }));
            Assert.False(connection.target.IsReady());
        }

        [Fact]
        public void ParametersAndLogKeepTheirErrors()
        {
            var api = new ConfigApi();
            Assert.False(api.SetParameter("bogus", "1"));
            Assert.Equal(ErrorCode.Invalid_Command, api.GetLastError().Code);
            Assert.True(api.SetParameter("extern.Total", "1"));
            Assert.True(api.SetParameter("extern.Total", "2"));

            var config = new SkyConfig();
            config.Log(ErrorLevel.Warning, ErrorCode.Success, "warning", new ICException(ErrorCode.Unauthorized, "denied"));
            Assert.Equal(ErrorCode.Unauthorized, config.Error.Code);
        }

        [Fact]
        public void LoaderReleasesTheConnections()
        {
            var output = new DrareNo.Api.Output();
            Assert.True(output.Load(typeof(OutputApi).Assembly.Location));
            Assert.True(output.Release());
            Assert.True(output.CloseConnections());
        }

        [Fact]
        public void LicenceCheckRefusesWithoutHardwareKey()
        {
            var ini = Temp(".ini");
            Write(ini);
            var api = new OutputApi();
            Assert.True(api.Initialize(ini, null, null));
            Assert.False(api.IsRegistered());

            // a key that is set is checked too, and the hardware key cannot be read here
            Assert.ThrowsAny<Exception>(() => api.SetParameter("SoftwareKey", "0123456789abcdef"));
            Assert.ThrowsAny<Exception>(() => api.Register());
            Assert.False(api.IsRegistered());
            Assert.ThrowsAny<Exception>(() => api.AddObject("Invoice", "Acme", new[] { ini }));
        }

        [Fact]
        public void ExecuteInAMissingFolderFails()
        {
            var ini = Temp(".ini");
            Write(ini);
            var api = new OutputApi();
            Assert.True(api.Initialize(ini, null, null));
            Assert.False(api.Execute(Path.Combine(ini + ".missing", "batch.xml")));
        }
    }

    /// <summary>
    /// Starts the cloud stand-in (unless DRARENO_SKYDRIVE_URL already names one) and connects as a
    /// host does with the connector's Config API, signing in through the browser stand-in.
    /// </summary>
    public sealed class SkyDriveFixture : IDisposable
    {
        private readonly StandInServer _server = new StandInServer("DRARENO_SKYDRIVE_URL");
        public readonly DrareNo.Api.Config Api;
        public readonly bool Connected;

        public SkyDriveFixture()
        {
            Api = Open(null);
            Connected = Api.Connect();
        }

        public static DrareNo.Api.Config Open(string oauthPath)
        {
            var api = new DrareNo.Api.Config();
            api.Load(typeof(ConfigApi).Assembly.Location);
            if (oauthPath != null)
                api.SetParameter("oauthPath", oauthPath);
            return api;
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    public class SkyDriveServiceTests : IClassFixture<SkyDriveFixture>
    {
        private readonly DrareNo.Api.Config _api;
        private readonly string _token;
        private readonly string _parent;

        public SkyDriveServiceTests(SkyDriveFixture fixture)
        {
            Assert.True(fixture.Connected);
            _api = fixture.Api;
            _token = new OAuth2.OAuthHelper(null, "", "", true, null).GetToken();
            _parent = Create("me/skydrive", "T" + Guid.NewGuid().ToString("N"), "folder");
        }

        private string Send(string method, string path, string body)
        {
            var url = Environment.GetEnvironmentVariable("DRARENO_SKYDRIVE_URL") + "/v5.0/" + path + "?access_token=" + _token;
            using (var client = new WebClient())
                return method == "GET" ? client.DownloadString(url) : client.UploadString(url, method, body);
        }

        private string Create(string parent, string name, string type)
        {
            var reply = Send("POST", parent, "{\"name\": \"" + name + "\", \"type\": \"" + type + "\"}");
            return Regex.Match(reply, "\"id\": \"([^\"]+)\"").Groups[1].Value;
        }

        [Fact]
        public void ConnectKeepsTheTokenWhereOauthPathSays()
        {
            var oauthPath = Path.GetTempFileName();
            Assert.True(SkyDriveFixture.Open(oauthPath).Connect());
            var browser = Environment.GetEnvironmentVariable("BROWSER");
            Environment.SetEnvironmentVariable("BROWSER", "false");
            try
            {
                Assert.True(SkyDriveFixture.Open(oauthPath).Connect());
            }
            finally
            {
                Environment.SetEnvironmentVariable("BROWSER", browser);
            }
        }

        [Fact]
        public void GetNodesListsTheFoldersAndAlbumsOfTheRootAndOfAFolder()
        {
            Create(_parent, "Sub", "folder");
            Create(_parent, "Pictures", "album");
            Send("PUT", _parent + "/files/a.txt", "x");

            var node = Assert.Single(_api.GetNodes(""), n => n.Id == _parent);
            Assert.Equal(new[] { "Folder", _parent }, new[] { node.Type, node.Path });
            Assert.Equal(new[] { "Sub", "Pictures" }, Array.ConvertAll(_api.GetNodes(_parent), n => n.Name));
        }

        [Fact]
        public void ObjectTypesAreDocumentAndFolderAndThereAreNoIndexFields()
        {
            Assert.Equal(new[] { "Document", "Folder" }, Array.ConvertAll(_api.GetObjectTypes(""), t => t.Id));
            Assert.Empty(_api.GetIndexFields(""));
        }

        // What OutputApi.AddObject does behind its licence check, for a configuration file (XML or
        // INI) with two rule sets: each connection's wrapper adds the object by the rule sets that
        // match.
        private bool Export(OutputApi output, string customer, string extension = ".xml")
        {
            var rules = $"<rule path=\"{_parent}\" type=\"Folder\" name=\"fields[&quot;customer&quot;]\"/><rule type=\"Document\" name=\"fields[&quot;number&quot;] + &quot;.pdf&quot;\"/>";
            var written = new SkyConfig();
            var ini = Path.ChangeExtension(Path.GetTempFileName(), extension);
            written.Init(ini);
            written.InitFromBuffer($"<config><connection><ruleset type=\"Receipt\">{rules}</ruleset><ruleset type=\"Invoice\"><condition>name.StartsWith(\"A\")</condition>{rules}</ruleset></connection></config>");
            written.WriteConfig();
            Assert.True(output.Initialize(ini, null, Path.GetTempFileName()));
            var connection = (SkyConfig.Connection)output.config.Connections[0];
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "pdf");
            var evaluator = new Scripting.Evaluator(new Dictionary<string, object> { { "name", "Acme" }, { "type", "Invoice" } }, new[] { file });
            var fields = new Dictionary<string, string> { { "customer", customer }, { "number", "42 #1+2%" } };
            return connection.target.AddObject(output.config, connection, evaluator, fields, new[] { file });
        }

        [Theory]
        [InlineData(".xml")]
        [InlineData(".ini")]
        public void ExportCreatesTheRuleFolderAndUploadsTheFileUnderTheRuleName(string extension)
        {
            var output = new OutputApi();
            Assert.True(Export(output, "Smith & Sons", extension));

            var folder = Assert.Single(_api.GetNodes(_parent));
            Assert.Equal("Smith & Sons", folder.Name);
            var files = Send("GET", folder.Id + "/files", null);
            Assert.Contains("\"name\": \"42 #1+2%.pdf\"", files);
            Assert.Contains("\"size\": 3", files);
            var ids = Regex.Match(folder.Id, "^folder\\.([^.]+)\\.(.+)$").Groups;
            Assert.Equal($"0#0#https://skydrive.live.com/#cid={ids[1]}&id={ids[2].Value.Replace("!", "%21")}", File.ReadAllText(output.config.Trace).Trim());
        }

        [Fact]
        public void EcmExportBrowsesAndBehindTheLicenceCheckItsConfigurationExportsTheFile()
        {
            var config = ECMConnectors.ConfigFactory.GetConfig("id", "SKYDRIVE", "", "", "", "", _parent, true, "key", false, "", "");
            var export = ECMConnectors.ExportFactory.GetExport("SkyDrive");
            export.Connect(config);
            var nodes = new List<ECMConnectors.PathNode>();
            export.GetPathNodes(ref nodes, "", "/");
            Assert.Contains(nodes, n => n.ID == _parent);
            var scan = Path.GetTempFileName();
            File.WriteAllText(scan, "pdf");
            ErrorMessage error = null;
            var thrown = Record.Exception(() => export.Run(scan, "scan", ref error, new List<ECMConnectors.IndexField>()));
            Assert.True(thrown != null || error != null);
            Assert.DoesNotContain("\"scan\"", Send("GET", _parent + "/files", null));

            var output = new OutputApi();
            Assert.True(output.InitializeFromBuffer(EcmTests.ConfigXml(config, false, false, new List<ECMConnectors.IndexField>()).InnerXml, null, null));
            var connection = (SkyConfig.Connection)output.config.Connections[0];
            var evaluator = new Scripting.Evaluator(new Dictionary<string, object> { { "name", "scan" }, { "type", "Document" } }, new[] { scan });
            Assert.True(connection.target.AddObject(output.config, connection, evaluator, new Dictionary<string, string>(), new[] { scan }));
            Assert.Contains("\"name\": \"scan\"", Send("GET", _parent + "/files", null));
        }

        [Fact]
        public void ExportFailsWhenTheRuleFolderExists()
        {
            var output = new OutputApi();
            Assert.True(Export(output, "Acme"));
            Assert.False(Export(output, "Acme"));
            Assert.Equal(ErrorCode.CreateObjectError, output.GetLastError().Code);
        }
    }
}
