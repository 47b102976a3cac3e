using System;
using System.IO;

namespace PDFDRM
{
    class Program
    {
        static void Main(string[] args)
        {

            var InputFileName = @"C:\Users\user\Desktop\Demo Results\Top 20 Companies.pdf";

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
            var re = payLoadController.ExtractPDF(@"C:\Users\user\Desktop\Demo Results\Top 20 Companies_DRM.zip", "");

        }

     
    }
}
