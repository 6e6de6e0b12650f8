using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DrareNo;
using DrareNo.GoogleDocs;
using Xunit;
using GConfig = DrareNo.GoogleDocs.Config;
using UnitTest = DrareNo.GoogleDocs.UnitTest;

namespace Backend.Tests
{
    /// <summary>
    /// The Google Docs connector against the cloud stand-in's Google part, with its default
    /// account; each test works in a top folder of its own.
    /// </summary>
    public class GoogleDocsTests : IClassFixture<GoogleFixture>
    {
        private const string User = "user@example.com";
        private const string Password = "secret";
        private readonly string _top = "/T" + Guid.NewGuid().ToString("N");

        public GoogleDocsTests(GoogleFixture fixture)
        {
        }

        private static string Temp(string extension)
        {
            return Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + extension);
        }

        private static string Pdf(string name)
        {
            var file = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(file);
            file = Path.Combine(file, name);
            File.WriteAllText(file, "%PDF-1.4");
            return file;
        }

        private static GConfig.Connection Connection(GConfig config, string password = Password)
        {
            var connection = new GConfig.Connection(config) { name = "Google", username = User, password = password };
            connection.target.SetParameter("username", connection.username);
            connection.target.SetParameter("password", connection.password);
            return connection;
        }

        private static GConfig.RuleSet RuleSet(string type, string condition, params GConfig.Rule[] rules)
        {
            var ruleSet = new GConfig.RuleSet { Name = "Invoices", Type = type, Condition = condition };
            ruleSet.Rules.AddRange(rules);
            return ruleSet;
        }

        // What OutputApi.AddObject does behind its licence check
        private static bool Export(GConfig config, GConfig.Connection connection, string type, string name, params string[] files)
        {
            var evaluator = new Scripting.Evaluator(new Dictionary<string, object> { { "name", name }, { "type", type } });
            return connection.target.AddObject(config, connection, evaluator, new Dictionary<string, string> { { "Invoice.Number", "42" } }, files);
        }

        [Fact]
        public void ConfigApiSignsInAndShowsTypesFieldsAndFolderPaths()
        {
            var api = new ConfigApi();
            Assert.True(api.SetParameter("username", User));
            Assert.True(api.SetParameter("password", Password));
            Assert.True(api.Connect());
            Assert.Equal(new[] { "Document", "Collection" }, api.GetObjectTypes("").Select(t => t.Id));
            Assert.Equal("title", Assert.Single(api.GetIndexFields("Document")).Id);

            var config = new GConfig();
            var connection = Connection(config);
            connection.ruleSets.Add(RuleSet("", "", new GConfig.Rule { path = _top, objectType = "Collection", name = "\"In\"" }));
            Assert.True(Export(config, connection, "Invoice", "scan"));
            var folder = api.GetNode(_top + "/In");
            Assert.Equal("Collection", folder.Type);
            Assert.Equal(_top + "/In", api.GetNodePath(folder.Id));
        }

        [Fact]
        public void WrongPasswordIsRefused()
        {
            var api = new ConfigApi();
            api.SetParameter("username", User);
            api.SetParameter("password", "wrong");
            Assert.False(api.Connect());
            Assert.Equal(ErrorCode.Unauthorized, api.GetLastError().Code);
            Assert.False(new UnitTest().TestConnectionWithCredentials(User, "wrong"));
        }

        [Theory]
        [InlineData(".ini")]
        [InlineData(".xml")]
        public void SetupShowsTheRuleSetsOfAConnectionAndOkWritesWhatReadsBack(string extension)
        {
            var file = Temp(extension);
            var config = new GConfig();
            config.Init(file);
            var connection = Connection(config);
            var rule = new GConfig.Rule { name = "name + extension", path = "/In", overwrite = GConfig.OverWrite.Synchronize };
            rule.Fields.Add(new DrareNo.Base.Field("title", "fields[\"Invoice.Number\"]"));
            connection.ruleSets.Add(RuleSet("Invoice", "name != \"\"", rule, new GConfig.Rule { objectType = "Collection" }));
            config.Connections.Add(connection);
            var type = new DrareNo.Base.Type("Invoice");
            type.Fields.Add(new DrareNo.Base.Field("Number"));
            config.Types.Add(type);
            config.Fragments.Add("footer");
            config.WriteConfig();
            var written = File.ReadAllText(file);

            var output = new OutputApi();
            Assert.True(output.Initialize(file, null, null));
            string[] shown = null;
            void Connect(object sender, EventArgs e)
            {
                Application.Idle -= Connect;
                var dialog = Application.OpenForms["DlgSetup"];
                var tree = (TreeView)dialog.Controls.Find("ctlTree", true)[0];
                tree.SelectedNode = tree.Nodes[0];
                ((ToolStrip)dialog.Controls.Find("toolStrip1", true)[0]).Items["btnRefresh"].PerformClick();
                shown = new[] { tree.Nodes[0].Text }.Concat(tree.Nodes[0].Nodes.Cast<TreeNode>().Select(n => n.Text)).ToArray();
                ((Button)dialog.Controls.Find("btnOK", true)[0]).PerformClick();
            }
            Application.Idle += Connect;

            Assert.True(output.Setup());
            Assert.Equal(new[] { "Google", "Invoices" }, shown);
            // what it wrote reads back the same: written again afresh, it is what was written first
            var again = new GConfig();
            again.Init(file);
            again.IniFile = Temp(extension);
            again.WriteConfig();
            Assert.Equal(written, File.ReadAllText(again.IniFile));
        }

