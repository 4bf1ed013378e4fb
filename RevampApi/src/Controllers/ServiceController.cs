/*
 * Serves GET api/service/{vendorID} and returns the ServiceStatus that CService.IsVendorAPIActive
 * gives for that vendor ID.
 */
using System.Web.Http;
using RevampApi.Models;

namespace RevampApi.Controllers
{
    public class ServiceController : ApiController
    {
        [HttpGet, Route("api/service/{vendorID}")]
        public ServiceStatus Get(string vendorID)
        {
            return new CService().IsVendorAPIActive(vendorID);
        }
    }
}
