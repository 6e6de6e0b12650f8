using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml;
using ECMConnectors;
using Xunit;
using Config = ECMConnectors.ECMConfig.Config;

namespace Backend.Tests
{
    public class EcmTests
    {
        private static IConfig Saved(string type, string id, bool rememberPsw)
        {
            var config = ConfigFactory.GetConfig(id, type, "folder", "server", "secret", "bob", "folder-id",
                rememberPsw, "key", false, "Invoice", "proxy:8080");
            config.Save();
            return config;
        }

        private static IConfig Loaded(string type, string id)
        {
            var config = ConfigFactory.GetConfig(id, type, "key");
            config.Load();
            return config;
        }

        [Theory]
        [InlineData("SHAREPOINT", "SharepointConfig")]
        [InlineData("dropbox", "DropboxConfig")]
        [InlineData("IRISNext", "IRISNextConfig")]
        [InlineData("GOOGLEDOCS", "GoogleDocsConfig")]
        [InlineData("EVERNOTE", "EvernoteConfig")]
        [InlineData("THEREFORE", "ThereforeConfig")]
        [InlineData("BOX", "BoxConfig")]
        [InlineData("FTP", "FTPConfig")]
        [InlineData("SKYDRIVE", "SkyDriveConfig")]
        public void SavedSettingsLoadBackPerConfiguration(string type, string className)
        {
            var id = Guid.NewGuid().ToString();
            var saved = Saved(type, id, true);
            var loaded = Loaded(type, id);
            Assert.Equal(className, loaded.GetType().Name);
            Assert.True(((Config)loaded).Equals((Config)saved));
            Assert.Equal("secret", loaded.Password);

            Saved(type, id, false);
            loaded = Loaded(type, id);
            Assert.Equal("", loaded.Password);
            Assert.Equal("bob", loaded.Username);
            Assert.Equal("", Loaded(type, "other " + id).Username);
        }

        [Theory]
        [InlineData("FTP", "", "bob", "pw", true)]
        [InlineData("FTP", "server", "bob", "", false)]
        [InlineData("IRISNEXT", "server", "", "pw", false)]
        [InlineData("SHAREPOINT", "", "bob", "pw", false)]
        [InlineData("SHAREPOINT", "server", "", "", true)]
        [InlineData("DROPBOX", "", "", "", true)]
        public void MinimumLoginInfoDependsOnType(string type, string server, string username, string password, bool filled)
        {
            var config = ConfigFactory.GetConfig("id", type, "", server, password, username, "", true, "key", false, "", "");
            Assert.Equal(filled, config.MinimumRequiredLoginInfoFilled());
        }

        [Fact]
        public void ResetRemovesOneConfigurationOrAll()
        {
            Saved("SKYDRIVE", "a", true);
            Saved("SKYDRIVE", "b", true);
            Saved("BOX", "a", true);
            Config.ResetFactorySettings("SkyDrive", "a");
            Assert.Equal("", Loaded("SKYDRIVE", "a").Username);
            Assert.Equal("bob", Loaded("SKYDRIVE", "b").Username);
            Assert.Equal("bob", Loaded("BOX", "a").Username);

            var appData = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(appData);
            File.WriteAllText(Path.Combine(appData, "drareno.ini"), "[DrareNo]");
            var xdg = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", appData);
            try
            {
                Config.ResetFactorySettings();
            }
            finally
            {
                Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", xdg);
            }
            Assert.False(File.Exists(Path.Combine(appData, "drareno.ini")));
            Directory.Delete(appData);
            Assert.Equal("", Loaded("SKYDRIVE", "b").Username);
            Assert.Equal("", Loaded("BOX", "a").Username);
        }

        [Fact]
        public void UnknownTypeIsRefused()
        {
            Assert.Throws<ArgumentException>(() => ConfigFactory.GetConfig("id", "Alfresco", "key"));
            Assert.Throws<ArgumentException>(() => Config.ResetFactorySettings("Alfresco", "id"));
            Assert.Throws<ArgumentException>(() => ExportFactory.GetExport("GoogleDocs"));
            Assert.IsType<IRISNextExport>(Wrapper.ExportContainer.GetExportObj("id", "IRISNext"));
        }

        // The configuration XML that the exports' Run builds and hands to the connector
        internal static XmlDocument ConfigXml(IConfig config, bool isDropBox, bool isSharepoint, List<IndexField> fields, string contentType = "")
        {
            var construct = typeof(AbstractExport).GetMethod("_constructConfigXml", BindingFlags.NonPublic | BindingFlags.Static);
            return (XmlDocument)construct.Invoke(null, new object[] { config, isDropBox, false, isSharepoint, false, false, fields, "", "", contentType, "" });
        }