        [Theory]
        [InlineData(".xml")]
        [InlineData(".ini")]
        public void LicenceRefusesTheExportAndBehindItTheDocumentGoesIntoTheRulesNewFolder(string extension)
        {
            var file = Temp(extension);
            var config = new GConfig();
            config.Init(file);
            var connection = new GConfig.Connection(config) { name = "Google", username = User, password = Password };
            connection.ruleSets.Add(RuleSet("Receipt", "", new GConfig.Rule { name = "name + extension", path = _top + "/Other" }));
            connection.ruleSets.Add(RuleSet("Invoice", "", new GConfig.Rule { name = "name + extension", path = _top + "/In" }));
            config.Connections.Add(connection);
            config.WriteConfig();
            var output = new OutputApi();
            Assert.True(output.Initialize(file, null, null));
            Assert.False(output.IsRegistered());
            // On Linux the hardware key cannot be read
            Assert.ThrowsAny<Exception>(() => output.Register());
            Assert.ThrowsAny<Exception>(() => output.AddObject("Invoice", "scan", new[] { Pdf("a.pdf") }));

            // the connection as Initialize read it
            Assert.True(Export(output.config, (GConfig.Connection)output.config.Connections[0], "Invoice", "scan", Pdf("a.pdf"), Pdf("b.pdf")));
            var unitTest = new UnitTest();
            Assert.True(unitTest.TestConnectionWithCredentials(User, Password));
            Assert.Null(unitTest.wrapper.GetNode(_top + "/Other").Id);
            var path = _top + "/In/scan.pdf";
            Assert.StartsWith("pdf:", unitTest.wrapper.GetNode(path).Id);
            Assert.True(unitTest.wrapper.DeleteObject(path));
            Assert.True(unitTest.wrapper.DeleteObject(path));
            Assert.False(unitTest.wrapper.DeleteObject(path));
            Assert.Null(unitTest.wrapper.GetNode(path).Id);
        }

        [Fact]
        public void RuleSetsOfOtherTypesOrConditionsNeedNoConnection()
        {
            var config = new GConfig();
            var connection = Connection(config, "wrong");
            connection.ruleSets.Add(RuleSet("Receipt", "", new GConfig.Rule()));
            connection.ruleSets.Add(RuleSet("", "name.StartsWith(\"B\")", new GConfig.Rule()));
            connection.ruleSets.Add(RuleSet("", ""));

            Assert.True(Export(config, connection, "Invoice", "Acme", Pdf("a.pdf")));
            Assert.False(connection.target.IsReady());

            // a matching one signs in, here with a wrong password
            connection.ruleSets.Add(RuleSet("Invoice", "name.StartsWith(\"A\")", new GConfig.Rule()));
            Assert.False(Export(config, connection, "Invoice", "Acme", Pdf("a.pdf")));
            Assert.Equal(ErrorCode.Unauthorized, config.Error.Code);
        }

        [Fact]
        public void CollectionRuleMakesTheFolderAndAMappedTitleNamesTheDocument()
        {
            var config = new GConfig();
            var connection = Connection(config);
            var document = new GConfig.Rule();
            document.Fields.Add(new DrareNo.Base.Field("title", "fields[\"Invoice.Number\"] + extension"));
            connection.ruleSets.Add(RuleSet("", "", new GConfig.Rule { path = _top, objectType = "Collection" }, document));

            Assert.True(Export(config, connection, "Invoice", "Acme", Pdf("a.pdf")));
            Assert.Equal("pdf", connection.target.GetNode(_top + "/Acme/42.pdf").Id.Split(':')[0]);
            // the folders that are there are taken again
            Assert.True(Export(config, connection, "Invoice", "Acme", Pdf("a.pdf")));
            Assert.True(connection.target.DeleteObject(_top + "/Acme/42.pdf"));
            Assert.True(connection.target.DeleteObject(_top + "/Acme/42.pdf"));
            Assert.True(connection.target.DeleteObject(_top + "/Acme"));
            Assert.Null(connection.target.GetNode(_top + "/Acme").Id);
        }

        [Fact]
        public void CopiedRuleSetHasItsOwnRulesAndContext()
        {
            var rule = new GConfig.Rule { name = "n", objectType = "Collection" };
            rule.Fields.Add(new DrareNo.Base.Field("title", "t"));
            var copy = new GConfig.RuleSet(RuleSet("Invoice", "c", rule));

            var copied = (GConfig.Rule)Assert.Single(copy.Rules);
            Assert.NotSame(rule, copied);
            Assert.Equal(new[] { "n", "Collection", "t" }, new[] { copied.name, copied.objectType, copied.Fields[0].Value });
            Assert.NotNull(copy.context);
        }
    }
}
