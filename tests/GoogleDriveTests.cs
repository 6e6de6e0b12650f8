using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using DrareNo.Base;
using DrareNo.GoogleDrive;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Starts the cloud stand-in (unless DRARENO_GOOGLE_URL already names one) and connects a
    /// Google Drive connection as the setup dialog's Connect does: the first Connect signs in
    /// through the browser stand-in, the next one connects with the tokens kept.
    /// </summary>
    public sealed class GoogleDriveFixture : IDisposable
    {
        public readonly ConnectionBase Connection;
        public readonly bool Connected;
        private readonly StandInServer _server = new StandInServer("DRARENO_GOOGLE_URL");

        public GoogleDriveFixture()
        {
            var config = new DrareNo.GoogleDrive.Config();
            config.InitFromBuffer($"<config><connection oauthPath=\"{Path.GetTempFileName()}\"/></config>");
            Connection = config.Connections[0];
            Connection.Connect();
            SpinWait.SpinUntil(Connection.IsLogged, 30000);
            Connected = Connection.Connect();
        }

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    public class GoogleDriveTests : IClassFixture<GoogleDriveFixture>
    {
        private readonly GoogleDriveFixture _fixture;

        public GoogleDriveTests(GoogleDriveFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void ConnectSignsInThroughTheBrowserAndKeepsTheAccount()
        {
            Assert.True(_fixture.Connected);
            var written = new System.Text.StringBuilder();
            using (var xml = System.Xml.XmlWriter.Create(written, new System.Xml.XmlWriterSettings { ConformanceLevel = System.Xml.ConformanceLevel.Fragment }))
            {
                xml.WriteStartElement("connection");
                _fixture.Connection.Write(xml);
                xml.WriteEndElement();
            }
            Assert.Contains("oauthUser=\"00000000000000000001\"", written.ToString());
        }

        [Fact]
        public void WrapperNamesFolderPathsAndObjectTypes()
        {
            Assert.Equal("Inbox/Invoices", _fixture.Connection.GetPath("1StandInInvoices"));
            Assert.Equal("", _fixture.Connection.GetPath("root"));
            Assert.Equal(new[] { "Document", "Folder" }, _fixture.Connection.GetObjectTypes("").ConvertAll(t => t.Id));
        }

        [Fact]
        public void ConfigurationWrittenBySetupReadsBackTheSame()
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "<config><connection name=\"Drive\" oauthUser=\"someone\"><ruleset name=\"Invoices\" type=\"Invoice\">"
                + "<rule type=\"Folder\" name=\"fields[&quot;Invoice.Customer&quot;]\" path=\"1StandInInvoices\"/></ruleset></connection>"
                + "<type name=\"Invoice\" code=\"Default\"><field label=\"Customer\"/></type></config>");
            string Setup()
            {
                var output = new OutputApi();
                Assert.True(output.Initialize(file, null, null));
                void Ok(object sender, EventArgs e)
                {
                    Application.Idle -= Ok;
                    ((Button)Application.OpenForms["DlgSetup"].Controls.Find("btnOK", true)[0]).PerformClick();
                }
                Application.Idle += Ok;
                Assert.True(output.Setup());
                return File.ReadAllText(file);
            }

            var written = Setup();
            Assert.Contains("<rule type=\"Folder\" name=\"fields[&quot;Invoice.Customer&quot;]\" path=\"1StandInInvoices\" />", written);
            Assert.Contains("oauthUser=\"someone\"", written);
            Assert.Equal(written, Setup());
        }
    }
}
