/*
 * Enables attribute routing, so the controllers' Route paths take effect, and removes the XML
 * formatter, so responses are serialized as JSON.
 */
using System.Web.Http;

namespace RevampApi
{
    public static class WebApiConfig
    {
        public static void Register(HttpConfiguration config)
        {
            config.MapHttpAttributeRoutes();
            config.Formatters.Remove(config.Formatters.XmlFormatter);
        }
    }
}
