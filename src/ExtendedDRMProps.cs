/*
 * Optional per-document restrictions stored in the payload; ExtractPDF reads the geolock country
 * list and the domain-lock address patterns from here.
 */
using System.Collections.Generic;

namespace PDFDRM
{
    public class ExtendedDRMProps
    {
        public bool IsGeolocked { get; set; }
        public List<string> AllowedCountryCodes { get; set; }
        public bool IsDomainLocked { get; set; }
        public List<string> AllowedDomains { get; set; }
        public bool LimitNumberOfPrintsAllowed { get; set; }
        public int MaxPrintsAllowed { get; set; }
        public int PrintCount { get; set; } = 0;
    }
}
