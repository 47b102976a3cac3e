using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using Ionic.Zip;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PDFDRM.Tests
{
    public class PayLoadControllerTests
    {
        const string Valid = "File is valid";
        static readonly string Records = NewFolder();
        static readonly string Address;
        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own temp folder and the
        /// fixed file names that Protect uses never clash between tests.
        /// </summary>
        readonly string folder = NewFolder();

        // The stand-in server answers for the outside services, and the settings point the code at it.
        static PayLoadControllerTests()
        {
            // Port 0 makes the OS pick a free port. The probe is stopped at once so that the
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            StubServer.Server.Start(Address + "/", Records);
            var settings = Properties.Settings.Default;
            settings["TimeServiceUrl"] = Address + "/";
            settings["DocumentServiceUrl"] = Address + "/api";
            settings["IpEchoUrl"] = Address + "/ip";
            settings["IpGeolocationUrl"] = Address + "/";
            settings["GeocodingUrl"] = Address;
        }

        static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;

        /// <summary>
        /// This is an expiry value in DateToEpoch's units, counted from local now. InDays(-1) is
        /// already expired and InDays(1) is still valid.
        /// </summary>
        static double InDays(int days) => PayLoadController.DateToEpoch(DateTime.Now.AddDays(days));

        /// <summary>
        /// Every call rewrites the same doc.pdf and doc_DRM.zip in this test's folder, so a test
        /// that calls it twice keeps only the last package.
        /// </summary>
        string Protect(PayloadModel payload)
        {
            var pdf = Path.Combine(folder, "doc.pdf");
            File.WriteAllText(pdf, "%PDF-1.4 doc");
            payload.FileNameV2 = "doc.pdf";
            var package = Path.Combine(folder, "doc_DRM.zip");
            new PayLoadController().ProtectPDF(pdf, payload, package);
            return package;
        }

        static ExtractionResultModel Open(string package) => new PayLoadController().ExtractPDF(package);

        /// <summary>
        /// The expiry is set one day ahead so that only the check under test can refuse. The Reason
        /// then comes from that check, or is Valid.
        /// </summary>
        string ReasonUnexpired(PayloadModel payload)
        {
            payload.ExpiryDate = InDays(1);
            return Open(Protect(payload)).Reason;
        }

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
                // Main's single string[] parameter has to be wrapped in an object[] for Invoke.
                // Console.Out is captured so the printed result can be asserted, then restored in
                // finally.
                typeof(PayLoadController).Assembly.EntryPoint.Invoke(null, new object[] { new[] { pdf } });
            }
            finally
            {
                Console.SetOut(console);
            }
            // The package is written beside the source PDF as sample_DRM.zip.
            Assert.True(File.Exists(Path.Combine(folder, "sample_DRM.zip")));
            Assert.StartsWith("This document has expired", output.ToString());
        }

        [Fact]
        public void ProtectedPackageHoldsAesEntriesAndOpens()
        {
            var package = Protect(new PayloadModel { ExpiryDate = InDays(1) });
            using (var zip = ZipFile.Read(package))
            {
                // A package is expected to hold exactly two entries, each encrypted with WinZip
                // AES-256.
                Assert.Equal(2, zip.Count);
                Assert.All(zip, entry => Assert.Equal(EncryptionAlgorithm.WinZipAes256, entry.Encryption));
            }
            var result = Open(package);
            Assert.Equal(Valid, result.Reason);
            Assert.True(result.Success);
            Assert.Equal("%PDF-1.4 doc", File.ReadAllText(result.ResultFile));
        }

        [Fact]
        public void ExpiredPackageIsRefusedWithItsMessage()
        {
            var output = NewFolder();
            // This overload extracts into the given folder. The refused open must leave no doc.pdf
            // there.
            var result = new PayLoadController().ExtractPDF(Protect(new PayloadModel { ExpiryDate = InDays(-1), ExpiryMessage = "Gone" }), output);
            Assert.False(result.Success);
            Assert.Equal("Gone", result.Reason);
            Assert.False(File.Exists(Path.Combine(output, "doc.pdf")));
        }

        [Fact]
        public void FirstOpenWritesTheNewExpiryBackIntoThePackage()
        {
            var package = Protect(new PayloadModel { ExpireDaysAfterFirstOpen = true, ExpireDaysAfterOpeningNum = 3 });
            // The first open succeeds and must write HasBeenOpened and the new expiry back into
            // the package. The second open only reads that payload back.
            Assert.True(Open(package).Success);
            var payload = Open(package).Payload;
            Assert.True(payload.HasBeenOpened);
            // The expiry was set during the first open, so it can be no later than InDays(3)
            // worked out now. The 60000 is the slack allowed in DateToEpoch's units.
            Assert.InRange(payload.ExpiryDate, InDays(3) - 60000, InDays(3));
        }

        [Fact]
        public void FileThatIsNoPackageFails()
        {
            var file = Path.Combine(folder, "plain.zip");
            File.WriteAllText(file, "no zip");
            Assert.False(Open(file).Success);
        }

        [Fact]
        public void InternetTimeComesFromTheTimeSource()
        {
            var package = Protect(new PayloadModel { ExpiryDate = InDays(1), UseInternetTime = true });
            Assert.Equal(Valid, Open(package).Reason);
            // Nothing listens on loopback port 1, so the time source fails and the internet-time
            // check must refuse the open.
            Properties.Settings.Default["TimeServiceUrl"] = "http://127.0.0.1:1/";
            try
            {
                Assert.Equal("Could not validate date. Please check your internet connection", Open(package).Reason);
            }
            finally
            {
                Properties.Settings.Default["TimeServiceUrl"] = Address + "/";
            }
        }

        [Fact]
        public void CloudValidationFollowsTheDocumentRecord()
        {
            File.WriteAllText(Path.Combine(Records, "killed.json"), "{\"IsRemoteKilled\":true}");
            File.WriteAllText(Path.Combine(Records, "alive.json"), "{\"IsRemoteKilled\":false}");
            // The Identifier picks the record file. "unknown" has no file, so the server answers
            // 404 and the open is refused with the connection message.
            string Cloud(string id) => ReasonUnexpired(new PayloadModel { CloudValidation = true, Identifier = id });
            Assert.Equal("The owner of the document has revoked access to this document", Cloud("killed"));
            Assert.Equal("Could not validate the document. Make sure you are connected to the internet.", Cloud("unknown"));
            Assert.Equal(Valid, Cloud("alive"));
        }

        [Fact]
        public void CountryLockPlacesTheMachineByIpElseByDevice()
        {
            const string refused = "You are not located in a country where this PDF document can be viewed. Please contact the author";
            string Country(string code) => ReasonUnexpired(new PayloadModel { ExtendedProp = new ExtendedDRMProps { IsGeolocked = true, AllowedCountryCodes = new[] { code }.ToList() } });
            // With GEO_POSITION unset the device reports Disabled, so the country comes from the
            // caller's address through places.csv. Here that address passes NL and fails GB.
            Assert.Equal(Valid, Country("NL"));
            Assert.Equal(refused, Country("GB"));
            // With a device position set, the result flips: GB passes and NL fails. So the
            // device's position wins over the address-based country.
            Environment.SetEnvironmentVariable("GEO_POSITION", "51.5,-0.12");
            try
            {
                Assert.Equal(Valid, Country("GB"));
                Assert.Equal(refused, Country("NL"));
            }
            finally
            {
                // The variable is cleared so that the device reports Disabled again for later
                // tests.
                Environment.SetEnvironmentVariable("GEO_POSITION", null);
            }
        }

        [Fact]
        public void IpLockMatchesTheAddressExactlyOrByWildcard()
        {
            string Ip(params string[] allowed) => ReasonUnexpired(new PayloadModel { ExtendedProp = new ExtendedDRMProps { IsDomainLocked = true, AllowedDomains = allowed.ToList() } });
            Assert.Equal(Valid, Ip("127.0.0.1"));
            Assert.Equal(Valid, Ip("10.0.0.1", "127.0.0.*"));
            Assert.Equal("You cannot open this PDF from this location and address", Ip("10.0.0.1", "127.0.1.*"));
        }
    }
}
