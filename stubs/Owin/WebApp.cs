// Stand-in for Microsoft.Owin.Hosting and its HttpListener server: each URL gets a
// System.Net.HttpListener whose requests Web API's own HttpServer answers, with the URL's path as
// the virtual path root.
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using Owin;

namespace Microsoft.Owin.Hosting
{
    public class StartOptions
    {
        public List<string> Urls { get; } = new List<string>();
    }

    public static class WebApp
    {
        /// <summary>
        /// Runs TStartup.Configuration(IAppBuilder), found by name as an OWIN host does, then
        /// listens on every URL; disposing the result stops listening.
        /// </summary>
        public static IDisposable Start<TStartup>(StartOptions options)
        {
            var app = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration", new[] { typeof(IAppBuilder) })
                .Invoke(Activator.CreateInstance<TStartup>(), new object[] { app });
            var configuration = (HttpConfiguration)app.Properties[typeof(HttpConfiguration).FullName];
            return new ListenerHost(new HttpServer(configuration), options.Urls);
        }
    }

    internal sealed class ListenerHost : IDisposable
    {
        private readonly HttpServer _server;
        private readonly HttpMessageInvoker _invoker;
        private readonly List<HttpListener> _listeners = new List<HttpListener>();

        internal ListenerHost(HttpServer server, IEnumerable<string> urls)
        {
            _server = server;
            _invoker = new HttpMessageInvoker(server);
            try
            {
                foreach (var url in urls)
                {
                    var listener = new HttpListener();
                    listener.Prefixes.Add(url.TrimEnd('/') + "/");
                    listener.Start();
                    _listeners.Add(listener);
                    // "+" stands for any host; the path is what the routes are matched under.
                    var virtualPathRoot = new Uri(url.Replace("://+", "://localhost")).AbsolutePath;
                    Task.Run(() => Listen(listener, virtualPathRoot));
                }
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        private async Task Listen(HttpListener listener, string virtualPathRoot)
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await listener.GetContextAsync();
                }
                catch (Exception) when (!listener.IsListening)
                {
                    return;
                }
                _ = Serve(context, virtualPathRoot);
            }
        }

        private async Task Serve(HttpListenerContext context, string virtualPathRoot)
        {
            try
            {
                var input = context.Request;
                var request = new HttpRequestMessage(new HttpMethod(input.HttpMethod), input.Url)
                {
                    Content = new StreamContent(input.InputStream)
                };
                foreach (string name in input.Headers)
                {
                    if (!request.Headers.TryAddWithoutValidation(name, input.Headers.GetValues(name)))
                    {
                        request.Content.Headers.TryAddWithoutValidation(name, input.Headers.GetValues(name));
                    }
                }
                request.SetRequestContext(new HttpRequestContext
                {
                    Configuration = _server.Configuration,
                    VirtualPathRoot = virtualPathRoot,
                    IsLocal = input.IsLocal
                });

                var response = await _invoker.SendAsync(request, CancellationToken.None);
                var output = context.Response;
                output.StatusCode = (int)response.StatusCode;
                // Only the message's own headers are copied, and of the content headers only
                // Content-Type reaches the client, unlike the Katana Web API adapter, which copies
                // content headers as well.
                foreach (var header in response.Headers)
                {
                    output.Headers.Add(header.Key, string.Join(", ", header.Value));
                }
                var body = response.Content == null ? new byte[0] : await response.Content.ReadAsByteArrayAsync();
                output.ContentType = response.Content?.Headers.ContentType?.ToString();
                output.ContentLength64 = body.Length;
                await output.OutputStream.WriteAsync(body, 0, body.Length);
            }
            finally
            {
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            foreach (var listener in _listeners)
            {
                listener.Close();
            }
            _invoker.Dispose();
        }
    }
}
