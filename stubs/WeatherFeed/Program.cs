// Stand-in for the weather feed server that the smartlet's datafeed URL names. A small HTTP
// server on 127.0.0.1 that the smartlet reaches through the http_proxy setting, so it takes
// proxy-form requests (an absolute URL in the request line). GetXml.aspx with ZipCode= or City=
// and UnitType=0|1 is answered from places.xml; an unknown place or key answers 404.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace WeatherFeed
{
    public static class Program
    {
        static readonly XNamespace Aws = "http://www.aws.com/aws";

        public static void Main(string[] args)
        {
            TcpListener listener = Start(int.Parse(args[0]));
            Console.WriteLine("weather feed stand-in on " + listener.LocalEndpoint);
            Thread.Sleep(Timeout.Infinite);
        }

        /// <summary>Starts serving on the loopback port (0 takes a free one) until the listener is stopped.</summary>
        public static TcpListener Start(int port)
        {
            XElement places = XElement.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "places.xml"));
            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        TcpClient client = listener.AcceptTcpClient();
                        ThreadPool.QueueUserWorkItem(_ => Serve(client, places));
                    }
                }
                catch (SocketException)
                {
                    // The listener was stopped.
                }
            }) { IsBackground = true }.Start();
            return listener;
        }

        static void Serve(TcpClient client, XElement places)
        {
            using (client)
            {
                NetworkStream stream = client.GetStream();
                StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                string[] requestLine = (reader.ReadLine() ?? "").Split(' ');
                while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                string body = requestLine.Length < 2 ? null : Answer(new Uri(new Uri("http://127.0.0.1/"), requestLine[1]), places);
                byte[] bytes = Encoding.UTF8.GetBytes(body ?? "");
                byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + (body == null ? "404 Not Found" : "200 OK") +
                    "\r\nContent-Type: text/xml; charset=utf-8\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                stream.Write(head, 0, head.Length);
                stream.Write(bytes, 0, bytes.Length);
            }
        }

        static string Answer(Uri url, XElement places)
        {
            if (!url.AbsolutePath.EndsWith("/GetXml.aspx", StringComparison.OrdinalIgnoreCase)) return null;
            Dictionary<string, string> query = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string pair in url.Query.TrimStart('?').Split('&'))
            {
                string[] parts = pair.Split(new[] { '=' }, 2);
                if (parts.Length == 2) query[parts[0]] = Uri.UnescapeDataString(parts[1].Replace('+', ' '));
            }
            string zip, city, unitType;
            XElement place = null;
            if (query.TryGetValue("ZipCode", out zip))
                place = places.Elements("place").FirstOrDefault(p => (string)p.Attribute("zip") == zip);
            else if (query.TryGetValue("City", out city))
                place = places.Elements("place").FirstOrDefault(p => string.Equals((string)p.Attribute("city"), city, StringComparison.OrdinalIgnoreCase));
            if (place == null) return null;

            bool celsius = query.TryGetValue("UnitType", out unitType) && unitType == "1";
            Func<XAttribute, string, string> degrees = (fahrenheit, format) => celsius
                ? ((double.Parse(fahrenheit.Value, CultureInfo.InvariantCulture) - 32) * 5 / 9).ToString(format, CultureInfo.InvariantCulture)
                : fahrenheit.Value;
            DateTime now = DateTime.Now;
            return new XElement(Aws + "rss", new XAttribute(XNamespace.Xmlns + "aws", Aws),
                new XElement(Aws + "channel",
                    new XElement(Aws + "units", new XAttribute("temperature", celsius ? "c" : "f")),
                    new XElement(Aws + "location", new XAttribute("city", (string)place.Attribute("city"))),
                    new XElement(Aws + "item",
                        new XElement(Aws + "condition",
                            new XAttribute("aws-code", (string)place.Attribute("code")),
                            new XAttribute("text", (string)place.Attribute("text")),
                            new XAttribute("date", now.ToString("s", CultureInfo.InvariantCulture)),
                            new XAttribute("temp", degrees(place.Attribute("temp"), "0.#"))),
                        place.Elements("day").Select((day, n) => new XElement(Aws + "forecast",
                            new XAttribute("day", now.AddDays(n).DayOfWeek.ToString()),
                            new XAttribute("aws-code", (string)day.Attribute("code")),
                            new XAttribute("high", degrees(day.Attribute("high"), "0")),
                            new XAttribute("low", degrees(day.Attribute("low"), "0"))))))).ToString();
        }
    }
}
