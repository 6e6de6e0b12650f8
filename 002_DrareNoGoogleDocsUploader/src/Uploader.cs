/*
 * Uploads one local file to Google Docs for a user and returns 0 on success or an UploaderError
 * code. UploadFile reads an optional log path from the registry and sizes the upload timeout from
 * the file length. It signs in, then, when the name holds a counter placeholder, probes existing
 * documents through getDocument and findDocument until the name is free. It then starts a
 * resumable upload up to three times, blocking on the completed handle that CompletedEventHandler
 * sets from the library's callback. The fields newID, error, current and the two wait handles
 * carry state between the waiting thread and that callback.
 */
using System;
using System.IO;
using System.Xml;
using System.Linq;
using System.Threading;
using System.Net;
using System.ComponentModel;
using GoogleData = Google.GData;
using Google.GData.Client;
using Google.GData.Client.ResumableUpload;
using Google.GData.Documents;
using Google.Documents;
using Documents = Google.GData.Documents;
using Microsoft.Win32;

namespace DrareNo.GoogleDocs.Uploader
{
    /// <summary>
    /// Request factory handed to the ClientLoginAuthenticator so that the upload's HTTP requests go
    /// through the same proxy as the lookups.
    /// </summary>
    public class myHttpRequestFactory : ICreateHttpRequest
    {
        public WebProxy Proxy;

        public HttpWebRequest Create(Uri target)
        {
            // A null Proxy is copied as is, which for HttpWebRequest means a direct connection
            // with no proxy.
            HttpWebRequest wr = WebRequest.Create(target) as HttpWebRequest;
            wr.Proxy = Proxy;
            return wr;
        }
    }

	public enum UploaderError
	{
		None,
		Unknown,
		ConnectionLost,
		NoMoreSpace,
	}


    /// <summary>
    /// A single instance keeps per-call state in its fields, so UploadFile resets them on entry and
    /// overlapping calls on one instance would share them.
    /// </summary>
    public class Uploader
    {
        /// <summary>
        /// settings1 and request1 are built inside UploadFile; findDocument and getDocument use
        /// request1 and so only work after that point.
        /// </summary>
        private RequestSettings settings1;
        private DocumentsRequest request1;
		private UploaderError error;
        /// <summary>
        /// Timeout for each single lookup request, in milliseconds; the timeout_* values below are
        /// milliseconds too, except timeout_size, which is a byte count.
        /// </summary>
        private int timeout = 10000; // /10s
		private long timeout_cancel = 60000; // /60s
		private long timeout_upload = 60000; // /60s
		private long timeout_size = 5242880; // /5MB
		private long timeout_max = 600000; // /10Min
        private string logPath = null;
        /// <summary>
        /// Resource id of the uploaded document with ':' encoded as "%3A"; written by
        /// CompletedEventHandler and read by the retry loop, where a non-empty value means success.
        /// </summary>
        private string newID;
        /// <summary>
        /// Signalled by CompletedEventHandler when an attempt ends with success or failure;
        /// cancelled is created only after a timeout and signalled when the cancel is reported.
        /// </summary>
        private EventWaitHandle completed;
        private EventWaitHandle cancelled;
        private string current; // user token of the attempt under way


