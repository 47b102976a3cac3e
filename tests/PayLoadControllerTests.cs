using System;
using System.IO;
using Ionic.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFDRM.Tests
{
    public class PayLoadControllerTests
    {
        readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        static double InDays(int days) => PayLoadController.DateToEpoch(DateTime.Now.AddDays(days));

        string Protect(PayloadModel payload)
        {
            var pdf = Path.Combine(folder, "doc.pdf");
            File.WriteAllText(pdf, "%PDF-1.4 doc");
            payload.FileNameV2 = "doc.pdf";
            payload.Identifier = payload.Identifier ?? Guid.NewGuid().ToString();
            var package = Path.Combine(folder, "doc_DRM.zip");
            new PayLoadController().ProtectPDF(pdf, payload, package);
            return package;
        }

        static ExtractionResultModel Open(string package) => new PayLoadController().ExtractPDF(package);

        [Fact]
        public void StartProtectsThePdfAndPrintsTheResult()
        {
            var pdf = Path.Combine(folder, "sample.pdf");
            File.WriteAllText(pdf, "%PDF-1.4 sample");
            var output = new StringWriter();
            var console = Console.Out;
            Console.SetOut(output);
            try
            {
                typeof(PayLoadController).Assembly.EntryPoint.Invoke(null, new object[] { new[] { pdf } });
            }
            finally
            {
                Console.SetOut(console);
            }
            Assert.True(File.Exists(Path.Combine(folder, "sample_DRM.zip")));
            Assert.StartsWith("This document has expired", output.ToString());
        }

        [Fact]
        public void ProtectedPackageHoldsAesEntriesAndOpens()
        {
            var package = Protect(new PayloadModel { ExpiryDate = InDays(1) });
            using (var zip = ZipFile.Read(package))
            {
                Assert.Equal(2, zip.Count);
                Assert.All(zip, entry => Assert.Equal(EncryptionAlgorithm.WinZipAes256, entry.Encryption));
            }
            var result = Open(package);
            Assert.Equal("File is valid", result.Reason);
            Assert.True(result.Success);
            Assert.Equal("%PDF-1.4 doc", File.ReadAllText(result.ResultFile));
        }

        [Fact]
        public void ExpiredPackageIsRefusedWithItsMessage()
        {
            var result = Open(Protect(new PayloadModel { ExpiryDate = InDays(-1), ExpiryMessage = "Gone" }));
            Assert.False(result.Success);
            Assert.Equal("Gone", result.Reason);
        }

        [Fact]
        public void FirstOpenWritesTheNewExpiryBackIntoThePackage()
        {
            var package = Protect(new PayloadModel { ExpireDaysAfterFirstOpen = true, ExpireDaysAfterOpeningNum = 3 });
            Assert.True(Open(package).Success);
            var payload = Open(package).Payload;
            Assert.True(payload.HasBeenOpened);
            Assert.InRange(payload.ExpiryDate, InDays(3) - 60000, InDays(3));
        }

        [Fact]
        public void FileThatIsNoPackageFails()
        {
            var file = Path.Combine(folder, "plain.zip");
            File.WriteAllText(file, "no zip");
            Assert.False(Open(file).Success);
        }
    }
}
