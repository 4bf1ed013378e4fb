using System.Collections.Generic;
using System.Web.Http;
using RevampApi.Models;

namespace RevampApi.Controllers
{
    public class PatientsController : ApiController
    {
        [HttpGet, Route("api/patients/{patientID}")]
        public PatientLookupResponse Get(string patientID)
        {
            return new CPatients().LookupPatient(patientID);
        }

        /// <summary>
        /// The body is the JSON array of search keys the vendor expects.
        /// </summary>
        [HttpPost, Route("api/patients/search/{vendorID}")]
        public PatientIDSearchResponse Search(string vendorID, [FromBody] List<string> searchKeys)
        {
            return new CPatients().SearchPatientUniqueIdentifier(vendorID, searchKeys);
        }
    }
}