        /// <summary>
        /// Resolves a slash-separated path one segment at a time. For "/A/B/c", the leading slash
        /// is dropped, top becomes "A" and rest "B/c". A folder matching "A" is found, and the call
        /// recurses with "B/c" inside it. An entry matches on its title, its raw ResourceId or its
        /// ResourceId with ':' encoded, all case-insensitive. Returns null when nothing matches or
        /// a request throws.
        /// </summary>
        private Document findDocument(string ID, Document parent)
        {
            try
            {
                Google.GData.Client.Feed<Document> feed = null;

                if (ID.StartsWith("/"))
                {
                    ID = ID.Substring(1);
                }
                string rest = ID;
                string top = ID;
                int i = ID.IndexOf("/");

                if (i > -1)
                {
                    rest = ID.Substring(i + 1);
                    top = ID.Substring(0, i);

                    // Intermediate segments only look at folders at the root, but at all content
                    // inside a parent.
                    feed = (parent == null ? request1.GetFolders() : request1.GetFolderContent(parent));
                    foreach (Document doc in feed.Entries)
                    {
                        string rid = doc.ResourceId;
                        rid = rid.Replace(":", "%3A");
                        if (doc.Title.Equals(top, StringComparison.InvariantCultureIgnoreCase)
								|| doc.ResourceId.Equals(top, StringComparison.InvariantCultureIgnoreCase)
								|| rid.Equals(top, StringComparison.InvariantCultureIgnoreCase))
                        {
                            Document found = findDocument(rest, doc);
                            if (found == null)
                            {
                                // Only the first matching folder is searched; if the rest of the
                                // path is not found under it, the search stops with null instead
                                // of trying other folders with the same title.
                                break;
                            }
                            return found;
                        }
                    }
                }
                else
                {
                    // The last segment is matched against every entry at the root, or against the
                    // parent folder's content.
                    feed = (parent == null ? request1.GetEverything() : request1.GetFolderContent(parent));
                    foreach (Document doc in feed.Entries)
                    {
                        string rid = doc.ResourceId;
                        rid = rid.Replace(":", "%3A");
                        if (doc.Title.Equals(rest, StringComparison.InvariantCultureIgnoreCase)
								|| doc.ResourceId.Equals(top, StringComparison.InvariantCultureIgnoreCase)
								|| rid.Equals(rest, StringComparison.InvariantCultureIgnoreCase))
                        {
                            return doc;
                        }
                    }
                }
            }
            catch (System.Exception e)
            {
                log(e.ToString());
            }
            return null;
        }

        /// <summary>
        /// path may list several folders separated by ';'; name is joined to each in turn, adding a
        /// '/' unless the folder already ends with one, and the first document found wins. With an
        /// empty path, name is looked up from the root.
        /// </summary>
        private Document getDocument(string path, string name)
        {
            try
            {
                if (String.IsNullOrEmpty(path))
                {
                    log("getDocument '" + name + "'");
                    return findDocument(name, null);
                }

                log("getDocument '" + name + "' in '" + path + "'");
                string[] paths = path.Split(';');
                foreach (string p in paths)
                {
                    string docPath = p + (p.EndsWith("/") ? name : "/" + name);
                    Document found = findDocument(docPath, null);
                    if (found != null)
                    {
                        return found;
                    }
                }
            }
            catch (System.Exception e)
            {
                log("getDocumentError " + e.ToString());
            }
            return null;
        }

		/// <summary>
		/// Appends one line prefixed with the local time as HH:MM:SS, opening and closing the file
		/// per message. The lock serializes writes from the calling thread and from the upload
		/// callbacks; write failures are swallowed, and a null logPath turns logging off.
		/// </summary>
		private void log(string message)
		{
            if (logPath == null)
                return;
            lock (this)
            {
                StreamWriter fp = null;
                try
                {
                    fp = new StreamWriter(logPath, true);
                    string ts = String.Format("{0:00}:{1:00}:{2:00}", DateTime.Now.Hour, DateTime.Now.Minute, DateTime.Now.Second);
                    fp.WriteLine(ts + " " + message);
                }
                catch { }
                if (fp != null)
                {
                    fp.Flush();
                    fp.Close();
                }
            }
        }