        [Fact]
        public void RunBuildsConnectorConfiguration()
        {
            var config = ConfigFactory.GetConfig("id", "DROPBOX", "Scans/2024", "", "secret", "bob", "id:7", true, "key", false, "", "");
            var fields = new List<IndexField> { new IndexField("Title", "Title", "a,b", new[] { "a", "b" }, true, false) };
            var xml = ConfigXml(config, true, false, fields);
            var connection = (XmlElement)xml.SelectSingleNode("/config/connection");
            Assert.Equal("true", connection.GetAttribute("oauthBased"));
            Assert.Equal("Scans", connection.GetAttribute("database"));
            Assert.Equal("secret", DrareNo.Crypto.Decrypt(connection.GetAttribute("password")));
            var rule = (XmlElement)connection.SelectSingleNode("ruleset/rule");
            Assert.Equal("Scans/2024", rule.GetAttribute("path"));
            Assert.Equal("Document", rule.GetAttribute("type"));
            Assert.Equal("\"a,b\"", rule.SelectSingleNode("field[@label='Title']").InnerText);

            config.Path = "Sales";
            rule = (XmlElement)ConfigXml(config, false, true, fields).SelectSingleNode("//rule");
            Assert.Equal("", rule.GetAttribute("path"));
            Assert.Equal("\"a;b\"", rule.SelectSingleNode("field").InnerText);
        }

        private static IConfig IRISNext(string password, string path)
        {
            var data = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "irisnext.json"), data);
            Environment.SetEnvironmentVariable(global::IRISNext.Services.APIFactory.DataSetting, data);
            return ConfigFactory.GetConfig("id", "IRISNEXT", path, "http://iris.test/api", password, "admin", "2", true, "key", false, "INVOICE", "");
        }

        [Fact]
        public void IRISNextExportBrowsesListsFieldsAndRunsBehindTheLicenceCheck()
        {
            var config = IRISNext("admin", "DEMO/Invoices");
            var export = Wrapper.ExportContainer.GetExportObj(Guid.NewGuid().ToString(), "IRISNext");
            export.Connect(config);
            Assert.True(export.IsConnected());

            // A folder whose lookup fails once is looked up again
            var server = global::IRISNext.LowLevel.Repository.Open(Environment.GetEnvironmentVariable(global::IRISNext.Services.APIFactory.DataSetting));
            var documents = server.Objects.Single(o => o.Code == "1");
            documents.Type = "UNKNOWN";
            var nodes = new List<PathNode>();
            Assert.Throws<ECMConnectors.Exception>(() => export.GetPathNodes(ref nodes, "", "DEMO/"));
            documents.Type = "TR";
            nodes = new List<PathNode>();
            export.GetPathNodes(ref nodes, "", "DEMO/");
            Assert.Equal(new[] { "Archive", "Documents" }, nodes.Select(n => n.Name));
            // Two levels deep: the folder 2024 under Invoices is left out
            Assert.Empty(nodes[1].Children.Single(n => n.Name == "Invoices").Children);
            Assert.Equal(new[] { "FOLDER", "INVOICE", "DOCUMENT" }, export.GetContentTypes("DEMO/Invoices", "2"));
            export.GetFields(out var optional, out var mandatory);
            Assert.Equal("F_NUMBER", mandatory.Single().ID);
            Assert.Equal(new[] { "Acme", "Globex" }, optional.Single(f => f.ID == "F_CUSTOMER").List);

            var scan = Path.GetTempFileName();
            var fields = new List<IndexField> { new IndexField("F_NUMBER", "Number", "42", false) };
            DrareNo.ErrorMessage error = null;
            var thrown = Record.Exception(() => export.Run(scan, "inv", ref error, fields));
            Assert.True(thrown != null || error != null);
            Assert.DoesNotContain(server.Objects, o => o.Type == "INVOICE");

            var connector = new DrareNo.TorroVan.Config();
            connector.InitFromBuffer(ConfigXml(config, false, false, fields, config.ContentType).InnerXml);
            Assert.True(IRISNextTests.AddObject(connector, "inv", new Dictionary<string, string>(), scan));
            // a second run of the same name replaces the first
            fields[0].Value = "43";
            connector = new DrareNo.TorroVan.Config();
            connector.InitFromBuffer(ConfigXml(config, false, false, fields, config.ContentType).InnerXml);
            Assert.True(IRISNextTests.AddObject(connector, "inv", new Dictionary<string, string>(), scan));
            var invoice = server.Objects.Single(o => o.Type == "INVOICE");
            Assert.Equal(("2", "inv", "43"), (invoice.Parent, invoice.Labels[0].Value, invoice.IndexCard.Groups.Single().Fields.Single().Value));
        }

        [Fact]
        public void ExportWithoutPasswordIsNotConnected()
        {
            var export = ExportFactory.GetExport("IRISNEXT");
            Assert.Equal(DrareNo.ErrorCode.LOGIN_FAILURE, Assert.Throws<ECMConnectors.Exception>(() => export.Connect(IRISNext("", "DEMO"))).Error.Code);
            Assert.False(export.IsConnected());
        }
    }
}
