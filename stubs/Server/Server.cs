// Stand-in server for the outside services that PDFDRM calls and that can't be reached here:
//   GET /                                      the time source: answers 200, its Date header is the current time
//   GET /ip                                    the public-IP echo: the caller's address as text
//   GET /{ip}?access_key=...                   IP geolocation: the place of that address, from places.csv
//   GET /geocode/v1/json?q=LAT+LON&key=...     reverse geocoding: the country of the nearest place in places.csv
//   GET /api/businessaccount/getpdfedocument/{id}   the document service: the record {id}.json in the records folder, else 404
// Usage: mono Server.exe http://127.0.0.1:8080/ RECORDS_FOLDER
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using Newtonsoft.Json.Linq;

namespace StubServer
{
    public static class Server
    {
        static readonly string[][] Places = File.ReadAllLines(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.csv"))
            .Skip(1).Select(line => line.Split(',')).ToArray();

        public static void Main(string[] args)
        {
            Start(args[0], args[1]);
            Console.WriteLine("Listening on " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public static void Start(string prefix, string records)
        {
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    try
                    {
                        Answer(context, records);
                    }
                    catch (Exception e)
                    {
                        Console.Error.WriteLine(e);
                        context.Response.StatusCode = 500;
                    }
                    context.Response.Close();
                }
            }) { IsBackground = true }.Start();
        }

        static void Answer(HttpListenerContext context, string records)
        {
            var request = context.Request;
            var path = request.Url.AbsolutePath.Trim('/');
            string body = "";
            if (path == "ip")
            {
                body = request.RemoteEndPoint.Address.ToString();
            }
            else if (path == "geocode/v1/json")
            {
                var q = request.QueryString["q"].Split(' ', '+').Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                // The stub's reverse lookup gives the country of the places.csv row nearest by
                // squared degree differences. A real reverse geocoder names the place at the point
                // itself.
                var place = Places.OrderBy(p => Math.Pow(Number(p[4]) - q[0], 2) + Math.Pow(Number(p[5]) - q[1], 2)).First();
                var components = new JObject { ["country"] = place[2], ["country_code"] = place[1].ToLowerInvariant() };
                body = new JObject { ["results"] = new JArray(new JObject { ["components"] = components }) }.ToString();
            }
            else if (path.StartsWith("api/businessaccount/getpdfedocument/"))
            {
                var record = Path.Combine(records, Path.GetFileName(path) + ".json");
                if (File.Exists(record))
                    body = File.ReadAllText(record);
                else
                    context.Response.StatusCode = 404;
            }
            else if (path != "")
            {
                var location = new JObject { ["ip"] = path };
                // An address is placed only by the first places.csv row whose first column is a
                // prefix of it, so row order decides. Any other address comes back with just its
                // ip field.
                var place = Places.FirstOrDefault(p => path.StartsWith(p[0]));
                if (place != null)
                {
                    location["country_code"] = place[1];
                    location["country_name"] = place[2];
                    location["city"] = place[3];
                    location["latitude"] = Number(place[4]);
                    location["longitude"] = Number(place[5]);
                    location["zip"] = place[6];
                }
                body = location.ToString();
            }
            var bytes = Encoding.UTF8.GetBytes(body);
            context.Response.ContentLength64 = bytes.Length;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
        }

        static double Number(string text) => double.Parse(text, CultureInfo.InvariantCulture);
    }
}
