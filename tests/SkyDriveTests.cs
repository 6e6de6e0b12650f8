using System;
using System.Collections.Generic;
using System.IO;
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
    }
}
