/*
 * Packs a PDF and its JSON payload into an AES-256 password-protected zip, and later unpacks it to
 * decide whether the document may be opened. ExtractPDF runs its checks in order: first-open
 * expiry reset, expiry date, optional server revocation lookup, then geolock or domain lock. The
 * first failing check returns a failed result. The zip password is decrypted from settings in the
 * constructor and used by both ProtectPDF and ExtractPDF, so packages open only with the same
 * configured key. MakeGetAPICall, the time lookup and the epoch helpers are static and also used
 * by GeoLocationService.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json;
using Ionic.Zip;
using Ionic.Zlib;
using System.IO;
using Newtonsoft.Json.Linq;
using System.Net;
using RestSharp;
using StringSearcher;
using System.Net.NetworkInformation;

namespace PDFDRM
{
    public class PayLoadController
    {
        /// <summary>
        /// Base address of the document service, read once from settings when the class is first
        /// used.
        /// </summary>
        private static string url = PDFDRM.Properties.Settings.Default.DocumentServiceUrl;
        private string EncryptionPassword = "";
        public PayLoadController()
        {
            // The setting stores the key encrypted; decrypting it gives the password that both zip
            // operations use.
            var encDec = new Aap.Security.encryption();
            this.EncryptionPassword=encDec.DecryptString(PDFDRM.Properties.Settings.Default.Key);
        }
        /// <summary>
        /// Writes the payload to payload.json in a new temp folder, then saves a zip at Output
        /// holding the PDF and that file. There is one return, (true, Output), so failures surface
        /// only as exceptions.
        /// </summary>
        public Tuple<bool, string> ProtectPDF(string file, PayloadModel payload, string Output)
        {
            var details = JsonConvert.SerializeObject(payload);
            String folderLocation = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folderLocation);
            String destin = Path.Combine(folderLocation, "payload.json");
            File.WriteAllText(destin, details);
            // Removes any previous file at Output, so the saved archive holds only the two entries
            // added below.
            if (File.Exists(Output))
            {
                File.Delete(Output);
            }
            using (ZipFile zip = new ZipFile(Output))
            {
                zip.Password = EncryptionPassword;
                zip.Encryption = EncryptionAlgorithm.WinZipAes256; //required for password
                // The empty directory path puts each file at the archive root, which is where
                // ExtractPDF looks for payload.json and the PDF.
                zip.AddFile(file, "");
                zip.AddFile(destin, "");
                zip.CompressionLevel = CompressionLevel.BestCompression;
                zip.Save();
            }
            return new Tuple<bool, string>(true, Output);
        }

        /// <summary>
        /// Unpacks InputFile into OutputFolder (a new hidden temp folder when empty), reads
        /// payload.json and runs the checks. On success ResultFile points at the extracted PDF; on
        /// a failed check the PDF is deleted in finally and ResultFile is empty. Exceptions become
        /// a failed result whose Reason is the exception text and whose Payload is null.
        /// </summary>
        public ExtractionResultModel ExtractPDF(string InputFile, string OutputFolder = "")
        {
            // Name of the PDF for finally to delete. It stays null until the payload is read and
            // is cleared again only on the success path.
            string extractedFile = null;
            try
            {
                if (String.IsNullOrEmpty(OutputFolder))
                {
                    OutputFolder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
                }
                Directory.CreateDirectory(OutputFolder).Attributes = FileAttributes.Directory | FileAttributes.Hidden;
                using (ZipFile zip = new ZipFile(InputFile))
                {
                    zip.Password = EncryptionPassword;
                    zip.ExtractAll(OutputFolder);
                }
                // ProtectPDF stored payload.json at the archive root, so it sits directly in
                // OutputFolder.
                var payload = JsonConvert.DeserializeObject<PayloadModel>(File.ReadAllText(Path.Combine(OutputFolder, "payload.json")));
                extractedFile = payload.FileNameV2;
                // On first open with relative expiry, the expiry becomes now plus N days in epoch
                // milliseconds; 7 days adds 604,800,000 ms. The package is then rewritten so later
                // opens see HasBeenOpened and the fixed date.
                if (payload.ExpireDaysAfterFirstOpen && !payload.HasBeenOpened)
                {
                    var now = DateTime.Now;
                    var newExpiryDate = DateToEpoch(now.AddDays(payload.ExpireDaysAfterOpeningNum));
                    payload.ExpiryDate = newExpiryDate;
                    payload.HasBeenOpened = true;
                    // Repacks the extracted PDF with the updated payload over InputFile; the
                    // ZipFile used for reading was disposed before this point.
                    var re = ProtectPDF(Path.Combine(OutputFolder, payload.FileNameV2), payload, InputFile);
                }
               
                // Item1 is true when the document is expired. Item2 holds text only when the
                // internet time could not be fetched, and that text then replaces ExpiryMessage.
                var expired = IsPDFExpired(payload);
                if (expired.Item1)
                {
                    var result= new ExtractionResultModel()
                    {
                        Reason = payload.ExpiryMessage,
                        ResultFile = "",
                        Success = false,
                        Payload=payload
                    };
                    if (!String.IsNullOrEmpty(expired.Item2))
                    {
                        result.Reason = expired.Item2;
                    }
                    return result;
                }
                //validate on cloud if necessary
                if (payload.CloudValidation)
                {
                    try
                    {
                        // Fetches the server's copy of the payload by Identifier, and only its
                        // IsRemoteKilled flag is used. A null or non-JSON response throws into the
                        // catch below, which blocks opening.
                        var login = JsonConvert.DeserializeObject<PayloadModel>(MakeGetAPICall(url, "businessaccount/getpdfedocument/" + payload.Identifier, new KeyValuePair<string, string>()));

                        if (login.IsRemoteKilled)
                        {
                            return new ExtractionResultModel()
                            {
                                Reason = "The owner of the document has revoked access to this document",
                                ResultFile = "",
                                Success = false,
                                Payload = payload
                            };
                        }
                    }
                    catch (Exception ex)
                    {
                        return new ExtractionResultModel()
                        {
                            Reason = "Could not validate the document. Make sure you are connected to the internet.",
                            ResultFile = "",
                            Success = false,
                            Payload = payload
                        };
                    }

                }
                // Geolock takes precedence: when IsGeolocked is set, the domain lock is skipped
                // even if IsDomainLocked is also true.
                if (payload.ExtendedProp != null)
                {
                    if (payload.ExtendedProp.IsGeolocked)
                    {
                        var allowed = IsLocationAllowed(payload.ExtendedProp.AllowedCountryCodes);
                        if (!allowed.Item1)
                        {
                            return new ExtractionResultModel()
                            {
                                Reason = allowed.Item2,
                                ResultFile = "",
                                Success = false,
                                Payload=payload
                            };
                        }

                    }else if (payload.ExtendedProp.IsDomainLocked)
                    {
                        var allowed =  IsIPAddressAllowed(payload.ExtendedProp.AllowedDomains);
                        if (!allowed.Item1)
                        {
                            return new ExtractionResultModel()
                            {
                                Reason = allowed.Item2,
                                ResultFile = "",
                                Success = false,
                                Payload = payload
                            };

                        }
                    }
                }

                var filePath = Path.Combine(OutputFolder, payload.FileNameV2);
                // Clearing the name stops finally from deleting the PDF that ResultFile points to.
                extractedFile = null;
                return new ExtractionResultModel()
                {
                    Reason = "File is valid",
                    ResultFile = filePath,
                    Success = true,
                    Payload = payload
                };


            }
            catch (Exception ex)
            {
                // Payload is null because the exception may occur before payload.json is read.
                return new ExtractionResultModel()
                {
                    Reason = ex.ToString(),
                    ResultFile = "",
                    Success = false,
                    Payload=null
                };
            }
            finally
            {
                //the extracted PDF stays only when the document is valid
                if (extractedFile != null)
                {
                    // Runs on every return after the payload is read, so a failed check leaves no
                    // PDF in OutputFolder; payload.json remains.
                    File.Delete(Path.Combine(OutputFolder, extractedFile));
                }
            }
        }
        /// <summary>
        /// Compares the public IP from the echo URL with each allowed entry. Entries without '*'
        /// need an exact match, and entries with '*' go through Searcher.IsTextLike. The first
        /// match allows access; no match or an empty list returns the denial message.
        /// </summary>
        public Tuple<bool, string> IsIPAddressAllowed(List<string> AllowedIps)
        {
            var ip = PayLoadController.MakeGetAPICall(PDFDRM.Properties.Settings.Default.IpEchoUrl, "", new System.Collections.Generic.KeyValuePair<string, string>());
            ip = ip?.Trim();
            foreach (var item in AllowedIps)
            {
                if (!item.Contains("*"))
                {
                    if (ip == item)
                    {
                        return new Tuple<bool, string>(true, "");
                    }
                }
                else
                {
                    if (Searcher.IsTextLike(ip, item, false))
                    {
                        return new Tuple<bool, string>(true, "");
                    }
                }

            }
            return new Tuple<bool, string>(false, "You cannot open this PDF from this location and address");
        }
        /// <summary>
        /// Gets coordinates from GeoLocationService, reverse-geocodes them and compares the first
        /// result's country code with the allowed list. Both sides are lowercased, so "DE" in the
        /// list matches "de" from the service.
        /// </summary>
        public Tuple<bool, string> IsLocationAllowed(List<string> allowedCountryCodes)
        {
            var apikey = "YOUR_OPENCAGE_API_KEY";
            string baseUrl = PDFDRM.Properties.Settings.Default.GeocodingUrl;
            string endPoint = null;
            var gl = new GeoLocationService();
            gl.GetDeviceLocation();
            if (gl.Success)
            {
                var latitude = gl.LocationInfo.Latitude;
                var longitude = gl.LocationInfo.Longitude;

                // The q parameter carries latitude and longitude joined by '+', e.g. q=48.85+2.35.
                endPoint = $"/geocode/v1/json?q={latitude}+{longitude}&key={apikey}";

                var res = JObject.Parse(PayLoadController.MakeGetAPICall(baseUrl, endPoint, new System.Collections.Generic.KeyValuePair<string, string>())) ;
                // SelectToken gives null when there are no results; countryCode_str is then null
                // and the Contains check denies access.
                var countryCode = res.SelectToken("results[0].components.country_code");

                string countryCode_str = countryCode?.ToString().ToLower();
                allowedCountryCodes=allowedCountryCodes.ConvertAll(c=>c.ToLower());
                if (allowedCountryCodes.Contains(countryCode_str))
                {
                    return new Tuple<bool, string>(true, "");
                }
                return new Tuple<bool, string>(false, "You are not located in a country where this PDF document can be viewed. Please contact the author");


            }
            // When Success is false, GetDeviceLocation has always set Error, and its text becomes
            // the denial reason.
            return new Tuple<bool, string>(false, gl.Error.ToString());
        }
        /// <summary>
        /// Returns (true, "") when the current time in epoch ms is past ExpiryDate, and (true,
        /// message) when internet time was requested but could not be fetched; otherwise (false,
        /// ""). An ExpiryDate of 0 makes every current date count as expired.
        /// </summary>
        private Tuple<bool, string> IsPDFExpired(PayloadModel payload)
        {
           
            var currentDate = DateTime.Now;
            if (payload.UseInternetTime)
            {
                try
                {
                    currentDate = GetCurrentDateFromInternet();
                }
                catch (Exception ex)
                {
                    return new Tuple<bool, string>(true, "Could not validate date. Please check your internet connection");
                }
                
            }
            if (DateToEpoch(currentDate) > payload.ExpiryDate)
            {
                //expired payload file
                return new Tuple<bool, string>(true,"");
            }
            //file is still valid
            return new Tuple<bool, string>(false,"");

        }

        /// <summary>
        /// Converts the time from GetNistTime to local time, which DateToEpoch turns back to UTC.
        /// The rethrow passes any failure on to the catch in IsPDFExpired.
        /// </summary>
        DateTime GetCurrentDateFromInternet()
        {
            try
            {
                DateTime d=GetNistTime();
                return d.ToLocalTime();
            }
            catch (Exception)
            {

                throw;
            }
        }

        /// <summary>
        /// Uses only the HTTP Date header from the time service response, parsing it as RFC 1123
        /// GMT text with invariant culture and treating it as UTC.
        /// </summary>
        public static DateTime GetNistTime()
        {
            var response = System.Net.WebRequest.Create(PDFDRM.Properties.Settings.Default.TimeServiceUrl).GetResponse();
            return DateTime.ParseExact(response.Headers["date"],
                "ddd, dd MMM yyyy HH:mm:ss 'GMT'",
                System.Globalization.CultureInfo.InvariantCulture.DateTimeFormat,
                System.Globalization.DateTimeStyles.AssumeUniversal);
        }

        /// <summary>
        /// Sends a GET to url plus endpoint. The single header is skipped when its Key is null, as
        /// with default(KeyValuePair), and body entries become request parameters. Returns the
        /// response body text, or null if building or sending throws.
        /// </summary>
        public static string MakeGetAPICall(string url, string endpoint, KeyValuePair<string, string> header, Dictionary<string, object> body = null)
        {
            try
            {
                var client = new RestSharp.RestClient(url);
                var request = new RestRequest(endpoint, RestSharp.Method.GET);
                if (header.Key != null)
                {
                    request.AddHeader(header.Key, header.Value);
                }

                if (body != null)
                    foreach (var item in body)
                    {
                        request.AddParameter(item.Key, item.Value);
                    }
                var result = client.Execute(request);
                client = null;
                request = null;
                return result.Content;
            }
            catch (Exception)
            {
                return null;
            }

        }
        /// <summary>
        /// Milliseconds since the Unix epoch in UTC; one day after the epoch gives 86,400,000.
        /// ExpiryDate is stored and compared in this unit.
        /// </summary>
        public static double DateToEpoch(DateTime date)
        {
            DateTime baseDate = new DateTime(1970, 1, 1, 0, 0, 0);
            return date.ToUniversalTime().Subtract(baseDate).TotalMilliseconds;
        }

        /// <summary>
        /// Inverse of DateToEpoch: adds the milliseconds to the UTC epoch and returns a UTC
        /// DateTime.
        /// </summary>
        public static DateTime EpochToDate(double epochDate)
        {
            DateTime originDate = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            return originDate.AddMilliseconds(epochDate).ToUniversalTime();
        }
    }
}
