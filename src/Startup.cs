using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Reflection;
using System.Web.Http;
using System.Web.Http.Filters;
using Microsoft.Owin.Hosting;
using Owin;
using log4net;

namespace PresenceService
{
    /// <summary>
    /// OWIN entry point: attribute routes only, JSON for browsers, and unhandled exceptions turned
    /// into 500 responses.
    /// </summary>
    public class Startup
    {
        public void Configuration(IAppBuilder app)
        {
            var config = new HttpConfiguration();
            config.MapHttpAttributeRoutes();
            // Browsers send Accept: text/html, and this mapping gives them JSON instead of XML.
            // The true flag lets the value match anywhere in the header.
            config.Formatters.JsonFormatter.MediaTypeMappings.Add(
                new RequestHeaderMapping("Accept", "text/html",
                    StringComparison.InvariantCultureIgnoreCase, true, "application/json"));
            config.Filters.Add(new ExceptionFilter());
            // Required for the controller's EnableCors attribute to apply.
            config.EnableCors();
            app.UseWebApi(config);
        }
    }

    public class ExceptionFilter : ExceptionFilterAttribute
    {
        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);

        public override void OnException(HttpActionExecutedContext actionExecutedContext)
        {
            Log.Error($"Exception in request {actionExecutedContext.Request.RequestUri}", actionExecutedContext.Exception);
            // The client receives the exception message as the error body.
            actionExecutedContext.Response = actionExecutedContext.Request.CreateErrorResponse(HttpStatusCode.InternalServerError, actionExecutedContext.Exception.Message);
        }
    }
}
