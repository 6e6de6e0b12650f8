/*
 * Serves HTTP on the given prefixes by passing each request to a caller-supplied function and
 * writing its string result back as UTF-8. The constructor validates its arguments and starts
 * listening at once. Run then starts a pool work item that blocks on GetContext and hands each
 * context to another pool work item, so requests are answered concurrently. Stop ends the
 * listener, which ends the accept loop once IsListening turns false or GetContext fails; that
 * failure is logged.
 */
using System;
using System.Net;
using System.Text;
using System.Threading;
using DrareNo;

namespace OAuth
{
    public class WebServer
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly Func<HttpListenerRequest, string> _responderMethod;

        public WebServer(string[] prefixes, Func<HttpListenerRequest, string> method)
        {
            if (!HttpListener.IsSupported)
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");

            // URI prefixes are required, for example "http://contoso.com:8080/index/".
            if (prefixes == null || prefixes.Length == 0)
                throw new ArgumentException("prefixes");

            if (method == null)
                throw new ArgumentException("method");

            // Add the prefixes.
            foreach (var s in prefixes)
            {
                _listener.Prefixes.Add(s);
            }

            _responderMethod = method;
            // Listening starts in the constructor; Run only begins taking requests off the
            // listener.
            _listener.Start();
        }

        public void Run()
        {
            ThreadPool.QueueUserWorkItem(o =>
            {
                try
                {
                    while (_listener.IsListening)
                    {
                        // GetContext is evaluated as the state argument before queuing, so the
                        // loop blocks here until a request arrives.
                        ThreadPool.QueueUserWorkItem(c =>
                        {
                            var ctx = c as HttpListenerContext;
                            try
                            {
                                if (ctx != null)
                                {
                                    var rstr = _responderMethod(ctx.Request);
                                    var buf = Encoding.UTF8.GetBytes(rstr);
                                    // ContentLength64 is set before the body is written; an empty
                                    // reply sends length 0.
                                    ctx.Response.ContentLength64 = buf.Length;
                                    ctx.Response.OutputStream.Write(buf, 0, buf.Length);
                                }
                            }
                            catch (Exception ex)
                            {
                                Logger.TraceException(ex);
                            }
                            finally
                            {
                                // always close the stream
                                if (ctx != null) ctx.Response.OutputStream.Close();
                            }
                        }, _listener.GetContext());
                    }
                }
                catch (Exception ex)
                {
                    Logger.TraceException(ex);
                }
            });
        }

        public void Stop()
        {
            // Exceptions from stopping or closing, for example on a listener that is already
            // closed, are logged rather than thrown.
            try
            {
                _listener.Stop();
                _listener.Close();
            }
            catch (Exception ex)
            {
                Logger.TraceException(ex);
            }
        }
    }
}
