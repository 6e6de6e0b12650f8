// Stand-in for the Google Data client library (Google.GData.Client), which can't be had: only the
// members that 002_DrareNoGoogleDocsUploader and 012_DrareNo/src/GoogleDocs call. It signs in with
// ClientLogin, reads Atom feeds, makes, reads and deletes entries and uploads with the resumable
// protocol, over HTTP to Google's addresses; DRARENO_GOOGLE_URL, when set, replaces their scheme
// and host (the path is kept).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace Google.GData.Client
{
    /// <summary>
    /// Creates the HTTP requests of an upload, e.g. to give them a proxy.
    /// </summary>
    public interface ICreateHttpRequest
    {
        HttpWebRequest Create(Uri target);
    }

    public static class ServiceNames
    {
        public static string Documents = "writely";
    }

    public class GDataCredentials
    {
        internal readonly string Username;
        internal readonly string Password;

        public GDataCredentials(string username, string password)
        {
            Username = username;
            Password = password;
        }

        /// <summary>
        /// The ClientLogin token; a service signs in for it on its first call when it is null.
        /// </summary>
        public string ClientToken { get; set; }
    }

    public interface IGDataRequestFactory
    {
    }

    /// <summary>
    /// Creates the requests of a service: its sign-in and feed calls.
    /// </summary>
    public class GDataRequestFactory : IGDataRequestFactory
    {
        public bool KeepAlive { get; set; } = true;
        public int Timeout { get; set; } = 100000;
        public IWebProxy Proxy { get; set; }

        // Google's address, or the stand-in's when DRARENO_GOOGLE_URL is set (the path kept).
        internal static Uri Address(string uri)
        {
            var standIn = Environment.GetEnvironmentVariable("DRARENO_GOOGLE_URL");
            return String.IsNullOrEmpty(standIn) ? new Uri(uri) : new Uri(new Uri(standIn), new Uri(uri).PathAndQuery);
        }

        internal HttpWebRequest Create(string method, string uri)
        {
            var request = (HttpWebRequest)WebRequest.Create(Address(uri));
            request.Method = method;
            request.KeepAlive = KeepAlive;
            request.Timeout = Timeout;
            if (Proxy != null)
            {
                request.Proxy = Proxy;
            }
            return request;
        }
    }

    /// <summary>
    /// A Google service, signed in with ClientLogin.
    /// </summary>
    public class Service
    {
        private const string ClientLogin = "https://www.google.com/accounts/ClientLogin";
        private readonly string serviceName;
        private readonly string applicationName;

        public Service(string serviceName, string applicationName)
        {
            this.serviceName = serviceName;
            this.applicationName = applicationName;
        }

        public IGDataRequestFactory RequestFactory { get; set; } = new GDataRequestFactory();
        public GDataCredentials Credentials { get; set; }

        public void setUserCredentials(string username, string password)
        {
            Credentials = new GDataCredentials(username, password);
        }

        /// <summary>
        /// Signs in with the credentials and returns the Auth token; a refused sign-in throws an
        /// AuthenticationException with Google's error (e.g. BadAuthentication).
        /// </summary>
        public string QueryClientLoginToken()
        {
            var request = ((GDataRequestFactory)RequestFactory).Create("POST", ClientLogin);
            request.ContentType = "application/x-www-form-urlencoded";
            var form = "accountType=HOSTED_OR_GOOGLE&Email=" + Uri.EscapeDataString(Credentials.Username) + "&Passwd="
                + Uri.EscapeDataString(Credentials.Password) + "&service=" + serviceName + "&source=" + Uri.EscapeDataString(applicationName);
            try
            {
                return Value(Read(Send(request, Encoding.UTF8.GetBytes(form))), "Auth");
            }
            catch (WebException e) when ((e.Response as HttpWebResponse)?.StatusCode == HttpStatusCode.Forbidden)
            {
                throw new AuthenticationException(Value(Read(e.Response), "Error"), e);
            }
        }

        /// <summary>
        /// Gets an Atom feed or entry with the ClientLogin token, signing in first when there is
        /// none; with an entry it POSTs it, and a DELETE answers nothing.
        /// </summary>
        internal XDocument Query(string uri, string method = "GET", XElement entry = null)
        {
            if (Credentials.ClientToken == null)
            {
                Credentials.ClientToken = QueryClientLoginToken();
            }
            var request = ((GDataRequestFactory)RequestFactory).Create(method, uri);
            request.Headers["Authorization"] = "GoogleLogin auth=" + Credentials.ClientToken;
            request.Headers["GData-Version"] = "3.0";
            if (method == "DELETE")
            {
                request.Headers["If-Match"] = "*";
            }
            if (entry != null)
            {
                request.ContentType = "application/atom+xml";
            }
            using (var response = entry != null ? Send(request, Encoding.UTF8.GetBytes(entry.ToString())) : request.GetResponse())
            {
                return method == "DELETE" ? null : XDocument.Load(response.GetResponseStream());
            }
        }

        internal static HttpWebResponse Send(HttpWebRequest request, byte[] body, int length = -1)
        {
            request.ContentLength = length < 0 ? body.Length : length;
            using (var stream = request.GetRequestStream())
            {
                stream.Write(body, 0, (int)request.ContentLength);
            }
            return (HttpWebResponse)request.GetResponse();
        }

        private static string Read(WebResponse response)
        {
            using (response)
            using (var reader = new StreamReader(response.GetResponseStream()))
            {
                return reader.ReadToEnd();
            }
        }

        // ClientLogin answers with "Name=value" lines.
        private static string Value(string answer, string name)
        {
            return answer.Split('\n').Where(l => l.StartsWith(name + "=")).Select(l => l.Substring(name.Length + 1).Trim()).FirstOrDefault();
        }
    }

    public class RequestSettings
    {
        internal readonly string Application;
        internal readonly GDataCredentials Credentials;

        public RequestSettings(string applicationName, GDataCredentials credentials)
        {
            Application = applicationName;
            Credentials = credentials;
        }

        public int Timeout { get; set; } = 100000;
    }

    /// <summary>
    /// Reads the feeds of a service with the settings' credentials and timeout.
    /// </summary>
    public class FeedRequest<T> where T : Service
    {
        protected FeedRequest(RequestSettings settings, T service)
        {
            Service = service;
            Service.Credentials = settings.Credentials;
            ((GDataRequestFactory)Service.RequestFactory).Timeout = settings.Timeout;
        }

        public T Service { get; }

        public IWebProxy Proxy
        {
            get { return ((GDataRequestFactory)Service.RequestFactory).Proxy; }
            set { ((GDataRequestFactory)Service.RequestFactory).Proxy = value; }
        }

        internal Feed<TEntry> Get<TEntry>(string uri) where TEntry : Entry, new()
        {
            return new Feed<TEntry>(Service.Query(uri));
        }

        /// <summary>
        /// Posts the entry to the feed at the address and returns the entry made.
        /// </summary>
        public Y Insert<Y>(Uri address, Y entry) where Y : Entry, new()
        {
            return Read<Y>(Service.Query(address.AbsoluteUri, "POST", entry.AtomEntry.Write()));
        }

        /// <summary>
        /// The entry at the address.
        /// </summary>
        public Y Retrieve<Y>(Uri address) where Y : Entry, new()
        {
            return Read<Y>(Service.Query(address.AbsoluteUri));
        }

        /// <summary>
        /// Deletes the entry at its edit link, whatever its version.
        /// </summary>
        public void Delete<Y>(Y entry) where Y : Entry
        {
            Service.Query(entry.AtomEntry.EditUri, "DELETE");
        }

        private static Y Read<Y>(XDocument atom) where Y : Entry, new()
        {
            var entry = new Y();
            entry.AtomEntry.Read(atom.Root);
            return entry;
        }
    }

    public class Feed<T> where T : Entry, new()
    {
        internal Feed(XDocument atom)
        {
            Entries = atom.Root.Elements(AtomEntry.Atom + "entry").Select(e =>
            {
                var entry = new T();
                entry.AtomEntry.Read(e);
                return entry;
            }).ToList();
        }

        public IEnumerable<T> Entries { get; }
    }

    /// <summary>
    /// An entry of a feed, as the typed classes (e.g. Google.Documents.Document) show it.
    /// </summary>
    public abstract class Entry
    {
        internal readonly AtomEntry AtomEntry;

        internal Entry(AtomEntry atomEntry)
        {
            AtomEntry = atomEntry;
        }

        public virtual string Title
        {
            get { return AtomEntry.Title; }
            set { AtomEntry.Title = value; }
        }

        public MediaSource MediaSource
        {
            get { return ((AbstractEntry)AtomEntry).MediaSource; }
            set { ((AbstractEntry)AtomEntry).MediaSource = value; }
        }
    }

    public class AtomEntry
    {
        internal static readonly XNamespace Atom = "http://www.w3.org/2005/Atom";
        internal string Title;
        internal string EditUri;

        public AtomLinkCollection Links { get; } = new AtomLinkCollection();

        internal virtual void Read(XElement entry)
        {
            Title = (string)entry.Element(Atom + "title");
            EditUri = Hrefs(entry, "edit").FirstOrDefault();
        }

        // The addresses of the entry's links of the relation.
        internal static IEnumerable<string> Hrefs(XElement entry, string rel)
        {
            return entry.Elements(Atom + "link").Where(l => (string)l.Attribute("rel") == rel).Select(l => (string)l.Attribute("href"));
        }

        internal virtual XElement Write()
        {
            return new XElement(Atom + "entry", new XElement(Atom + "title", Title));
        }
    }

    public abstract class AbstractEntry : AtomEntry
    {
        internal MediaSource MediaSource;
    }

    public class AtomLink
    {
        internal readonly string HRef;

        public AtomLink(string href)
        {
            HRef = href;
        }

        public string Rel { get; set; }
    }

    public class AtomLinkCollection : Collection<AtomLink>
    {
    }

    public abstract class MediaSource
    {
        internal string ContentType;

        internal abstract Stream GetDataStream();
    }

    public class MediaFileSource : MediaSource
    {
        private readonly string fileName;

        public MediaFileSource(string fileName, string contentType)
        {
            this.fileName = fileName;
            ContentType = contentType;
        }

        internal override Stream GetDataStream()
        {
            return File.OpenRead(fileName);
        }
    }

    /// <summary>
    /// Creates the requests of an upload (through RequestFactory when one is given) and signs them.
    /// </summary>
    public abstract class Authenticator
    {
        public ICreateHttpRequest RequestFactory { get; set; }

        internal HttpWebRequest Create(string method, string uri)
        {
            var address = GDataRequestFactory.Address(uri);
            var request = RequestFactory != null ? RequestFactory.Create(address) : (HttpWebRequest)WebRequest.Create(address);
            request.Method = method;
            request.Headers["GData-Version"] = "3.0";
            ApplyAuthentication(request);
            return request;
        }

        internal abstract void ApplyAuthentication(HttpWebRequest request);
    }

    public class ClientLoginAuthenticator : Authenticator
    {
        public ClientLoginAuthenticator(string applicationName, string serviceName, GDataCredentials credentials)
        {
            Credentials = credentials;
        }

        public GDataCredentials Credentials { get; }

        internal override void ApplyAuthentication(HttpWebRequest request)
        {
            request.Headers["Authorization"] = "GoogleLogin auth=" + Credentials.ClientToken;
        }
    }

    public delegate void AsyncOperationCompletedEventHandler(object sender, AsyncOperationCompletedEventArgs e);

    public delegate void AsyncOperationProgressEventHandler(object sender, AsyncOperationProgressEventArgs e);

    public class AsyncOperationCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal AsyncOperationCompletedEventArgs(Exception error, bool cancelled, object userState, Stream responseStream)
            : base(error, cancelled, userState)
        {
            ResponseStream = responseStream;
        }

        /// <summary>
        /// The body of the operation's last answer (for an upload, the new entry).
        /// </summary>
        public Stream ResponseStream { get; }
    }

    public class AsyncOperationProgressEventArgs : ProgressChangedEventArgs
    {
        internal AsyncOperationProgressEventArgs(int progressPercentage, object userState)
            : base(progressPercentage, userState)
        {
        }
    }

    /// <summary>
    /// Runs each operation on a thread of its own, known by its user data, and raises its progress
    /// and completed events on that thread. CancelAsync aborts the request under way.
    /// </summary>
    public class AsyncDataHandler
    {
        internal class Operation
        {
            internal object UserData;
            internal bool Cancelled;
            internal HttpWebRequest Request;
        }

        private readonly Dictionary<object, Operation> running = new Dictionary<object, Operation>();

        public event AsyncOperationCompletedEventHandler AsyncOperationCompleted;
        public event AsyncOperationProgressEventHandler AsyncOperationProgress;

        public void CancelAsync(object userData)
        {
            Operation operation;
            lock (running)
            {
                running.TryGetValue(userData, out operation);
            }
            if (operation != null)
            {
                lock (operation)
                {
                    operation.Cancelled = true;
                    operation.Request?.Abort();
                }
            }
        }

        internal void Start(object userData, Func<Operation, Stream> work)
        {
            var operation = new Operation { UserData = userData };
            lock (running)
            {
                running[userData] = operation;
            }
            new Thread(() =>
            {
                Stream response = null;
                Exception error = null;
                try
                {
                    response = work(operation);
                }
                catch (Exception e)
                {
                    error = Lost(e) ? new IOException(e.Message, new SocketException((int)SocketError.ConnectionReset)) : e;
                }
                lock (running)
                {
                    running.Remove(userData);
                }
                AsyncOperationCompleted?.Invoke(this, new AsyncOperationCompletedEventArgs(operation.Cancelled ? null : error, operation.Cancelled, userData, response));
            }) { IsBackground = true }.Start();
        }

        // A request that fails without an answer lost its connection. .NET on Windows tells a reset
        // connection by an IOException around the socket's error; Mono tells it in several shapes
        // (a WebException without a response, an IOException around another socket error), which
        // are told in the first.
        private static bool Lost(Exception e)
        {
            return e is WebException web && web.Response == null || e is IOException && e.InnerException is SocketException;
        }

        // Sends a request of the operation, unless it was cancelled.
        internal static HttpWebResponse Send(Operation operation, HttpWebRequest request, byte[] body, int length)
        {
            lock (operation)
            {
                if (operation.Cancelled)
                {
                    throw new WebException("Cancelled", WebExceptionStatus.RequestCanceled);
                }
                operation.Request = request;
            }
            return Service.Send(request, body, length);
        }

        internal void Progress(Operation operation, int percentage)
        {
            AsyncOperationProgress?.Invoke(this, new AsyncOperationProgressEventArgs(percentage, operation.UserData));
        }
    }
}

