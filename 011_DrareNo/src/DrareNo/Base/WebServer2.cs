/*
 * Runs an HttpListener that answers a single request and then shuts down. Run starts the listener
 * and a background loop. For the first request, its URL goes to the optional _getCode callback,
 * and that boolean plus the request go to _getResponse. The returned string is written back as a
 * UTF-8 body, and then Stop ends the loop. IsRunning and Authorizing are shared between the caller
 * and the background task; Authorizing turns false once the request has been answered.
 */
using System;
using System.Net;
using System.Text;
using System.Threading.Tasks;

namespace DrareNo.Base
{
    public sealed class WebServer2
    {
        private readonly HttpListener _listener;
        private readonly Func<HttpListenerRequest, bool, string> _getResponse;
        private readonly Func<string, bool> _getCode;

        public bool IsRunning { get; private set; }
        public bool Authorizing { get; private set; }

        /// <summary>
        /// Throws ArgumentException for an empty prefix list or a missing getResponse. getCode is
        /// optional; when it is null, the response callback always receives false.
        /// </summary>
        public WebServer2(System.Collections.Generic.IReadOnlyCollection<string> prefixes,
                          Func<HttpListenerRequest, bool, string> getResponse,
                          Func<string, bool> getCode = null)
        {
            if (!HttpListener.IsSupported)
            {
                throw new NotSupportedException("Needs Windows XP SP2, Server 2003 or later.");
            }

            if (prefixes == null || prefixes.Count == 0)
            {
                throw new ArgumentException(null, nameof(prefixes));
            }

            _listener = new HttpListener();
            foreach (string s in prefixes)
            {
                _listener.Prefixes.Add(s);
            }

            _getResponse = getResponse ?? throw new ArgumentException(null, nameof(getResponse));

            _getCode = getCode;
        }

        /// <summary>
        /// Returns at once, while the loop runs on the thread pool. If Start throws, the error is
        /// only logged and IsRunning stays false, so the loop exits without waiting for a request.
        /// </summary>
        public void Run()
        {
            if (IsRunning)
            {
                return;
            }

            try
            {
                _listener.Start();
                IsRunning = true;
                Authorizing = true;
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
            }

            Task.Run(async () =>
            {
                while (IsRunning && _listener.IsListening)
                {
                    var context = await _listener.GetContextAsync();

                    try
                    {
                        await ProcessListenerRequest(context);
                        // Stopping after the first handled request makes the listener single-use.
                        Stop();
                    }
                    catch (Exception e)
                    {
                        Logger.TraceException(e);
                    }
                }
            });
        }

        private Task ProcessListenerRequest(HttpListenerContext listenerContext)
        {
            try
            {
                // Blocks on Wait until the response is written and closed, so the returned task is
                // already complete.
                Task.Run(async () =>
                    {
                        try
                        {
                            if (listenerContext == null)
                            {
                                return;
                            }

                            var code = false;
                            if (_getCode != null)
                            {
                                code = _getCode.Invoke(listenerContext.Request.Url?.OriginalString);
                            }
                            
                            var response = _getResponse.Invoke(listenerContext.Request, code);
                            // A null response string makes GetBytes throw; the error is logged,
                            // and the finally block still clears Authorizing and closes the
                            // response.
                            var buffer = Encoding.UTF8.GetBytes(response);
                            listenerContext.Response.ContentLength64 = buffer.Length;

                            await listenerContext.Response.OutputStream.WriteAsync(buffer, 0, buffer.Length);
                        }
                        catch (Exception e)
                        {
                            Logger.TraceException(e);
                        }
                        finally
                        {
                            Authorizing = false;
                            listenerContext?.Response.Close();
                        }
                    })
                    .Wait();
            }
            catch (HttpListenerException)
            {
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
            }

            return Task.CompletedTask;
        }
    
        public void Stop()
        {
            try
            {
                // IsRunning is cleared before the listener stops, so the loop condition fails on
                // its next check.
                IsRunning = false;

                _listener.Stop();
                _listener.Close();
            }
            catch (Exception e)
            {
                Logger.TraceException(e);
            }
        }
    }
}
