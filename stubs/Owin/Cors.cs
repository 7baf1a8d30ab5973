// Stand-in for Web API's CORS package: once EnableCors() is called, a response to a request with an
// Origin header, from a controller marked [EnableCors], carries Access-Control-Allow-Origin.
using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http.Cors;

namespace System.Web.Http.Cors
{
    [AttributeUsage(AttributeTargets.Class | AttributeTargets.Method, AllowMultiple = false)]
    public sealed class EnableCorsAttribute : Attribute
    {
        /// <summary>
        /// This stub ignores headers and methods, whereas Web API uses them to answer preflight
        /// requests.
        /// </summary>
        public EnableCorsAttribute(string origins, string headers, string methods)
        {
            Origins = origins.Split(',').Select(origin => origin.Trim()).ToArray();
        }

        internal string[] Origins { get; }
    }

    internal class CorsMessageHandler : DelegatingHandler
    {
        private readonly HttpConfiguration _configuration;

        internal CorsMessageHandler(HttpConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// No preflight request is handled and attributes on actions are not read, unlike Web API,
        /// which does both.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var response = await base.SendAsync(request, cancellationToken);
            if (!request.Headers.TryGetValues("Origin", out var origins))
            {
                return response;
            }
            EnableCorsAttribute attribute;
            try
            {
                var controller = _configuration.Services.GetHttpControllerSelector().SelectController(request);
                attribute = controller.GetCustomAttributes<EnableCorsAttribute>().FirstOrDefault();
            }
            catch (HttpResponseException)
            {
                // No controller answers this route.
                return response;
            }
            var origin = origins.First();
            if (attribute != null && (attribute.Origins.Contains("*") || attribute.Origins.Contains(origin)))
            {
                response.Headers.Add("Access-Control-Allow-Origin", attribute.Origins.Contains("*") ? "*" : origin);
            }
            return response;
        }
    }
}

namespace System.Web.Http
{
    public static class CorsHttpConfigurationExtensions
    {
        public static void EnableCors(this HttpConfiguration httpConfiguration)
        {
            httpConfiguration.MessageHandlers.Add(new CorsMessageHandler(httpConfiguration));
        }
    }
}
