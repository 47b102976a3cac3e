/*
 * Sample run: wraps the PDF named by the first argument into <name>_DRM.zip in the same folder,
 * then opens that package right away and prints the outcome.
 */
using System;
using System.IO;

namespace PDFDRM
{
    class Program
    {
        static void Main(string[] args)
        {

            var InputFileName = args[0];

            var payload = new PayloadModel();

            //DateCreated
            payload.DateCreated = 0;
            //ExpiryDate
            payload.ExpiryDate = 0;
            //ExpiryMessage
            payload.ExpiryMessage = "This document has expired";
            payload.FileNameV2 = Path.GetFileName(InputFileName);
            payload.Identifier = Guid.NewGuid().ToString();
            //UseInternetTime
            payload.UseInternetTime = false;

            var payLoadController = new PayLoadController();
            // The package is placed beside the input file, with "_DRM.zip" replacing the original
            // extension.
            var output = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(InputFileName)), Path.GetFileNameWithoutExtension(InputFileName) + "_DRM.zip");
            payLoadController.ProtectPDF(InputFileName, payload, output);
            // ExpiryDate is 0, so IsPDFExpired reports expired. This prints "This document has
            // expired" and an empty ResultFile, and the extracted PDF is deleted.
            var re = payLoadController.ExtractPDF(output, "");
            Console.WriteLine(re.Reason);
            Console.WriteLine(re.ResultFile);

        }

     
    }
}
