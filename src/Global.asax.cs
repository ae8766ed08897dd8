/*
 * ASP.NET application lifecycle hooks, used here to register the custom NLog layout renderers at
 * start and to shut logging down at end.
 */
using System;
using System.Web;
using NLog;
using Mimerex.AssetWebService.Utils;
using System.Web.Hosting;
using NLog.Config;

namespace Mimerex.AssetWebService
{

    public class Global : HttpApplication
    {
        protected void Application_Start(object sender, EventArgs e)
        {
            LogManager.Setup()
            .SetupExtensions(ext =>
            {
                // These names are how log layouts reference the renderers, e.g.
                // ${mimerex-context:Item=Organization}; they match the LayoutRenderer attributes
                // on the classes.
                ext.RegisterLayoutRenderer<PropertiesLogFormater>("PropertiesRender");
                ext.RegisterLayoutRenderer<MimerexContextLayoutRenderer>("mimerex-context");
            });
        }

        protected void Session_Start(object sender, EventArgs e)
        {

        }

        protected void Application_BeginRequest(object sender, EventArgs e)
        {

        }

        protected void Application_AuthenticateRequest(object sender, EventArgs e)
        {

        }

        protected void Application_Error(object sender, EventArgs e)
        {

        }

        protected void Session_End(object sender, EventArgs e)
        {

        }

        protected void Application_End(object sender, EventArgs e)
        {
            // because custom event target is being used we must flush it manually on application end...
            LogManager.Shutdown();
        }
    }
}
