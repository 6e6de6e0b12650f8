using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;
using DrareNo;
using DrareNo.Base;
using Ini = DrareNo.Base.Ini;
using DrareNo.DropBox;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Uses the cloud stand-in (StandInServer, for DRARENO_DROPBOX_URL) and signs in
    /// through the browser stand-in, as a host does with the connector's Config API.
    /// </summary>
    public sealed class DropboxFixture : IDisposable
    {
        public readonly DrareNo.Api.Config Api = new DrareNo.Api.Config();
        public bool SignedIn { get; private set; }
        private readonly StandInServer _server = new StandInServer("DRARENO_DROPBOX_URL");

        public DropboxFixture()
        {
            Api.Load(typeof(ConfigApi).Assembly.Location);
            Api.SetParameter("showFiles", "1");
            var done = new ManualResetEventSlim();
            Api.Authorize(ok => { SignedIn = ok; done.Set(); });
            done.Wait(30000);
            SpinWait.SpinUntil(Api.IsLogged, 10000);
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    public class DropboxTests : IClassFixture<DropboxFixture>
    {
        private readonly DrareNo.Api.Config _api;
        private readonly string _user;
        private readonly string _folder = "/T" + Guid.NewGuid().ToString("N");

        public DropboxTests(DropboxFixture fixture)
        {
            Assert.True(fixture.SignedIn);
            _api = fixture.Api;
            _user = _api.GetUser().Id;
        }

        private static string TempFile(string content)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, content);
            return file;
        }

        [Fact]
        public void SignInKeepsTheTokensOfTheAccount()
        {
            Assert.Contains(_user, _api.GetLogins());

            var again = new DrareNo.Api.Config();
            again.Load(typeof(ConfigApi).Assembly.Location);
            again.SetParameter("oauthUser", _user);
            Assert.True(again.Connect());
        }

        [Fact]
        public void BrowsesByIdAndByPath()
        {
            Assert.True(_api.Upload("", _folder.Substring(1) + ".txt", "text/plain", TempFile("x")));

            var node = _api.GetNode(_folder + ".txt");
            Assert.Equal("Document", node.Type);
            Assert.Equal(node.Path, _api.GetNode(node.Id).Path);
            Assert.Equal(_folder + ".txt", _api.GetNodePath(node.Id));
            Assert.Contains(_api.GetNodes(""), n => n.Id == node.Id);
            Assert.Equal(new[] { "Document", "Folder" }, Array.ConvertAll(_api.GetObjectTypes(""), t => t.Id));
        }

        [Fact]
        public void UploadsDownloadsOverALongerFileAndDeletes()
        {
            Assert.True(_api.Upload("", _folder.Substring(1) + "é.txt", "text/plain", TempFile("short")));
            var target = TempFile("a much longer file that is there already");

            Assert.True(_api.Download(_folder + "é.txt", target));
            Assert.Equal("short", File.ReadAllText(target));
            Assert.True(_api.Delete(_folder + "é.txt"));
            Assert.False(_api.Download(_folder + "é.txt", target));
        }

        [Fact]
        public void DiffListsFilesNewerThanItsMark()
        {
            Assert.True(_api.SetParameter("diffPath", Path.GetTempFileName() + ".mark"));
            Assert.True(_api.Upload("", _folder.Substring(1) + ".txt", "text/plain", TempFile("x")));

            Assert.Contains(_api.Diff(""), n => n.Path == _folder + ".txt");
            Assert.Empty(_api.Diff(""));
        }

        [Fact]
        public void ParametersDescribeTheConnector()
        {
            Assert.Equal("0;1;2;3;6", _api.GetParameter("overwrite.document"));
            Assert.Contains("<step name=\"node\"/>", _api.GetParameter("descriptor"));
            Assert.Contains($"<config target=\"DrareNo.DropBox.dll\"><connection name=\"(Default)\" oauthUser=\"{_user}\">", _api.GetParameter("configuration"));

            // An unchanged callback keeps the token file
            var api = new DrareNo.Api.Config();
            api.Load(typeof(ConfigApi).Assembly.Location);
            api.SetParameter("oauthCallback", "http://localhost:8692/oauth/");
            api.SetParameter("oauthPath", "dropbox.ini");
            api.SetParameter("oauthCallback", "http://localhost:8692/oauth/");
            Assert.Contains(" oauthPath=\"dropbox.ini\"", api.GetParameter("configuration"));
        }

        [Theory]
        [InlineData("", "bad:name.txt", ErrorCode.FileInvalidFilename)]
        [InlineData("/", "aaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaaa.txt", ErrorCode.FileNameTooLong)]
        [InlineData("id:missing", "x.txt", ErrorCode.UnknownError)]
        public void BadNamesAndPathsReportTheWrappersCode(string id, string name, ErrorCode code)
        {
            Assert.False(_api.Upload(id, name, "text/plain", TempFile("x")));
            Assert.Equal(code, _api.GetLastError().Code);
        }

        private const string Rules = "<rule path=\"{0}\" type=\"Folder\" name=\"fields[&quot;customer&quot;]\" overwrite=\"{2}\"/><rule name=\"fields[&quot;number&quot;] + &quot;.pdf&quot;\" overwrite=\"{1}\"/>";

        // What OutputApi.AddObject does behind its licence check: connect, then hand the rule set on.
        private DrareNo.DropBox.Config Export(string content, int overwrite, int folderOverwrite = 1)
        {
            var config = new DrareNo.DropBox.Config();
            config.InitFromBuffer($"<config><connection proxyHost=\"127.0.0.1\" proxyPort=\"1\" oauthUser=\"{_user}\"><ruleset type=\"Invoice\">{string.Format(Rules, _folder, overwrite, folderOverwrite)}</ruleset></connection></config>");
            var connection = config.Connections[0];
            var fields = new Dictionary<string, string> { { "customer", "ACME" }, { "number", "42" } };
            var evaluator = new Evaluator { Variables = new Dictionary<string, object> { { "name", "doc" }, { "type", "Invoice" } } };
            Assert.True(connection.Connect());
            Assert.True(connection.AddObject(connection.RuleSets[0], evaluator, fields, new[] { TempFile(content) }));
            return config;
        }

        private string Read(string path)
        {
            var target = Path.GetTempFileName();
            return _api.Download(path, target) ? File.ReadAllText(target) : null;
        }

        [Fact]
        public void ExportPutsTheDocumentIntoANewFolderUnderAFieldName()
        {
            Export("one", 0);
            Assert.Equal("Folder", _api.GetNode(_folder + "/ACME").Type);
            Assert.Equal("one", Read(_folder + "/ACME/42.pdf"));
        }

        [Theory]
        [InlineData(1, "/ACME/42.pdf", "one")]
        [InlineData(2, "/ACME/42_1.pdf", "two")]
        [InlineData(3, "/ACME/42.pdf", "two")]
        [InlineData(6, "/ACME/42_1.pdf", "two")]
        [InlineData(0, "/ACME_1/42.pdf", "two", 2)]
        public void SecondExportFollowsTheOverwriteMode(int overwrite, string path, string content, int folderOverwrite = 1)
        {
            Export("one", overwrite, folderOverwrite);
            Export("two", overwrite, folderOverwrite);
            Assert.Equal(content, Read(_folder + path));
        }

        [Fact]
        public void SecondExportWithNeverOverwriteRaisesTheConflict()
        {
            Export("one", 0);
            Assert.Equal(ErrorCode.NodeFolderExists, Assert.Throws<ICException>(() => Export("two", 0)).Code);
        }

        [Fact]
        public void EcmExportBrowsesAndRunsBehindTheLicenceCheck()
        {
            Export("one", 0);
            var config = ECMConnectors.ConfigFactory.GetConfig("id", "DROPBOX", _folder, "", "", _user, "", true, "key", false, "", "");
            var export = ECMConnectors.ExportFactory.GetExport("Dropbox");
            export.Connect(config);
            var nodes = new List<ECMConnectors.PathNode>();
            export.GetPathNodes(ref nodes, "", "/");
            Assert.Equal(nodes.Select(n => n.Name).OrderBy(n => n, StringComparer.CurrentCulture), nodes.Select(n => n.Name));
            Assert.Equal("ACME", nodes.Single(n => "/" + n.Name == _folder).Children.Single().Name);
            export.GetFields(out var optional, out var mandatory);
            Assert.Empty(optional.Concat(mandatory));
            Assert.Empty(export.GetContentTypes(_folder, ""));

            var scan = TempFile("scan");
            ErrorMessage error = null;
            var thrown = Record.Exception(() => export.Run(scan, "scan", ref error, new List<ECMConnectors.IndexField>()));
            Assert.True(thrown != null || error != null);
            Assert.Null(Read(_folder + "/scan"));

            var connector = new DrareNo.DropBox.Config();
            connector.InitFromBuffer(EcmTests.ConfigXml(config, true, false, new List<ECMConnectors.IndexField>()).InnerXml);
            var connection = connector.Connections[0];
            var evaluator = new Evaluator { Variables = new Dictionary<string, object> { { "name", "scan" }, { "type", "Document" } } };
            Assert.True(connection.Connect());
            Assert.True(connection.AddObject(connection.RuleSets[0], evaluator, new Dictionary<string, string>(), new[] { scan }));
            Assert.Equal("scan", Read(_folder + "/scan"));
            // a second run of the same name replaces the first
            File.WriteAllText(scan, "again");
            Assert.True(connection.AddObject(connection.RuleSets[0], evaluator, new Dictionary<string, string>(), new[] { scan }));
            Assert.Equal("again", Read(_folder + "/scan"));
        }

        [Fact]
        public void LicenceCheckRefusesExportOnThisMachine()
        {
            var output = new DrareNo.Api.Output();
            output.Load(typeof(OutputApi).Assembly.Location);
            var config = TempFile($"<config><connection proxyHost=\"127.0.0.1\" proxyPort=\"1\"><ruleset type=\"Invoice\">{string.Format(Rules, _folder, 0, 1)}</ruleset><ruleset type=\"Invoice\"><condition>false</condition><rule/></ruleset></connection></config>");
            Assert.True(output.Initialize(config, null, null));
            Assert.False(output.IsRegistered());
            Assert.False(output.Register());

            bool exported;
            try { exported = output.AddObject("Invoice", "doc", new[] { config }); }
            catch (Exception) { exported = false; }
            Assert.False(exported);
            Assert.Null(_api.GetNode(_folder).Id);
        }

        [Fact]
        public void SetupEditsARuleAndOkWritesTheConfiguration()
        {
            var file = TempFile("<config><connection><ruleset type=\"Invoice\"><rule path=\"/In\"/></ruleset></connection></config>");
            var output = new OutputApi();
            Assert.True(output.Initialize(file, null, null));

            void Edit(object sender, EventArgs e)
            {
                Application.Idle -= Edit;
                var dialog = Application.OpenForms["DlgSetup"];
                var tree = (TreeView)dialog.Controls.Find("tvConfig", true)[0];
                tree.SelectedNode = tree.Nodes[0].Nodes[0].Nodes[0];
                ((DataGridView)dialog.Controls.Find("dgvAttributes", true)[0]).Rows[0].Cells[1].Value = "/Edited";
                ((Button)dialog.Controls.Find("btnOK", true)[0]).PerformClick();
            }
            Application.Idle += Edit;

            Assert.True(output.Setup());
            Assert.Contains("<rule path=\"/Edited\"", File.ReadAllText(file));
        }

        [Fact]
        public void ExpiredTokenIsRefreshedButNotWithABadRefreshToken()
        {
            var stored = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DrareNo", "drareno.ini");
            var refresh = Crypto.Decrypt(Ini.GetPrivateStringValue(stored, "dropbox", "oauth_refresh_token." + _user));
            var path = Path.GetTempFileName();
            bool Check(string refreshToken)
            {
                Ini.WritePrivateValue(path, "dropbox", "oauth_token." + _user, Crypto.Encrypt("old"));
                Ini.WritePrivateValue(path, "dropbox", "oauth_refresh_token." + _user, Crypto.Encrypt(refreshToken));
                Ini.WritePrivateValue(path, "dropbox", "expires_at." + _user, Crypto.Encrypt("0"));
                return new OAuthBroker(new OAuthBrokerDelegate("key", "secret", "http://localhost:8692/oauth/"), false).CheckAccessToken(path, _user);
            }

            Assert.True(Check(refresh));
            Assert.NotEqual("old", Crypto.Decrypt(Ini.GetPrivateStringValue(path, "dropbox", "oauth_token." + _user)));
            Assert.False(Check("bad"));

            var broker = new OAuthBrokerDelegate("key", "secret", "http://localhost:8692/oauth/");
            broker.GetAuthorizationUrl();
            Assert.False(broker.GetAuthorizationCode("http://localhost:8692/oauth/?code=c&state=forged"));
        }
    }
}
