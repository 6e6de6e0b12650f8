using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Xml.Linq;
using DrareNo;
using DrareNo.Base;
using DrareNo.TorroVan;
using IRISNext.LowLevel;
using IRISNext.Services;
using Xunit;
using Config = DrareNo.TorroVan.Config;

namespace Backend.Tests
{
    /// <summary>
    /// The IRIS Next connector against the client stand-in; each test has its own copy of the
    /// stand-in's data file. Exports start behind the licence check, at the connection.
    /// </summary>
    public class IRISNextTests
    {
        private readonly string _dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
        private readonly string _scan;

        public IRISNextTests()
        {
            Directory.CreateDirectory(_dir);
            var data = Path.Combine(_dir, "irisnext.json");
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "irisnext.json"), data);
            Environment.SetEnvironmentVariable(APIFactory.DataSetting, data);
            File.WriteAllText(_scan = Path.Combine(_dir, "scan.pdf"), "%PDF-1.4 scan");
        }

        private static Repository Server => Repository.Open(Environment.GetEnvironmentVariable(APIFactory.DataSetting));

        private static string Xml(string rules)
        {
            return "<config><connection server=\"http://iris.test/api\" database=\"DEMO\" username=\"admin\" password=\""
                + Crypto.Encrypt("admin") + "\" language=\"EN\"><ruleset>" + rules + "</ruleset></connection></config>";
        }

        private static Config Load(string rules)
        {
            var config = new Config();
            config.InitFromBuffer(Xml(rules));
            return config;
        }

        // What OutputBaseApi.AddObject and AddSignal do once the licence check has passed
        internal static bool AddObject(Config config, string name, Dictionary<string, string> fields, params string[] files)
        {
            var evaluator = new Evaluator { Variables = new Dictionary<string, object> { { "name", name }, { "type", "Invoice" } } };
            evaluator.SetFiles(files);
            var connection = config.Connections[0];
            return connection.Connect() && connection.AddObject(connection.RuleSets[0], evaluator, fields, files);
        }

        private static bool AddSignal(Config config, string signal, string name = "batch")
        {
            var evaluator = new Evaluator { Variables = new Dictionary<string, object> { { "signal", signal }, { "name", name }, { "type", "Batch" } } };
            var connection = config.Connections[0];
            return connection.Connect() && connection.AddSignal(connection.RuleSets[0], evaluator, new Dictionary<string, string> { { "Batch.Operator", "bob" } });
        }

        private static ConfigApi Connected(string password = "admin", string server = "http://iris.test/api")
        {
            var api = new ConfigApi();
            api.SetParameter("server", server);
            api.SetParameter("database", "DEMO");
            api.SetParameter("username", "admin");
            api.SetParameter("password", password);
            api.SetParameter("language", "EN");
            api.Connect();
            return api;
        }

        private static void Click(Form form, string button)
        {
            form.Show();
            ((Button)form.Controls.Find(button, true).Single()).PerformClick();
        }

        private static void Type(Form form, string control, string text)
        {
            form.Controls.Find(control, true).Single().Text = text;
        }

        [Fact]
        public void ComConfigWritesTheLastErrorAndTheSortedNodesToTheFilesItIsGiven()
        {
            var api = new DrareNo.Api.Com.Config();
            Assert.True(api.Load(typeof(ConfigApi).Assembly.Location));
            api.SetParameter("server", "http://iris.test/api");
            api.SetParameter("database", "DEMO");
            api.SetParameter("username", "admin");
            api.SetParameter("password", "wrong");
            Assert.False(api.Connect());
            var file = Path.Combine(_dir, "result.xml");
            Assert.True(api.GetLastError(file));
            Assert.Equal("Access denied", XElement.Load(file).Element("text").Value);

            api.SetParameter("password", "admin");
            Assert.True(api.Connect());
            Assert.True(api.GetNodes("", file));
            Assert.Equal(new[] { "Archive", "Documents" }, XElement.Load(file).Elements("node").Select(n => (string)n.Attribute("name")));
        }

        [Fact]
        public void ConfigApiBrowsesTheRepository()
        {
            var api = Connected();
            Assert.True(api.IsInitialized());
            Assert.Equal(new[] { "Documents", "Archive" }, api.GetNodes("").Select(n => n.Name));
            Assert.Equal("2024", api.GetNodes("2").Single().Name);
            Assert.Equal("Mail room", api.GetNodes(":jobs").Single().Name);
            Assert.Equal("Scanning", api.GetNodes(":sibs").Single().Name);
            Assert.Equal("/Invoices/2024", api.GetNodePath(api.GetNode("/Invoices/2024").Id));
            Assert.Equal(new[] { "CABINET", "FOLDER", "DOCUMENT", "INVOICE" }, api.GetObjectTypes("").Select(t => t.Id));
            var fields = api.GetIndexFields("INVOICE");
            Assert.Equal(new[] { "#label.EN", "#label.FR", "F_NUMBER", "F_DATE", "F_CUSTOMER", "F_TAGS" }, fields.Select(f => f.Id));
            Assert.Equal("FR", fields[1].Language);
            Assert.Equal("AL_CUSTOMERS", fields[4].List);
            Assert.True(fields[5].Multiple);
            Assert.Equal(new[] { "NONE.Everybody", "ACL_STAFF.Staff" }, api.GetList(":acls"));
            Assert.Equal(new[] { "RTD_10Y.Ten years", "RTD_1Y.One year" }, api.GetList(":rtds"));
            Assert.Equal(new[] { "Acme", "Globex" }, api.GetList("AL_CUSTOMERS"));
        }

        [Fact]
        public void ConfigApiUploadsAndDeletes()
        {
            var api = Connected();
            Assert.True(api.Upload("/Invoices", "report", "DOCUMENT", _scan));
            Assert.True(api.Upload("3", "copy", "DOCUMENT", _scan));
            var report = Server.Objects.Single(o => o.Labels[0].Value == "report");
            Assert.Equal(("2", "scan.pdf", "%PDF-1.4 scan"), (report.Parent, report.OriginalFileName, System.Text.Encoding.ASCII.GetString(report.Content)));
            Assert.Equal("3", Server.Objects.Single(o => o.Labels[0].Value == "copy").Parent);
            Assert.True(api.Delete("/Invoices/report"));
            Assert.Equal(new[] { "2024" }, api.GetNodes("2").Select(n => n.Name));
            Assert.False(api.Upload("/Invoices", "folder", "FOLDER", _scan));
        }

        [Fact]
        public void WrongPasswordOrServerIsRefused()
        {
            var api = Connected("wrong");
            Assert.Equal(ErrorCode.ERROR_UNHANDLED, api.GetLastError().Code);
            Assert.False(api.IsLogged());
            Assert.Equal(ErrorCode.InvalidParameter, Connected(server: "iris.test").GetLastError().Code);
        }

        [Fact]
        public void ConfigurationParameterHoldsTheRule()
        {
            var api = Connected();
            api.SetParameter("objectType", "INVOICE");
            api.SetParameter("objectName", "\"<\" + name");
            api.SetParameter("extern.F_NUMBER", "41");
            api.SetParameter("extern.F_NUMBER", "42");
            var xml = XElement.Parse(api.GetParameter("configuration"));
            Assert.Equal("\"<\" + name", xml.Descendants("rule").Single().Attribute("name").Value);
            Assert.Equal("42", xml.Descendants("field").Single(f => f.Attribute("label").Value == "F_NUMBER").Value);
            Assert.Equal("0;1;2;3", api.GetParameter("overwrite.name"));
        }

        [Fact]
        public void SetupWritesTheConfigurationThatReadsBack()
        {
            var file = Path.Combine(_dir, "setup.xml");
            var config = new Config();
            config.Init(file);
            var connection = new Config.Connection(config);
            var dlgConnection = new DlgConnection();
            dlgConnection.Init(config, connection);
            foreach (var value in new[] { ("server", "http://iris.test/api"), ("database", "DEMO"), ("username", "admin"), ("password", "admin"), ("language", "EN") })
                Type(dlgConnection, "txt" + value.Item1, value.Item2);
            Click(dlgConnection, "btnOK");
            config.Connections.Add(connection);
            Assert.True(connection.Connect());

            var ruleSet = new Config.RuleSet(config);
            var dlgRuleSet = new DlgRuleSet();
            dlgRuleSet.Init(config, ruleSet);
            Type(dlgRuleSet, "txtName", "Invoices");
            Type(dlgRuleSet, "cmbType", "Invoice");
            Click(dlgRuleSet, "btnOK");
            connection.RuleSets.Add(ruleSet);

            var rule = new Config.Rule(config) { Path = "2", ObjectType = "INVOICE", Overwrite = ConfigBase.OverWrite.Rename };
            ruleSet.Rules.Add(rule);
            var dlgRule = new DlgRule();
            dlgRule.Init(config, connection, ruleSet, rule);
            Click(dlgRule, "btnOk");

            var job = new Config.Rule(config);
            var dlgRuleJob = new DlgRuleJob();
            dlgRuleJob.Init(config, connection, job);
            ((ComboBox)dlgRuleJob.Controls.Find("ctlJobs", true).Single()).SelectedIndex = 0;
            Type(dlgRuleJob, "ctlPath", "name + counter");
            Type(dlgRuleJob, "ctlFields", "Ref=fields[\"Invoice.Number\"]");
            Click(dlgRuleJob, "btnOk");
            ruleSet.Rules.Add(job);

            var sib = new Config.Rule(config) { ObjectType = ":sib:JOB_SCAN" };
            sib.Fields.Add(new Field("IM_SIB_BATCH_F_VARIABLES", "note#a#b"));
            var dlgRuleSib = new DlgRuleSib();
            dlgRuleSib.Init(config, connection, sib);
            Click(dlgRuleSib, "btnOk");
            ruleSet.Rules.Add(sib);

            // The host opens the setup before any export, so nothing is connected yet
            connection.Disconnect();
            var setup = new DlgSetup();
            setup.Init(config);
            Click(setup, "btnOK");
            var written = File.ReadAllText(file);
            Assert.Contains("overwrite=\"2\"", written);
            Assert.Contains(":job:JOB_MAIL", written);
            Assert.Contains("note#a#b", written);

            var again = new Config();
            again.Init(file);
            Assert.Equal(ConfigBase.OverWrite.Rename, ((Config.Rule)again.Connections[0].RuleSets[0].Rules[0]).Overwrite);
            again.WriteConfig();
            Assert.Equal(written, File.ReadAllText(file));
        }

        [Fact]
        public void LicenceCheckRefusesTheExport()
        {
            var api = new OutputApi();
            Assert.True(api.InitializeFromBuffer(Xml("<rule path=\"2\" type=\"DOCUMENT\"/>"), null, null));
            Assert.False(api.IsRegistered());
            bool exported;
            try
            {
                exported = api.AddObject("Invoice", "inv", new[] { _scan });
            }
            catch (Exception)
            {
                // On Linux the hardware key cannot be read
                exported = false;
            }
            Assert.False(exported);
            Assert.DoesNotContain(Server.Objects, o => o.Type == "DOCUMENT");
        }

        private const string InvoiceRule = "<rule path=\"2\" type=\"INVOICE\" acl=\"ACL_STAFF\" overwrite=\"{0}\">"
            + "<field label=\"F_NUMBER\">fields[\"Invoice.Number\"]</field><field label=\"F_DATE\">fields[\"Invoice.Date\"]</field>"
            + "<field label=\"F_CUSTOMER\">fields[\"Invoice.Customer\"]</field><field label=\"F_TAGS\">fields[\"Invoice.Tags\"]</field>"
            + "<field label=\"#label.FR\">\"Facture \" + name</field></rule>";

        private static readonly Dictionary<string, string> Invoice = new Dictionary<string, string>
        {
            { "Invoice.Number", "42" }, { "Invoice.Date", "2024-03-05 10:20:30" }, { "Invoice.Customer", "Globex" }, { "Invoice.Tags", "a;b" }
        };

        [Fact]
        public void ObjectRuleCreatesTheObjectWithItsIndexCard()
        {
            Assert.True(AddObject(Load(string.Format(InvoiceRule, 0)), "inv", Invoice, _scan));
            var invoice = Server.Objects.Single(o => o.Type == "INVOICE");
            Assert.Equal("2", invoice.Parent);
            Assert.Equal(new[] { "EN:inv", "FR:Facture inv" }, invoice.Labels.Select(l => l.Language + ":" + l.Value));
            Assert.Equal(new[] { "F_NUMBER=42", "F_DATE=2024-03-05", "F_CUSTOMER=C002", "F_TAGS=a", "F_TAGS=b" },
                invoice.IndexCard.Groups.Single().Fields.Select(f => f.Code.Code + "=" + f.Value));
            Assert.Equal(("ACL_STAFF", "RTD_10Y", "scan.pdf"), (invoice.Acl, invoice.Rtd, invoice.OriginalFileName));
        }

        [Theory]
        [InlineData(0, 1, "inv")]
        [InlineData(1, 1, "inv")]
        [InlineData(2, 2, "inv_1")]
        [InlineData(3, 1, "inv")]
        public void SecondExportFollowsTheOverwriteMode(int overwrite, int count, string second)
        {
            var config = Load(string.Format(InvoiceRule, overwrite));
            Assert.True(AddObject(config, "inv", Invoice, _scan));
            File.WriteAllText(_scan, "%PDF-1.4 second");
            if (overwrite == 0)
                Assert.Equal(ErrorCode.ERROR_ALREADY_EXISTS, Assert.Throws<ICException>(() => AddObject(config, "inv", Invoice, _scan)).Code);
            else
                Assert.True(AddObject(config, "inv", Invoice, _scan));
            var invoices = Server.Objects.Where(o => o.Type == "INVOICE").ToList();
            Assert.Equal(count, invoices.Count);
            Assert.Equal(second, invoices.Last().Labels[0].Value);
            Assert.Equal(overwrite >= 2 ? "%PDF-1.4 second" : "%PDF-1.4 scan", System.Text.Encoding.ASCII.GetString(invoices.Last().Content));
        }

        [Fact]
        public void IndexCardSplitsOnTheWholeSeparatorAndAnInvalidDateFailsTheObject()
        {
            var config = Load(string.Format(InvoiceRule, 0));
            config.Options["separator"] = "||";
            Assert.True(AddObject(config, "inv", new Dictionary<string, string>(Invoice) { ["Invoice.Tags"] = "a||b" }, _scan));
            Assert.Equal(new[] { "F_TAGS=a", "F_TAGS=b" }, Server.Objects.Single(o => o.Type == "INVOICE").IndexCard.Groups.Single().Fields
                .Where(f => f.Code.Code == "F_TAGS").Select(f => f.Code.Code + "=" + f.Value));

            var bad = new Dictionary<string, string>(Invoice) { ["Invoice.Date"] = "not a date" };
            Assert.Equal(ErrorCode.InvalidParameter, Assert.Throws<ICException>(() => AddObject(config, "inv2", bad, _scan)).Code);
            Assert.Single(Server.Objects, o => o.Type == "INVOICE");
        }

        private const string JobRule = "<rule type=\":job:JOB_MAIL\" guid=\"name + counter\" name=\"name\"><field label=\"Ref\">fields[\"Invoice.Number\"]</field></rule>";

        [Fact]
        public void JobRuleRunsABatchThroughTheSignals()
        {
            var config = Load(JobRule);
            Assert.True(AddSignal(config, "StartBatch"));
            Assert.True(AddSignal(config, "StartDocument"));
            Assert.True(AddObject(config, "inv", Invoice, _scan));
            Assert.True(AddSignal(config, "EndDocument"));
            Assert.True(AddSignal(config, "EndBatch"));
            Assert.True(AddSignal(config, "StartBatch"));
            Assert.True(AddSignal(config, "EndBatch"));
            Assert.Equal(new[] { "batch1", "batch2" }, Server.ImportBatches.Where(b => b.Committed).Select(b => b.Path));
            var document = Server.ImportBatches[0].Documents.Single();
            Assert.Equal(("inv.pdf", "42", "%PDF-1.4 scan"), (document.Filename, (string)document.Variables["Ref"], System.Text.Encoding.ASCII.GetString(document.Content)));
        }

        [Fact]
        public void FailedJobIsRolledBackAndTheNextBatchRuns()
        {
            var config = Load(JobRule);
            Assert.True(AddSignal(config, "StartBatch"));
            Assert.True(AddSignal(config, "StartDocument"));
            Assert.Throws<ICException>(() => AddObject(config, "inv", Invoice, Path.Combine(_dir, "missing.pdf")));
            Assert.Empty(Server.ImportBatches);
            Assert.True(AddSignal(config, "StartBatch"));
            Assert.True(AddSignal(config, "EndBatch"));
            Assert.Equal("batch2", Server.ImportBatches.Single(b => b.Committed).Path);
        }

        private const string SibRule = "<rule type=\":sib:JOB_SCAN\" name=\"name\"><field label=\"IM_SIB_BATCH_F_VARIABLES\">operator#fields[\"Batch.Operator\"]</field></rule>";

        [Fact]
        public void SibRuleBuildsBatchUnitDocumentAndPages()
        {
            var config = Load(SibRule);
            var page = Path.Combine(_dir, "page2.tif");
            File.WriteAllText(page, "II*");
            foreach (var format in new[] { "pdf", "tif" })
            {
                Assert.True(AddSignal(config, "StartBatch"));
                // A document without its unit starts one
                if (format == "pdf")
                    Assert.True(AddSignal(config, "StartUnit"));
                Assert.True(AddSignal(config, "StartDocument"));
                config.Options["formatId"] = format;
                Assert.True(AddObject(config, "doc", Invoice, _scan, page));
                Assert.True(AddSignal(config, "EndDocument"));
                Assert.True(AddSignal(config, "EndBatch"));
            }
            var batches = Server.StandardImportBatches;
            Assert.True(batches.All(b => b.Committed && (string)b.Variables["operator"] == "bob"));
            var pdf = batches[0].Items.Single().Items.Single();
            Assert.Equal(("scan.pdf", "%PDF-1.4 scan", 0), (pdf.OriginalFilename, System.Text.Encoding.ASCII.GetString(pdf.Content), pdf.Items.Count));
            var tif = batches[1].Items.Single().Items.Single();
            Assert.Equal(new[] { "scan.pdf", "page2.tif" }, tif.Items.Select(p => p.OriginalFilename));
            Assert.Null(tif.Content);
        }

        [Fact]
        public void FailedSibBatchIsRolledBackAndTheNextBatchRuns()
        {
            var config = Load(SibRule);
            Assert.True(AddSignal(config, "StartBatch"));
            config.Options["formatId"] = "pdf";
            Assert.Throws<ICException>(() => AddObject(config, "doc", Invoice, _scan));
            Assert.Empty(Server.StandardImportBatches);
            Assert.True(AddSignal(config, "EndBatch"));
            Assert.True(AddSignal(config, "StartBatch"));
            Assert.True(AddSignal(config, "StartUnit"));
            config.Options["formatId"] = "png";
            Assert.Equal(ErrorCode.ERROR_INVALID_FORMAT, Assert.Throws<ICException>(() => AddObject(config, "doc", Invoice, _scan)).Code);
            Assert.True(AddSignal(config, "StartBatch"));
            Assert.True(AddSignal(config, "EndBatch"));
            Assert.True(Server.StandardImportBatches.Single().Committed);
        }
    }
}
