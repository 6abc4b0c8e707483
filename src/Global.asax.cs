/*
 * Registers one Web API route when the application starts. URLs take the form
 * api/{controller}/{action}/{id}, where id is optional and the action is chosen by name.
 */
using System.Web;
using System.Web.Http;

namespace GalvoZa
{
    /// <summary>
    /// 站点入口：注册Web API路由
    /// </summary>
    public class WebApiApplication : HttpApplication
    {
        protected void Application_Start()
        {
            GlobalConfiguration.Configure(config =>
                config.Routes.MapHttpRoute("DefaultApi", "api/{controller}/{action}/{id}", new { id = RouteParameter.Optional }));
        }
    }
}
