/*
 * Result of opening a protected package: a success flag, a message, the extracted file path and
 * the payload.
 */
namespace PDFDRM
{
    public class ExtractionResultModel
    {
        public bool Success { get; set; }
        public string Reason { get; set; }
        public string ResultFile { get; set; }
        public PayloadModel Payload { get; set; }
    }
}