        /// <summary>
        /// Returns 0 on success, otherwise the int value of the last UploaderError; a failure while
        /// signing in or searching for a free name returns Unknown without uploading.
        /// </summary>
        public int UploadFile(string username, string password, string path, string name, string mime, string file, string host, int port)
        {
			// register debug-log-file
            RegistryKey registry = Registry.LocalMachine;
            try
            {
                // A missing key or value, or an empty value, leaves logging off.
                registry = registry.OpenSubKey("Software\\I.R.I.S.\\DrareNo");
                logPath = registry.GetValue("GoogleDocsUploader", "") as string;
            }
            catch { }
            if (String.IsNullOrEmpty(logPath))
            {
                logPath = null;
            }

			// (re)init
			completed = null;
			cancelled = null;
			error = UploaderError.Unknown;
			newID = null;

            // init google docs client
            GDataCredentials credentials = null;
            WebProxy proxy = null;


            log("uploadFile '" + name + "' in '" + path + "'");

            // calc upload timeout
            long uploadTimeout = timeout_upload;
            try
            {
                FileInfo fileInfo = new FileInfo(file);
                long fileSize = fileInfo.Length;
                log("filesize " + fileSize);
                // One timeout_upload per started 5 MB block, capped at timeout_max. For 12,000,000
                // bytes: 12000000 / 5242880 = 2, plus 1 = 3, times 60000 = 180000 ms. Sizes from
                // 47,185,920 bytes upward reach the 600000 cap. If the file cannot be read, the
                // 60000 default stays.
                uploadTimeout = (fileSize / timeout_size + 1) * timeout_upload;
                if (uploadTimeout > timeout_max)
                {
                    uploadTimeout = timeout_max;
                }
                log("timeout " + uploadTimeout);
            }
            catch { }

            // search unique name by counter
            try
            {
                log("searchForUniqueName '" + name + "'");

                // init proxy
                if (!String.IsNullOrEmpty(host))
                {
                    log("proxy " + host + ":" + port);
                    // The proxy does not bypass local addresses and sends the default credentials
                    // of the current process.
                    proxy = new System.Net.WebProxy(String.Format("http://{0}:{1}", host, port), false);
                    proxy.Credentials = System.Net.CredentialCache.DefaultCredentials;
                }

                DocumentsService service = new DocumentsService("contoso-Capture.GoogleDocs-1");
                service.setUserCredentials(username, password);

                log("username " + username);

                ((GDataRequestFactory)service.RequestFactory).KeepAlive = false;
                ((GDataRequestFactory)service.RequestFactory).Timeout = timeout;
                ((GDataRequestFactory)service.RequestFactory).Proxy = proxy;

                credentials = new GDataCredentials(username, password);
                // The ClientLogin token fetched here is reused by the upload authenticator below,
                // so the upload does not sign in a second time.
                credentials.ClientToken = service.QueryClientLoginToken();

                // format counter
                string format = null;
                // For a placeholder such as "${counter_000}", formatBeg moves past the 10
                // characters of "${counter_" and format becomes "000", a numeric format string.
                int formatBeg = name.IndexOf("${counter_");
                if (formatBeg > -1)
                {
                    formatBeg += 10;
                    int formatEnd = name.IndexOf("}", formatBeg);
                    if (formatEnd > -1)
                    {
                        format = name.Substring(formatBeg, formatEnd - formatBeg);
                    }
                }

                // init google doc request
                settings1 = new Google.GData.Client.RequestSettings("contoso-Capture.GoogleDocs-1", credentials);
                settings1.Timeout = timeout;
                request1 = new DocumentsRequest(settings1);
                request1.Proxy = proxy;
                request1.Service.Credentials = credentials;
                request1.Service.setUserCredentials(username, password);

                // search for unique name by replacing ${counter}
                if (!String.IsNullOrEmpty(format) || name.Contains("${counter}"))
                {
                    log("format");
                    string nameFormat = name;
                    int counter = 0;
                    while (true)
                    {
                        if (!String.IsNullOrEmpty(format))
                        {
                            string replace = String.Format("{0:" + format + "}", counter);
                            name = nameFormat.Replace("${counter_" + format + "}", counter > 0 ? replace : "");
                        }
                        else
                        {
                            name = nameFormat.Replace("${counter}", counter > 0 ? ("" + counter) : "");
                        }
                        Document doc = getDocument(path, name);
                        if (doc == null)
                        {
                            log("uniqueName '" + name + "'");
                            break;
                        }
                        ++counter;
                    }
                }
            }
            catch (System.Exception e)
            {
                log("searchForUniqueNameError " + e.ToString());
                return (int)error;
            }

			// upload file async
            for (int retry = 0; retry < 3; ++retry)
            {
                // A fresh handle per attempt, so a signal left over from an earlier attempt cannot
                // end this wait early.
                completed = new EventWaitHandle(false, EventResetMode.AutoReset);
				error = UploaderError.Unknown;
				newID = null;
                try
                {
                    // The user token is different on each attempt. CompletedEventHandler compares
                    // it with current so that callbacks from an abandoned attempt are dropped.
                    string nam = name + "_retry_" + retry; // to cancel this upload
                    current = nam;

                    log("uploadFile '" + name + "' in '" + path + "' retry: " + retry);

                    // resumable file upload
                    ResumableUploader uploader = new ResumableUploader(1);
                    uploader.AsyncOperationProgress += new AsyncOperationProgressEventHandler(this.ProgressEventHandler);
                    uploader.AsyncOperationCompleted += new AsyncOperationCompletedEventHandler(this.CompletedEventHandler);

                    // entry
                    Document document = new Document();
                    document.Title = name;
                    document.MediaSource = new MediaFileSource(file, mime);
                    document.Type = Document.DocumentType.Unknown;

                    // target folder
                    string resourceUri = "https://docs.google.com/feeds/upload/create-session/default/private/full?convert=false";
                    if (!String.IsNullOrEmpty(path))
                    {
                        string[] paths = path.Split(';');

                        if (paths.Count() > 0)
                        {
                            // Only the first folder in the ';' list is used as the upload target,
                            // looked up from the root with any trailing '/' removed.
                            Document target = getDocument("", paths[0].TrimEnd('/'));
                            string targetID = target.ResourceId.Replace(":", "%3A");
                            resourceUri = "https://docs.google.com/feeds/upload/create-session/default/private/full/" + targetID + "/contents?convert=false";
                        }
                    }

                    log("uploadUri " + resourceUri);
                    Uri uploadUri = new Uri(resourceUri);

                    AtomLink link = new AtomLink(uploadUri.AbsoluteUri);
                    link.Rel = ResumableUploader.CreateMediaRelation;
                    document.DocumentEntry.Links.Add(link);

                    ClientLoginAuthenticator auth = new ClientLoginAuthenticator("contoso-Capture.GoogleDocs-1", ServiceNames.Documents, credentials);
                    auth.Credentials.ClientToken = credentials.ClientToken;

                    myHttpRequestFactory myFactory = new myHttpRequestFactory();
                    myFactory.Proxy = proxy;
                    auth.RequestFactory = myFactory;

                    uploader.InsertAsync(auth, document.DocumentEntry, nam);
                    // On timeout the upload is cancelled, and the thread waits up to
                    // timeout_cancel for the cancel callback. If newID is still empty afterwards,
                    // the next attempt starts.
                    if (!completed.WaitOne((int)uploadTimeout))
                    {
                        log("uploadCancelled (timeout)");
						cancelled = new EventWaitHandle(false, EventResetMode.AutoReset);
                        uploader.CancelAsync(nam);
                        cancelled.WaitOne((int)timeout_cancel);
                    }

                    // A failed attempt leaves newID empty, so the loop retries, whatever error was
                    // recorded, until three attempts are used up.
                    if (!String.IsNullOrEmpty(newID))
                    {
                        log("uploadCompleted");
                        break; // exit retry
                    }
                }
                catch (System.Exception e)
                {
                    Console.WriteLine(e.ToString());
                    log("uploadError " + e.ToString());
                }
                // Handles are closed at the end of every attempt and again after the loop; a late
                // callback from an earlier attempt no longer matches current and is ignored.
                current = null;
                if (completed != null)
                {
                    completed.Close();
                }
                if (cancelled != null)
                {
                    cancelled.Close();
                }
            }
            if (completed != null)
            {
                completed.Close();
            }
            if (cancelled != null)
            {
                cancelled.Close();
            }

            // The result logged is the new resource id on success, or else the name of the last
            // error.
            log("uploadResult " + (newID == null ? error.ToString() : newID));
            if (newID != null)
            {
        		return 0;
            }
            return (int)error;
        }


