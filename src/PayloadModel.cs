/*
 * Settings stored in each package as payload.json and also returned by the document service;
 * ExtractPDF reads them to decide expiry, revocation and location limits.
 */
namespace PDFDRM
{
    public class PayloadModel
    {
        public string Identifier { get; set; }
        public string FileNameV2 { get; set; }
        public string ExpiryMessage { get; set; }
        /// <summary>
        /// Expiry in milliseconds since the Unix epoch (UTC), as produced by DateToEpoch.
        /// </summary>
        public double  ExpiryDate { get; set; }
        public double DateCreated { get; set; }
        public bool UseInternetTime { get; set; }
        public bool AllowPrinting { get; set; }
        public bool AllowSaveAs { get; set; }
        public bool ExpireDaysAfterFirstOpen { get; set; }
        /// <summary>
        /// Days added to the first-open time when ExpireDaysAfterFirstOpen is set.
        /// </summary>
        public int ExpireDaysAfterOpeningNum { get; set; }
        public bool HasBeenOpened { get; set; }
        public bool HasOpenPassword { get; set; }
        public string OpenPassword { get; set; }
        public bool IsRemoteKilled { get; set; }

        public bool CloudValidation { get; set; }

        public ExtendedDRMProps ExtendedProp { get; set; }
        
    }
}
