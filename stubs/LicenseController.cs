// Stand-in for the product's licence controller. The product's licences can't be had here, so
// the stand-in holds none: HasTransactionalLicense always answers false, and nothing may pass it.
using System;

namespace Cybevex.Controller
{
    public static class LicenseController
    {
        public static bool HasTransactionalLicense(Guid businessUnitGuid)
        {
            return false;
        }
    }
}
