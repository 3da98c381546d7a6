using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows;
using System.Xml;
using Hp.TouchSmart.SmartletShared;
using Xunit;

// The tests share localAppData and the default proxy, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ExternalWeatherLibrary.Tests
{
    /// <summary>
    /// Each test installs the shipped Resources.xaml and weather.xml under a new localAppData and
    /// joins the smartlet as the host does, with the feed stand-in (or a crafted answer) behind the proxy.
    /// </summary>
    public class SmartletTests : IDisposable
    {
        static readonly int FeedPort = ((IPEndPoint)WeatherFeed.Program.Start(0).LocalEndpoint).Port;

        /// <summary>
        /// xUnit builds a new instance for each test, so each test gets its own uniquely named
        /// folder.
        /// </summary>
        readonly string _localAppData = Path.Combine(Path.GetTempPath(), "smartlet-tests-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Holds each ExecuteCmd call from the smartlet in send order, as the command name and its
        /// argument array. Shown and the ordering checks read it.
        /// </summary>
        readonly List<KeyValuePair<string, object[]>> _commands = new List<KeyValuePair<string, object[]>>();
        /// <summary>
        /// Register is not called here, so a test can rewrite the settings or change the proxy
        /// first.
        /// </summary>
        readonly ExternalWeatherLibrary _smartlet = new ExternalWeatherLibrary();

        class Controller : IControllerExtension
        {
            /// <summary>
            /// Set to the test's _commands list, so what the smartlet sends is visible to the
            /// assertions.
            /// </summary>
            public List<KeyValuePair<string, object[]>> Commands;
            public void ExecuteCmd(string cmd, object[] args) { Commands.Add(new KeyValuePair<string, object[]>(cmd, args)); }
        }

        class Setting : ISmartletSetting
        {
            public string ResFile { get; set; }
        }

        public SmartletTests()
        {
            // TsUtility.SmartletPath expands %localAppData% on every call. Setting it first makes
            // InstalledFolder, DataFile and the smartlet's own paths resolve under this test's
            // folder.
            Environment.SetEnvironmentVariable("localAppData", _localAppData);
            Directory.CreateDirectory(InstalledFolder);
            foreach (string name in new[] { "Resources.xaml", "weather.xml" })
                File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Weather", name), Path.Combine(InstalledFolder, name));
            // Resets the process-wide proxy on every construction, which undoes a crafted feed
            // that an earlier test installed.
            UseFeed(FeedPort);
        }

        public void Dispose()
        {
            // Removes the installed files with the folder. The environment variable still names
            // the deleted folder until the next test sets it.
            Directory.Delete(_localAppData, true);
        }

        string InstalledFolder { get { return Path.Combine(TsUtility.SmartletPath(), "Weather"); } }
        string DataFile { get { return Path.Combine(InstalledFolder, "weather.xml"); } }

        static void UseFeed(int port)
        {
            // Replaces the process-wide default proxy, so requests that use it reach this loopback
            // port whatever host their URL names.
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        void SetParameters(string parameters)
        {
            // Overwrites weather.xml with only the settings string and drops every other element.
            // Values asserted afterwards therefore had to be written again by the smartlet.
            File.WriteAllText(DataFile, "<weatherRoot><ParametersString>" + parameters + "</ParametersString></weatherRoot>");
        }

        void Register()
        {
            _smartlet.Register(new Controller { Commands = _commands }, new Setting { ResFile = Path.Combine(InstalledFolder, "Resources.xaml") });
        }

        string Data(string element)
        {
            XmlDocument doc = new XmlDocument();
            doc.Load(DataFile);
            // SelectSingleNode gives null for a missing element, so InnerText then throws and the
            // test fails rather than comparing.
            return doc.SelectSingleNode("weatherRoot/" + element).InnerText;
        }

        List<string> Shown()
        {
            // Keeps the element names (first argument) of setvalue commands whose third argument
            // is Visibility.Visible, in the order they were sent. Calling Equals on the enum lets
            // a third argument of another type simply not match.
            return _commands.Where(c => c.Key == "setvalue" && Visibility.Visible.Equals(c.Value[2])).Select(c => (string)c.Value[0]).ToList();
        }

        static string Upper(int daysFromToday)
        {
            // DayOfWeek.ToString gives the English name, which is then upper-cased, e.g. a
            // Thursday gives THURSDAY.
            return DateTime.Now.AddDays(daysFromToday).DayOfWeek.ToString().ToUpper();
        }

        /// <summary>Answers the next request on a loopback port with the given body, once.</summary>
        static int CraftedFeed(string body)
        {
            // Port 0 lets the system pick a free port, which LocalEndpoint reports once Start has
            // run.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            new Thread(() =>
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    NetworkStream stream = client.GetStream();
                    StreamReader reader = new StreamReader(stream);
                    // Reads and drops the request line and headers up to the blank line before
                    // answering.
                    while (!string.IsNullOrEmpty(reader.ReadLine())) { }
                    // Content-Length counts UTF-8 bytes, not characters, so a body with non-ASCII
                    // text is still framed correctly.
                    byte[] bytes = Encoding.UTF8.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/xml\r\nConnection: close\r\nContent-Length: "
                        + Encoding.UTF8.GetByteCount(body) + "\r\n\r\n" + body);
                    stream.Write(bytes, 0, bytes.Length);
                }
                // The listener stops after one client, so a second request to this port is
                // refused.
                listener.Stop();
            }) { IsBackground = true }.Start();
            return ((IPEndPoint)listener.LocalEndpoint).Port;
        }

        static string CraftedAnswer(string code, string temp, params string[] dayCodes)
        {
            // Builds an aws:rss document with a fixed city, condition text Alert, highs of 60 and
            // lows of 40. It adds one forecast per day code, named Day0, Day1 and so on; e.g.
            // three codes give three forecasts.
            return "<aws:rss xmlns:aws=\"http://www.aws.com/aws\"><aws:channel><aws:units temperature=\"f\" /><aws:location city=\"Testville\" />"
                + "<aws:item><aws:condition aws-code=\"" + code + "\" text=\"Alert\" date=\"2026-03-04T10:00:00\" temp=\"" + temp + "\" />"
                + string.Concat(dayCodes.Select((c, n) => "<aws:forecast day=\"Day" + n + "\" aws-code=\"" + c + "\" high=\"60\" low=\"40\" />"))
                + "</aws:item></aws:channel></aws:rss>";
        }

        [Fact]
        public void Register_WritesTheFeedsWeatherAndShowsIconsAfterCollapsingAll()
        {
            Register();

            Assert.Equal("95014;0;ZipCode", Data("ParametersString"));
            Assert.Equal("CUPERTINO", Data("PlaceName"));
            Assert.Equal("PARTLY CLOUDY", Data("StatusDay1"));
            // Day 1 temperatures carry only the unit, while later days get an "H: " or "L: "
            // prefix.
            Assert.Equal("73°F", Data("TempDay1"));
            Assert.Equal(DateTime.Now.Day.ToString(), Data("Date"));
            Assert.Equal("75°F", Data("HighTempDay1"));
            Assert.Equal("54°F", Data("LowTempDay1"));
            Assert.Equal("H: 78°F", Data("HighTempDay2"));
            Assert.Equal("L: 52°F", Data("LowTempDay3"));
            Assert.Equal(Upper(1), Data("Day2"));
            Assert.Equal(Upper(2), Data("Day3"));

            // ElementAtOrDefault gives null for commands with fewer than three arguments, so those
            // never count as collapsed or visible.
            List<string> collapsed = _commands.Where(c => Visibility.Collapsed.Equals(c.Value.ElementAtOrDefault(2))).Select(c => (string)c.Value[0]).ToList();
            int lastCollapse = _commands.FindLastIndex(c => Visibility.Collapsed.Equals(c.Value.ElementAtOrDefault(2)));
            int firstShow = _commands.FindIndex(c => Visibility.Visible.Equals(c.Value.ElementAtOrDefault(2)));
            Assert.Equal(78, collapsed.Count);
            Assert.Contains("T1_weather_cloud_single3", collapsed);
            // Every collapse comes before the first show, so all 78 icons are hidden before the
            // chosen ones appear.
            Assert.True(lastCollapse < firstShow);
            // The icon names end in their day number: two icons for day 1, one for day 2 and two
            // for day 3.
            Assert.Equal(new[] { "weather_sun1", "weather_cloudy1", "weather_sun2", "weather_cloudy3", "weather_cloud_single3" }, Shown());
        }

        [Fact]
        public void Execute_AfterTheSettingsChange_WritesTheCityInCelsiusAndKeepsTheSettings()
        {
            Register();
            // Stands in for the user changing settings after registration. The refresh command
            // must read the file again for the city and Celsius values to appear.
            SetParameters("Paris;1;City");
            object cmdArgs = "refresh";
            _smartlet.Execute(ref cmdArgs);

            Assert.Equal("Paris;1;City", Data("ParametersString"));
            Assert.Equal("PARIS", Data("PlaceName"));
            Assert.Equal("10°C", Data("TempDay1"));
            Assert.Equal("H: 9°C", Data("HighTempDay2"));
        }

        [Fact]
        public void IsActive_SendsTheStateCommand()
        {
            Register();
            _smartlet.IsActive = true;
            // Both states go out as a state command on rootElement with true as the last argument;
            // only the middle value differs.
            Assert.Equal(new object[] { "rootElement", "Active", true }, _commands.Last().Value);
            _smartlet.IsActive = false;
            Assert.Equal("state", _commands.Last().Key);
            Assert.Equal(new object[] { "rootElement", "Inactive", true }, _commands.Last().Value);
        }

        [Fact]
        public void CreateXMLFile_WritesUnderTheSmartletFolderKeepingOnlyTheFileName()
        {
            // Only the file name of the given path is kept: C:\elsewhere\saved.xml ends up as
            // saved.xml in the installed Weather folder.
            _smartlet.CreateXMLFile("<saved />", @"C:\elsewhere\saved.xml");

            string expected = Path.Combine(_localAppData, "MellaDor", "TouchSmart", "SmartCenter", "SmartLets", "Weather", "saved.xml");
            Assert.Equal("<saved />", File.ReadAllText(expected));
        }

        [Fact]
        public void ZipOnlySettings_AskTheFeedByZipCodeInFahrenheit()
        {
            // A settings string with no ';' still leads to a ZipCode lookup in Fahrenheit, and the
            // string itself is written back unchanged.
            SetParameters("10001");
            Register();

            Assert.Equal("10001", Data("ParametersString"));
            Assert.Equal("NEW YORK", Data("PlaceName"));
            Assert.Equal("38°F", Data("TempDay1"));
            Assert.Equal("RAIN & SLEET", Data("StatusDay1"));
        }

        [Fact]
        public void AlertAndUnknownCodes_BlankTheTextAndShowTheirIcons()
        {
            // Condition 77 blanks the status text even though the answer says Alert. Forecast
            // codes 77 and 76 both show exclamation_point icons, and the unknown 999 shows
            // weather_no_data.
            UseFeed(CraftedFeed(CraftedAnswer("77", "60", "77", "76", "999")));
            Register();

            Assert.Equal("", Data("StatusDay1"));
            Assert.Equal(new[] { "exclamation_point1", "exclamation_point2", "weather_no_data3" }, Shown());
        }

        [Fact]
        public void NonNumericTemperature_IsKeptAsText()
        {
            UseFeed(CraftedFeed(CraftedAnswer("3", "N/A", "3", "3", "3")));
            Register();

            // The value N/A is not a number, yet it is written with the unit suffix and not
            // dropped.
            Assert.Equal("N/A°F", Data("TempDay1"));
            Assert.Equal("ALERT", Data("StatusDay1"));
        }

        [Theory]
        [InlineData("unreachable")]
        [InlineData("malformed")]
        [InlineData("unknown place")]
        public void FeedFailures_LeaveTheDataFileAsItWas(string failure)
        {
            if (failure == "unreachable")
            {
                // Starting and stopping a listener leaves a port on which nothing is listening, so
                // the connection is refused.
                TcpListener closed = new TcpListener(IPAddress.Loopback, 0);
                closed.Start();
                UseFeed(((IPEndPoint)closed.LocalEndpoint).Port);
                closed.Stop();
            }
            else if (failure == "malformed")
            {
                // The answer ends inside aws:channel, so the XML cannot be parsed.
                UseFeed(CraftedFeed("<aws:rss xmlns:aws=\"http://www.aws.com/aws\"><aws:channel>"));
            }
            else
            {
                SetParameters("Atlantis;0;City");
            }
            // Read after the setup, since SetParameters has already rewritten the file in the
            // unknown place case.
            string before = File.ReadAllText(DataFile);

            Register();

            Assert.Equal(before, File.ReadAllText(DataFile));
        }
    }
}
