using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using System.Xml.Linq;
using DrareNo.GoogleDocs.Uploader;
using Xunit;

namespace Backend.Tests
{
    public sealed class GoogleFixture : IDisposable
    {
        private readonly StandInServer _server = new StandInServer("DRARENO_GOOGLE_URL");

        public void Dispose()
        {
            _server.Dispose();
        }
    }

    /// <summary>
    /// Uploads through Uploader.UploadFile to the cloud stand-in's Google part, with its default
    /// account, each test into a folder of its own.
    /// </summary>
    public class GoogleDocsUploaderTests : IClassFixture<GoogleFixture>
    {
        private const string User = "user@example.com";
        private const string Password = "secret";
        private static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        private static readonly XNamespace GData = "http://schemas.google.com/g/2005";
        private readonly WebClient _web = new WebClient { BaseAddress = Environment.GetEnvironmentVariable("DRARENO_GOOGLE_URL") };
        private readonly string _top = "T" + Guid.NewGuid().ToString("N");
        private readonly string _topId;

        public GoogleDocsUploaderTests(GoogleFixture fixture)
        {
            var answer = Encoding.UTF8.GetString(_web.UploadValues("/accounts/ClientLogin", new NameValueCollection { { "Email", User }, { "Passwd", Password } }));
            _web.Headers["Authorization"] = "GoogleLogin auth=" + answer.Split('\n').First(l => l.StartsWith("Auth=")).Substring(5);
            _topId = Folder(_top, null);
        }

        // Makes a folder as the Documents List did: a POST of an entry of the folder kind.
        private string Folder(string title, string parentId)
        {
            _web.Headers[HttpRequestHeader.ContentType] = "application/atom+xml";
            var entry = new XElement(Atom + "entry", new XElement(Atom + "title", title),
                new XElement(Atom + "category", new XAttribute("scheme", "http://schemas.google.com/g/2005#kind"), new XAttribute("term", "http://schemas.google.com/docs/2007#folder")));
            var feed = "/feeds/default/private/full" + (parentId == null ? "" : "/" + Uri.EscapeDataString(parentId) + "/contents");
            return (string)XElement.Parse(_web.UploadString(feed, entry.ToString())).Element(GData + "resourceId");
        }

        private string[] Titles(string folderId)
        {
            var feed = XElement.Parse(_web.DownloadString("/feeds/default/private/full/" + Uri.EscapeDataString(folderId) + "/contents"));
            return feed.Elements(Atom + "entry").Select(e => (string)e.Element(Atom + "title")).OrderBy(t => t, StringComparer.Ordinal).ToArray();
        }

        private static int Upload(string path, string name, string password = Password)
        {
            var file = Path.GetTempFileName();
            File.WriteAllText(file, "%PDF-1.4");
            return new Uploader().UploadFile(User, password, path, name, "application/pdf", file, "", 0);
        }

        [Fact]
        public void UploadPutsTheFileIntoTheFolderPath()
        {
            var inbox = Folder("In", _topId);

            Assert.Equal(0, Upload(_top + "/In", "scan.pdf"));
            Assert.Equal(0, Upload(_top + "/In/", "scan${counter}.pdf"));
            Assert.Equal(new[] { "scan.pdf", "scan1.pdf" }, Titles(inbox));
        }

        [Fact]
        public void CounterGivesTheNextFreeName()
        {
            Assert.Equal(0, Upload(_top, "scan${counter}.pdf"));
            Assert.Equal(0, Upload(_top, "scan${counter}.pdf"));
            Assert.Equal(0, Upload(_top, "scan${counter_00}.pdf"));
            Assert.Equal(new[] { "scan.pdf", "scan01.pdf", "scan1.pdf" }, Titles(_topId));
        }

        [Fact]
        public void TitlesWithAColonAndFoldersGivenByResourceIdAreFound()
        {
            var sub = Folder("x:y", _topId);

            Assert.Equal(0, Upload(_top + "/x:y", "a:b${counter}.pdf"));
            Assert.Equal(0, Upload(_top + "/x:y", "a:b${counter}.pdf"));
            Assert.Equal(0, Upload(_topId + "/x:y", "d${counter}.pdf"));
            Assert.Equal(0, Upload(_topId.Replace(":", "%3A") + "/x:y", "d${counter}.pdf"));
            Assert.Equal(new[] { "a:b.pdf", "a:b1.pdf", "d.pdf", "d1.pdf" }, Titles(sub));
        }

        [Fact]
        public void WrongPasswordUploadsNothing()
        {
            Assert.Equal((int)UploaderError.Unknown, Upload(_top, "scan.pdf", "wrong"));
            Assert.Empty(Titles(_topId));
        }

        [Fact]
        public void ConnectionLostInTheUploadIsTold()
        {
            // A relay to the stand-in that drops each connection which sends media (a PUT).
            var server = new Uri(_web.BaseAddress);
            var relay = new TcpListener(IPAddress.Loopback, 0);
            relay.Start();
            Task.Run(async () =>
            {
                while (true)
                {
                    var client = await relay.AcceptTcpClientAsync();
                    var upstream = new TcpClient(server.Host, server.Port);
                    _ = upstream.GetStream().CopyToAsync(client.GetStream());
                    _ = Task.Run(async () =>
                    {
                        var buffer = new byte[65536];
                        int read;
                        while ((read = await client.GetStream().ReadAsync(buffer, 0, buffer.Length)) > 0)
                        {
                            if (Encoding.ASCII.GetString(buffer, 0, read).Contains("PUT "))
                            {
                                client.Client.LingerState = new LingerOption(true, 0);
                                client.Close();
                                upstream.Close();
                                return;
                            }
                            await upstream.GetStream().WriteAsync(buffer, 0, read);
                        }
                    });
                }
            });
            var standIn = Environment.GetEnvironmentVariable("DRARENO_GOOGLE_URL");
            Environment.SetEnvironmentVariable("DRARENO_GOOGLE_URL", "http://127.0.0.1:" + ((IPEndPoint)relay.LocalEndpoint).Port);
            try
            {
                Assert.Equal((int)UploaderError.ConnectionLost, Upload(_top, "scan.pdf"));
            }
            finally
            {
                Environment.SetEnvironmentVariable("DRARENO_GOOGLE_URL", standIn);
                relay.Stop();
            }
            Assert.Empty(Titles(_topId));
        }
    }
}
