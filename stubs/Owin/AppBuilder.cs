// Stand-in for Owin's IAppBuilder and Web API's OWIN adapter (UseWebApi): the app builder only
// carries the HttpConfiguration on to WebApp, which serves it.
using System.Collections.Generic;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    internal class AppBuilder : IAppBuilder
    {
        public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder app, HttpConfiguration configuration)
        {
            app.Properties[typeof(HttpConfiguration).FullName] = configuration;
            return app;
        }
    }
}