namespace Google.GData.Client.ResumableUpload
{
    /// <summary>
    /// Uploads a media entry with Google's resumable protocol: a POST of the entry to its
    /// create-media link opens a session, whose address (Location) then takes the media in
    /// chunks of PUTs with a Content-Range; each chunk but the last is answered 308.
    /// </summary>
    public class ResumableUploader : AsyncDataHandler
    {
        public static string CreateMediaRelation = "http://schemas.google.com/g/2005#resumable-create-media";
        private readonly int chunkSize;

        public ResumableUploader(int chunkSizeMB)
        {
            chunkSize = chunkSizeMB * 1024 * 1024;
        }

        public void InsertAsync(Authenticator authentication, AbstractEntry payload, object userData)
        {
            Start(userData, operation => Insert(authentication, payload, operation));
        }

        private Stream Insert(Authenticator authentication, AbstractEntry payload, Operation operation)
        {
            var link = payload.Links.First(l => l.Rel == CreateMediaRelation);
            using (var media = payload.MediaSource.GetDataStream())
            {
                var request = authentication.Create("POST", link.HRef);
                request.ContentType = "application/atom+xml";
                request.Headers["X-Upload-Content-Type"] = payload.MediaSource.ContentType;
                request.Headers["X-Upload-Content-Length"] = media.Length.ToString();
                var entry = Encoding.UTF8.GetBytes(payload.Write().ToString());
                string session;
                using (var response = Send(operation, request, entry, entry.Length))
                {
                    session = response.Headers["Location"];
                }

                var chunk = new byte[chunkSize];
                for (long sent = 0; ; )
                {
                    int length = 0, read;
                    while (length < chunk.Length && (read = media.Read(chunk, length, chunk.Length - length)) > 0)
                    {
                        length += read;
                    }
                    request = authentication.Create("PUT", session);
                    request.ContentType = payload.MediaSource.ContentType;
                    request.AllowAutoRedirect = false;
                    request.Headers["Content-Range"] = "bytes " + (length == 0 ? "*" : sent + "-" + (sent + length - 1)) + "/" + media.Length;
                    using (var response = Send(operation, request, chunk, length))
                    {
                        sent += length;
                        Progress(operation, media.Length == 0 ? 100 : (int)(sent * 100 / media.Length));
                        if ((int)response.StatusCode != 308)
                        {
                            var answer = new MemoryStream();
                            response.GetResponseStream().CopyTo(answer);
                            answer.Position = 0;
                            return answer;
                        }
                    }
                }
            }
        }
    }
}