        /// <summary>
        /// Fragment conformance lets the reader scan the response without requiring a single root
        /// element; whitespace and comments are skipped so that only elements and text are read.
        /// </summary>
        protected XmlReaderSettings XmlReaderSettingsInit()
        {
            XmlReaderSettings settings = new XmlReaderSettings();
            settings.ConformanceLevel = ConformanceLevel.Fragment;
            settings.IgnoreWhitespace = true;
            settings.IgnoreComments = true;
            return settings;
        }



        /// <summary>
        /// Called by the resumable uploader while data is sent; it only logs, and it skips 0%
        /// reports.
        /// </summary>
        public void ProgressEventHandler(object sender, AsyncOperationProgressEventArgs e)
        {
            if (e.ProgressPercentage > 0)
            {
                log("asyncUploadProgressEvent " + e.ProgressPercentage + "%");
            }
        }

        /// <summary>
        /// Runs on the uploader's callback thread and hands its result to the thread waiting in
        /// UploadFile through newID, error and the completed or cancelled handles. Each path that
        /// handles the current attempt ends by setting one of those handles when it exists.
        /// </summary>
        public void CompletedEventHandler(object sender, AsyncOperationCompletedEventArgs e)
        {
            log("asyncUploadCompletedEvent");
            if (!Equals(e.UserState, current))
            {
                return;
            }

            // A cancel sets only cancelled, which UploadFile waits on after a timeout; completed
            // is not set here.
            if (e.Cancelled)
            {
				log("asyncUploadCancelled");
				if (cancelled != null)
                {
                    log("asyncSetCancelled");
					cancelled.Set();
				}
                return;
            }

			// On an error, error stays Unknown unless the inner Win32 error code is 10054, which
			// maps to ConnectionLost, or the HTTP status is 403 Forbidden, which maps to
			// NoMoreSpace; a later match overrides an earlier one. newID stays null, so the
			// attempt counts as failed. An error with an empty message falls through to reading
			// the response.
			if (e.Error != null && !String.IsNullOrEmpty(e.Error.Message))
			{
                if (e.Error != null && e.Error.InnerException != null &&
                    (e.Error.InnerException as Win32Exception) != null &&
                    (e.Error.InnerException as Win32Exception).ErrorCode == 10054)
                {
                    error = UploaderError.ConnectionLost;
                }
                if (e.Error as WebException != null)
                {
                    WebException webException = e.Error as WebException;
                    if (webException.Response != null)
                    {
                        HttpWebResponse response = webException.Response as HttpWebResponse;
                        if (response.StatusCode == HttpStatusCode.Forbidden)
                        {
                            error = UploaderError.NoMoreSpace;
                        }
                    }
                }
				if (completed != null)
                {
                    completed.Set();
                }
                return;
			}

            try
            {
                using (Stream responseStream = e.ResponseStream)
                {
                    // A completed upload with no response body is treated as NoMoreSpace.
                    if (responseStream == null)
                    {
                        log("asyncUploadError noMoreSpace");
                        error = UploaderError.NoMoreSpace;
                        completed?.Set();
                        return;
                    }

                    // Read the new entry from the response stream.
                    // We only want to extract the resource id
                    XmlReader reader = null;
                    TextReader stringReader = null;
                    TextReader streamReader = null;
                    try
                    {
                        // The whole body is read into a string first, then scanned for the first
                        // gd:resourceId element, compared by name ignoring case. Its text, with
                        // ':' encoded, becomes newID.
                        streamReader = new StreamReader(responseStream);
                        string xml = streamReader.ReadToEnd();
                        stringReader = new StringReader(xml);
                        reader = XmlReader.Create(stringReader, XmlReaderSettingsInit());
                        while (!reader.EOF && reader.Read())
                        {
                            if (String.Compare(reader.Name, "gd:resourceId", true) == 0 && reader.IsStartElement())
                            {
                                newID = reader.ReadElementContentAsString();
                                if (!String.IsNullOrEmpty(newID))
                                {
                                    newID = newID.Replace(":", "%3A");
                                }
                                log("asyncUploadCompleted " + newID);
                                break;
                            }
                        }
                    }
                    catch (System.Exception e2)
                    {
                        // A parse failure leaves newID null, so the waiting thread sees a failed
                        // attempt and retries.
                        log("asyncUploadError1 " + e2.ToString());
                    }
                    finally
                    {
                        if (streamReader != null) streamReader.Close();
                        if (stringReader != null) stringReader.Close();
                        if (reader != null)
                        {
                            reader.Close();
                            reader.Dispose();
                        }
                    }
                }
            }
            catch (System.Exception e1)
            {
                log("asyncUploadError2 " + e1.ToString());
            }

			// Set even when no resource id was found, so that the wait in UploadFile ends now
			// instead of at the timeout.
			if (completed != null)
            {
                log("asyncSetCompleted");
				completed.Set();
			}
        }


    }
}
