using System.Web;
using RevampApi.Models;
using RevampApi.App_Code.AppModel;

namespace RevampApi
{
     /// <summary>
     /// Reports whether a vendor's remote API is reachable.
     /// </summary>
     public  class CService
    {
         /// <summary>
         /// An unknown vendor ID gives a null service from the factory and is reported inactive,
         /// with status 1.
         /// </summary>
         public ServiceStatus IsVendorAPIActive(string strVendorID)
         {
             CVendorServiceFactory cVendorServiceFactory = new CVendorServiceFactory();
             CVendorService cVendorService = cVendorServiceFactory.CreateService(strVendorID);
             if (cVendorService == null)
             {
                 return new ServiceStatus() { active = "false", comment = string.Empty, statusCode = 1, statusComment = "Vendor ID not found" };
             }
             return cVendorService.IsActive();
         }
    }
}
