/*
 * Fetches a weather feed for a configured location, shows matching condition images through the
 * host controller, and rewrites a local XML data file that the host reads. Register stores the
 * controller and settings, resolves the data file path, runs a first refresh and starts a
 * three-hour timer that repeats it; Execute also triggers a refresh. RefreshVisualState reads the
 * location and unit parameters back out of an XML data file and writes them into the new file it
 * builds, so the parameters carry forward from one refresh to the next. Feed condition codes pass
 * through MapAwsCodeToYahooCode and then CreateWeatherImage. CreateWeatherImage only turns images
 * visible, so CollapseAllImages must run first on each refresh.
 */
using System;
using System.Threading;
using System.Net;
using System.Text;
using System.IO;
using System.Xml;
using System.Windows;
using Hp.TouchSmart.SmartletShared;
using System.Timers;
using System.Security;

namespace ExternalWeatherLibrary
{
    /// <summary>
    /// Deriving from MarshalByRefObject lets the host call this object through a proxy across an
    /// application-domain boundary, and InitializeLifetimeService below keeps that proxy from
    /// expiring.
    /// </summary>
    [ExtensionsEntry]
    public class ExternalWeatherLibrary : MarshalByRefObject, IExternalLibrary
    {

        //This is the SMARTLET_SUBDIR variable. It allows the smartlet to use sub directories for components
        public const string SMARTLET_SUBDIR = @"Weather\";

        /// <summary>
        /// Host-side object that receives every visual change as an ExecuteCmd call with a command
        /// name and an argument array. It is assigned only in Register, so a refresh that runs
        /// before Register would fail with a null reference.
        /// </summary>
        IControllerExtension _controller;
        /// <summary>
        /// Read only in Register, for the resource file path; it is kept for the life of the
        /// registration.
        /// </summary>
        ISmartletSetting _config;

        /// <summary>
        /// Resource table loaded from the settings' resource file. Its "xmlData" entry names the
        /// data file that RefreshVisualState reads for its parameters, and GetDataFileName rewrites
        /// that entry to a full path.
        /// </summary>
        private ExternalResource ResEntries;
        /// <summary>
        /// Assigned from the worker thread started in Register and disposed in Unregister.
        /// Disposing it stops the repeating refresh.
        /// </summary>
        private System.Timers.Timer _weatherUpdate;
        
        /// <summary>
        /// The order matters. ResEntries must load before GetDataFileName rewrites its "xmlData"
        /// entry, and that rewrite must happen before RefreshVisualState reads the entry as a file
        /// path. Exceptions from loading or from the first refresh propagate to the host; otherwise
        /// the method returns true.
        /// </summary>
        public bool Register(IControllerExtension sender, ISmartletSetting config)
        {
            _controller = sender;
            _config = config;
            ResEntries = ExternalResource.Load(config.ResFile);
            GetDataFileName();
            // The first refresh runs synchronously on the caller's thread, so the host gets data
            // without waiting for the first timer tick three hours later.
            RefreshVisualState();

            ThreadStart weatherThreadRef = new ThreadStart(() => {
                // 3 * 60 * 60 * 1000 = 10,800,000 ms. AutoReset defaults to true on
                // System.Timers.Timer, so Elapsed repeats every interval. The handler runs on a
                // thread-pool thread, not on the thread that called Register.
                System.Timers.Timer weatherUpdate = new System.Timers.Timer(3 * 60 * 60 * 1000); // 3 hours in milliseconds
                weatherUpdate.Elapsed += new ElapsedEventHandler(weatherUpdate_Elapsed);
                weatherUpdate.Enabled = true;
                _weatherUpdate = weatherUpdate;
            });
            // The thread only builds and starts the timer and then ends; the timer keeps firing
            // after that thread has exited.
            new Thread(weatherThreadRef).Start();
            
            return true;
        }

        /// <summary>
        /// Each tick repeats the full fetch, image update and file rewrite. A tick can overlap a
        /// refresh started by Execute, because nothing here serialises the two.
        /// </summary>
        private void weatherUpdate_Elapsed(object sender, ElapsedEventArgs e)
        {
            RefreshVisualState();
        }

        /// <summary>
        /// Starts false, so the first refresh in Register sends the "Inactive" state unless the
        /// host sets IsActive before registering.
        /// </summary>
        private bool _isActive = false;
        /// <summary>
        /// The setter pushes the new state to the host at once through RefreshXAML, without
        /// refetching any weather data.
        /// </summary>
        public bool IsActive
        {
            get { return _isActive; }
            set
            {
                _isActive = value;
                RefreshXAML();
            }
        }
        
        /// <summary>
        /// Returning null gives this remoting object an unlimited lease, so it stays reachable for
        /// as long as the host holds it.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Disposing the timer stops further Elapsed events. A refresh that is already running
        /// finishes on its own thread.
        /// </summary>
        public void Unregister()
        {
            if (_weatherUpdate != null) _weatherUpdate.Dispose();
        }

        /// <summary>
        /// Sends the "state" command with the element name "rootElement", the state name "Active"
        /// or "Inactive", and true. This is the same call that RefreshVisualState makes at its
        /// start.
        /// </summary>
        void RefreshXAML()
        {
            string strState = IsActive ? "Active" : "Inactive";
            _controller.ExecuteCmd("state", new object[] { "rootElement", strState, true });
        }

        /// <summary>
        /// Runs in stages: it reasserts the visual state, reads the parameters from the data file,
        /// builds the feed URL and fetches the feed. It then strips the namespace prefix, shows
        /// images for today and each later forecast entry, and writes a fresh data file. Failures
        /// after the fetch starts are swallowed, which leaves the previous file in place; failures
        /// while reading the data file happen before the try and propagate to the caller.
        /// </summary>
        void RefreshVisualState()
        {
            XmlDocument doc = new XmlDocument();
            StringBuilder stringData = new StringBuilder();
            // The state is sent on every refresh, so a timer tick also reapplies the current
            // IsActive value.
            string strState = IsActive ? "Active" : "Inactive";
            _controller.ExecuteCmd("state", new object[] { "rootElement", strState, true });
            // This is the string form of the "xmlData" entry, after GetDataFileName has replaced
            // it with a full-path Uri. The same path is loaded just below.
            string xmlFile = ResEntries["xmlData"].Value.ToString();

            XmlDocument docSettings = new XmlDocument();
            // This load sits outside the try block. A missing or malformed data file throws out of
            // this method to Register, Execute or the timer thread.
            docSettings.Load(xmlFile);
            // When the node is absent, SelectSingleNode returns null and the InnerText read below
            // throws before any fetch. The node text is a semicolon-separated list; for example
            // "abc;1;City" yields the parts "abc", "1" and "City".
            XmlNode paramNode = docSettings.SelectSingleNode("weatherRoot/ParametersString");

            //and parse it to extract zipCode
            String paramString = paramNode.InnerText;
            String[] paramArray = null;
            try
            {
                // Splitting text that contains no ';' gives a one-element array holding the whole
                // text, so paramArray[0] always exists after a successful split.
                paramArray = paramString.Split(';'); //split the string
            }
            catch
            {
                paramArray = null;
            }
            //param[0] - zipCode
            //param[1] - unit of measurement
            //param[2] - partition - Zipcode returns current weather in current zip. City
            //returns weather by city        
            string unitType = "0";
            // Traced: "abc" has one part, so unitType stays "0"; "abc;1" has two parts, so
            // unitType becomes "1".
            if (paramArray != null && paramArray.Length > 1)
            {
                unitType = paramArray[1];
            }
            string derivedPartition;
            // With fewer than three parts the request falls back to the "ZipCode" partition. For
            // example, "abc;1" requests ZipCode=abc.
            if (paramArray == null || paramArray.Length < 3)
            {
                derivedPartition = "ZipCode";
            }
            else
            {
                derivedPartition = paramArray[2];
            }
            // This fallback value replaces the first parameter only when paramArray is null. An
            // empty first part from a successful split is sent as an empty value.
            if (paramArray == null) paramArray = new string[] { "95014" };
            
            // "theXML" is the XML URL that we reference when grabbing our weather information.
            Uri theXML = new Uri(DatafeedInfo.feedURL + Uri.EscapeDataString(derivedPartition) + "=" + Uri.EscapeDataString(paramArray[0]) + "&UnitType=" + Uri.EscapeDataString(unitType));

            // The following try/catch checks for data grab from the weather feed URL.  If this does not connect or the data source is invalid, weather screen will not display.
            try
            {               
                // Each piece was escaped before it was joined into theXML. For example, partition
                // "City", location "New York" and unit "1" append "City=New%20York&UnitType=1" to
                // feedURL, which already ends in '&'.
                HttpWebRequest tRequest = (HttpWebRequest)WebRequest.Create(theXML.AbsoluteUri); //requests the XML feed with a GET
                tRequest.Method = "GET";
                // GetResponse throws WebException when the connection fails or the status code is
                // not a success code. That exception is caught below, leaving the shown images and
                // the data file unchanged.
                HttpWebResponse tResponse = (HttpWebResponse)tRequest.GetResponse();
                Stream dataStream = tResponse.GetResponseStream();
                // The response is closed even when a malformed body throws an XmlException, which
                // is swallowed by the general catch below.
                try
                {
                    // Load reads the whole response stream before the finally block closes the
                    // response.
                    doc.Load(dataStream);
                }
                finally
                {
                    tResponse.Close();
                }

                // The documentElement loads all the XML data as an XML element.
                XmlElement root = doc.DocumentElement;
                // This runs only after a response has parsed, so a failed fetch keeps the earlier
                // images on screen. If a later step throws, the images stay collapsed until the
                // next refresh.
                CollapseAllImages(); // We want to collapse all weather images first before anything else occurs to ensure we are displaying the
                // correct weather.

                string xml = root.OuterXml.Replace(DatafeedInfo.feedNamespace, ""); // This removes the "aws:" prefix that is part of the XML data feed.
                // Without this, the node lookups below would find nothing.
                doc.LoadXml(xml); // This Loads the XML data as a full XML file once the prefix has been removed.
                // The node lookups use unprefixed XPath with no namespace manager, so they only
                // match against this re-parsed, prefix-free text. Replace removes every "aws:" in
                // the text, including any inside attribute values, but it leaves the attribute
                // name "aws-code" unchanged.
                root = doc.DocumentElement; // Another step to ensure nothing is screwed up with the XML data load.
                // Here we are specifying that we would like nodes for the weather condition, weather unit, and weather location.
                XmlNode todayNode = root.SelectSingleNode(DatafeedInfo.todayNode);    // For the Weather condition, weather temp and weather date.
                // If this or either neighbouring lookup finds nothing, the later attribute reads
                // throw a NullReferenceException. The general catch swallows it, and no file is
                // written.
                XmlNode unitNode = root.SelectSingleNode(DatafeedInfo.unitsNode); // For weather temp
                // This node supplies only the "city" attribute, which becomes PlaceName.
                XmlNode locationNode = root.SelectSingleNode(DatafeedInfo.locationNode); // For the weather location

                // Get the code for our Weather condition image selection.  Since there are so many X amount of Weather Conditions, a mapping method is
                // used to make selecting the proper weather image easier.
                string weatherCode = todayNode.Attributes.GetNamedItem("aws-code").Value;
                // The comparison is on the raw attribute string. For these two codes the condition
                // text is blanked, so StatusDay1 is written empty, and the mapper turns both codes
                // into "48", which shows only exclamation_point.
                if (weatherCode == "76" || weatherCode == "77")
                {
                    todayNode.Attributes.GetNamedItem("text").Value = "";
                }
                // A non-numeric code makes int.Parse throw inside the mapper. The general catch
                // ends the refresh after the images were collapsed.
                string newCode = MapAwsCodeToYahooCode(weatherCode);

                // Index 1 is today. The forecast loop below starts its images at index 2, so
                // today's image always comes from the condition node.
                CreateWeatherImage(newCode, 1); // This creates the weather conditions (cloudy, day, partlycloudy, etc.)
                
                // Build the data file contents.
                stringData.AppendLine("<?xml version=\"1.0\" encoding=\"utf-8\" ?>");
                stringData.AppendLine("<weatherRoot>");
                // Escaping lets the parameters round-trip. For example, "a&b" is written as
                // "a&amp;b", and InnerText reads back "a&b" on the next refresh.
                stringData.AppendLine("<ParametersString>" + SecurityElement.Escape(paramString) + "</ParametersString>");
                
                String dateString1 = todayNode.Attributes.GetNamedItem("date").Value; // INPUT DATE CONVERSION PROCESS FOR DAY 1
                // DateTime.Parse uses the current culture. Text it cannot parse throws
                // FormatException, the outer catch ends the refresh, and no file is written.
                DateTime day1 = DateTime.Parse(dateString1);
                stringData.AppendLine("<Forecast>TODAY'S FORECAST</Forecast>");
                stringData.AppendLine("<strHighTemp>High:</strHighTemp>");
                stringData.AppendLine("<strLowTemp>Low:</strLowTemp>");
                // Day is the unpadded day of the month, from 1 to 31.
                stringData.AppendLine("<Date>" + day1.Day + "</Date>");
                stringData.AppendLine("<Month>" + day1.ToString("MMM").ToUpper() + "</Month>");
                // Traced: DayOfWeek.Wednesday gives "Wednesday", Remove(3) gives "Wed", and
                // ToUpper gives "WED". Month uses the culture's abbreviated month name, also
                // upper-cased.
                stringData.AppendLine("<Day>" + day1.DayOfWeek.ToString().Remove(3).ToUpper() + "</Day>");
                string weatherDay1Temp;
                try
                {
                    // The temperature is rounded to a whole number. "72.6" becomes 72.6 and then
                    // 73; Convert.ToInt32 rounds halves to even, so 72.5 gives 72 and 73.5 gives
                    // 74.
                    weatherDay1Temp = Convert.ToInt32(Convert.ToDouble(todayNode.Attributes.GetNamedItem("temp").Value)).ToString();
                }
                catch (FormatException)
                {
                    // Non-numeric text such as "N/A" falls back to the raw attribute. An
                    // OverflowException is not caught here, so it ends the whole refresh.
                    weatherDay1Temp = todayNode.Attributes.GetNamedItem("temp").Value;
                }
                // &#176; is the XML character reference for the degree sign, so the saved file
                // holds, for example, "73°F" once it is parsed.
                stringData.AppendLine("<TempDay1>" + SecurityElement.Escape(weatherDay1Temp) + "&#176;" + SecurityElement.Escape(unitNode.Attributes.GetNamedItem("temperature").Value.ToUpper()) + "</TempDay1>");
                // ToUpper here, and on the condition text below, uses the current culture.
                stringData.AppendLine("<PlaceName>" + SecurityElement.Escape(locationNode.Attributes.GetNamedItem("city").Value.ToUpper()) + "</PlaceName>");
                stringData.AppendLine("<StatusDay1>" + SecurityElement.Escape(todayNode.Attributes.GetNamedItem("text").Value.ToUpper()) + "</StatusDay1>");
                // Nodes come back in document order. The counter i numbers them from 1, so the
                // first forecast entry lines up with today's index.
                XmlNodeList forecastList = root.SelectNodes(DatafeedInfo.forecastNode);
                int i = 1;
                foreach (XmlNode forecastNode in forecastList)
                {
                    // The first forecast entry supplies only today's high and low, with no prefix.
                    // Today's day name and image were already produced from the condition node.
                    if (i == 1)
                    {
                        // Traced: high "80" with temperature unit "f" writes
                        // "<HighTempDay1>80&#176;F</HighTempDay1>".
                        stringData.AppendLine("<HighTempDay" + i + ">" + SecurityElement.Escape(forecastNode.Attributes.GetNamedItem("high").Value) + "&#176;" + SecurityElement.Escape(unitNode.Attributes.GetNamedItem("temperature").Value.ToUpper()) + "</HighTempDay" + i + ">");
                        stringData.AppendLine("<LowTempDay" + i + ">" + SecurityElement.Escape(forecastNode.Attributes.GetNamedItem("low").Value) + "&#176;" + SecurityElement.Escape(unitNode.Attributes.GetNamedItem("temperature").Value.ToUpper()) + "</LowTempDay" + i + ">");
                    }
                    else
                    {
                        // Later entries carry an "H: " or "L: " prefix. For example,
                        // "<HighTempDay2>H: 80&#176;F</HighTempDay2>".
                        stringData.AppendLine("<HighTempDay" + i + ">H: " + SecurityElement.Escape(forecastNode.Attributes.GetNamedItem("high").Value) + "&#176;" + SecurityElement.Escape(unitNode.Attributes.GetNamedItem("temperature").Value.ToUpper()) + "</HighTempDay" + i + ">");
                        stringData.AppendLine("<LowTempDay" + i + ">L: " + SecurityElement.Escape(forecastNode.Attributes.GetNamedItem("low").Value) + "&#176;" + SecurityElement.Escape(unitNode.Attributes.GetNamedItem("temperature").Value.ToUpper()) + "</LowTempDay" + i + ">");
                        // The feed's day text for this entry, upper-cased. It is written only for
                        // index 2 onward.
                        stringData.AppendLine("<Day" + i +">" + SecurityElement.Escape(forecastNode.Attributes.GetNamedItem("day").Value.ToUpper()) + "</Day" + i + ">");
                        // weatherCode is reused, so the 76/77 text blanking above applies to
                        // today's condition only; the mapper still sends these codes to "48" here.
                        weatherCode = forecastNode.Attributes.GetNamedItem("aws-code").Value;
                   
                        // Basically like what we did up top, except for future weather.
                        newCode = MapAwsCodeToYahooCode(weatherCode);
                        // Index i picks the element set, for example "weather_sun2" for the second
                        // entry.
                        CreateWeatherImage(newCode, i); // This creates the weather condition images for the forecast days.
                    }
                    // The counter advances even for the first entry, which has no image, so the
                    // second node maps to index 2.
                    i++;
                }
                
                // Close the String Builder Data
                stringData.AppendLine("</weatherRoot>");
                // The file is written only when every step above succeeded. CreateXMLFile keeps
                // only the file name of xmlFile and writes it under its own folder.
                CreateXMLFile(stringData.ToString(), xmlFile);
            }
            // Catch statements in case of error.
            catch (WebException)
            {
                // Feed unavailable.
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Traced: a filepath ending in "data.xml" is written to SmartletPath() +
        /// "\Weather\data.xml". Any existing file is replaced with the UTF-8 text, which matches
        /// the encoding named in its declaration.
        /// </summary>
        public void CreateXMLFile(string xmlData, string filepath)
        {
            // This is the class's own SmartletPath, which expands an environment variable; it is
            // not TsUtility.SmartletPath, which GetDataFileName uses.
            string smartletPath = SmartletPath();
             //Extract file name from filepath
            string weatherFileName = Path.GetFileName(filepath);

            //Build the target path after appending file name.
            string weatherPath = smartletPath + @"\Weather\" + weatherFileName; 

            //Get target directory path.
            string targetDirPath = Path.GetDirectoryName(weatherPath);  

            //Check if target directory exists
            if (!Directory.Exists(targetDirPath))
            {
            //if target directory does not exists, create it.
            Directory.CreateDirectory(targetDirPath);
            }
            //Write file, overwriting any existing one.
           File.WriteAllText(weatherPath, xmlData, Encoding.UTF8);
        }

        /// <summary>
        /// Each command from the host triggers a full refresh, whatever the argument holds.
        /// </summary>
        public void Execute(ref object cmdArgs)
        {
            // A null argument casts to a null string. A non-string argument throws
            // InvalidCastException before any refresh.
            string CmdArgs = (string)cmdArgs;

            RefreshVisualState();
        }

        /// <summary>
        /// Absolute XPath strings evaluated against the document after the prefix text has been
        /// stripped. The feed constants are concatenated into the request URL and removed from the
        /// response text.
        /// </summary>
        internal static class DatafeedInfo
        {
            /// <summary>
            /// Ends with '&amp;', so RefreshVisualState appends the partition pair directly, with
            /// no separator of its own.
            /// </summary>
            public const string feedURL = "http://datafeed.weatherbug.com/GetXml.aspx?RequestType=103&PartnerID=YOUR_PARTNER_ID&";
            /// <summary>
            /// Removed as plain text from the whole response before any lookup.
            /// </summary>
            public const string feedNamespace = "aws:";
            public const string astronomyNode = "/rss/channel/atmosphere";
            public const string atmosphereNode = "/rss/channel/atmosphere";
            public const string todayNode = "/rss/channel/item/condition";
            public const string forecastNode = "/rss/channel/item/forecast";
            public const string locationNode = "/rss/channel/location";
            public const string unitsNode = "/rss/channel/units";
            public const string windNode = "/rss/channel/wind";
            public const string websiteURLNode = "/rss/channel/awslink";
        }

        #region Weather Code
        /// <summary>
        /// Resolves the "xmlData" entry to a full path and stores that path back into the entry, so
        /// RefreshVisualState reads the resolved file. If the entry is missing, nothing changes and
        /// an empty string is returned.
        /// </summary>
        private string GetDataFileName()
        {
            XamlElement xamlEntry = ResEntries["xmlData"];
            if (xamlEntry != null)
            {
                // A value that is not a Uri turns into null through "as", and reading
                // OriginalString then throws, which aborts Register.
                string fullPath = (xamlEntry.Value as Uri).OriginalString;
                fullPath = TsUtility.ConvertToFullPath(TsUtility.SmartletPath(), fullPath, ReturnType.FilePath);
                if (string.IsNullOrEmpty(fullPath) || !File.Exists(fullPath))
                {
                    // The path is combined with the smartlet folder only when the converted path
                    // is empty or no file exists there and the path is not already rooted.
                    if (!Path.IsPathRooted(fullPath))
                    {
                        fullPath = Path.Combine(TsUtility.SmartletPath(), fullPath);
                    }
                }

                // The comparison ignores case, so a path that differs only in case keeps the
                // original Uri object.
                if (string.Compare(fullPath, (xamlEntry.Value as Uri).OriginalString, true) != 0)
                {
                    // new Uri needs an absolute path here; a path that is still relative throws
                    // UriFormatException.
                    xamlEntry.Value = new Uri(fullPath);
                }

                return fullPath;
            }

            return string.Empty;
        }


        // used to access the path to put a file in system for copyFile func
        private static string SmartletPath()
        {
            // Windows environment variable names ignore case. If the variable is undefined,
            // ExpandEnvironmentVariables leaves "%localAppData%" in the text unchanged.
            return Environment.ExpandEnvironmentVariables(@"%localAppData%\MellaDor\TouchSmart\SmartCenter\SmartLets");
        }

        /// <summary>
        /// Takes a code from MapAwsCodeToYahooCode and makes one to four elements visible, each
        /// named by a base name plus the day index. It never hides anything, which is why
        /// CollapseAllImages runs first. An unmatched code, including the mapper's "3200", reaches
        /// default.
        /// </summary>
        private void CreateWeatherImage(string WeatherCode, int day)
        {
            // Non-numeric text throws FormatException. The mapper always returns digits, so its
            // output parses.
            int iWeatherCode = Convert.ToInt32(WeatherCode);
            switch (iWeatherCode)
            {
                // Cases 0, 1, 3, 4, 17 and 35 all show the same three elements: rain, thunder and
                // cloud_single.
                case 0:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 1:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 2:
                    // Shows wind and blowing_rain over cloud_single; case 43 uses the same pattern
                    // with blowing_snow.
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_wind" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_blowing_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 3:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 4:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 5:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 6:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sleet" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                // This is the only case that shows four precipitation-related elements together
                // with cloud_single.
                case 7:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sleet" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 8:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 9:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 10:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 11:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_medium_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 12:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 13:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_snow_flake" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 14:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow2" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 15:
                    // This case uses only the T1_ variants and shows no cloud element.
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_wind" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_blowing_snow" + day, "Visibility", Visibility.Visible });
                    break;
                case 16:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow2" + day, "Visibility", Visibility.Visible });
                    // Shows two extra snowflake elements, T1_ and T2_, alongside the light_snow2
                    // and cloud_single elements.
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_snow_flake" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "T2_weather_snow_flake" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 17:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 18:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sleet" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 19:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_smoke" + day, "Visibility", Visibility.Visible });
                    break;
                case 20:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_haze" + day, "Visibility", Visibility.Visible });
                    break;
                case 21:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_smoke" + day, "Visibility", Visibility.Visible });
                    break;
                case 22:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_smoke" + day, "Visibility", Visibility.Visible });
                    break;
                case 23:
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_wind" + day, "Visibility", Visibility.Visible });
                    break;
                case 24:
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_wind" + day, "Visibility", Visibility.Visible });
                    break;
                case 25:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_ice" + day, "Visibility", Visibility.Visible });
                    break;
                case 26:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloudy" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 27:
                    // Cases 27, 28 and 37 pair their images with T1_weather_cloud_single instead
                    // of weather_cloud_single.
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloudy" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 28:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloudy" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 29:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloudy" + day, "Visibility", Visibility.Visible });
                    break;
                case 30:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloudy" + day, "Visibility", Visibility.Visible });
                    break;
                case 31:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Visible });
                    break;
                case 32:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    break;
                case 33:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_haze" + day, "Visibility", Visibility.Visible });
                    break;
                case 34:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_haze" + day, "Visibility", Visibility.Visible });
                    break;
                case 35:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 36:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    break;
                case 37:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 38:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 39:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_medium_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 40:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 41:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow2" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 42:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_snow" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 43:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_wind" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_blowing_snow" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 44:
                    // Shows the same element as default, so an explicit 44 and an unknown code
                    // look alike on screen.
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_no_data" + day, "Visibility", Visibility.Visible });
                    break;
                case 45:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_medium_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 46:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow2" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 47:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Visible });
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Visible });
                    break;
                case 48:
                    // The mapper produces 48 only for feed codes 76 and 77, whose condition text
                    // RefreshVisualState has already blanked for today.
                    _controller.ExecuteCmd("setvalue", new object[] { "exclamation_point" + day, "Visibility", Visibility.Visible });
                    break;
                default:
                    _controller.ExecuteCmd("setvalue", new object[] { "weather_no_data" + day, "Visibility", Visibility.Visible });
                    break;
            }
        }

        private void CollapseAllImages()
        {
            // Resets indexes 1 to 3. Every element name that CreateWeatherImage can show appears
            // in this list, so adding a name there needs a matching line here or it stays visible
            // across refreshes.
            for (int day = 1; day < 4; day++)
            {
                _controller.ExecuteCmd("setvalue", new object[] { "weather_sun" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_moon" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_rain" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_snow" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_wind" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_wind" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_sleet" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_light_rain" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_medium_rain" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_light_snow2" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_ice" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_cloudy" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_haze" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_no_data" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "exclamation_point" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_snow_flake" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_snow_flake" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "T2_weather_snow_flake" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_thunder" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_blowing_rain" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_blowing_snow" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_blowing_snow" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_smoke" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "weather_cloud_single" + day, "Visibility", Visibility.Collapsed });
                _controller.ExecuteCmd("setvalue", new object[] { "T1_weather_cloud_single" + day, "Visibility", Visibility.Collapsed });
            }
        }

        /// <summary>
        /// Groups the feed's integer condition codes into the smaller set that CreateWeatherImage
        /// switches on. For example, "6" gives "4", which shows rain, thunder and cloud_single.
        /// </summary>
        private string MapAwsCodeToYahooCode(string awscode)
        {
            // int.Parse throws on non-numeric or out-of-range text, so RefreshVisualState's
            // general catch ends the refresh.
            int code = int.Parse(awscode);
            // The fallback for any code without a case matches no case in CreateWeatherImage, so
            // it shows weather_no_data.
            string weathercode = "3200";
            switch (code)
            {

                // Case labels must be unique within a switch, so each input code belongs to
                // exactly one group.
                case 6:
                case 18:
                    weathercode = "4";
                    break;

                case 57:
                case 129:
                case 130:
                case 131:
                case 155:
                case 164:
                case 169:
                    weathercode = "6";
                    break;
                case 56:
                case 161:
                case 172:
                case 175:
                    weathercode = "7";
                    break;
                case 46:
                case 47:
                case 48:
                case 49:
                case 60:
                case 61:
                case 120:
                case 121:
                case 122:
                case 123:
                case 124:
                case 125:
                case 135:
                case 136:
                case 137:
                case 152:
                case 153:
                case 157:
                case 166:
                case 168:
                case 171:
                case 174:
                    // This group is the largest single mapping; any of these codes shows the
                    // light_rain and cloud_single pair.
                    weathercode = "8";
                    break;
                case 58:
                case 59:
                case 132:
                case 133:
                case 134:
                case 156:
                case 162:
                case 165:
                case 167:
                case 170:
                case 173:
                    weathercode = "9";
                    break;
                case 41:
                case 45:
                case 82:
                case 88:
                case 89:
                case 109:
                case 110:
                case 115:
                case 116:
                    weathercode = "11";
                    break;
                case 5:
                case 14:
                case 83:
                    weathercode = "12";
                    break;
                case 9:
                case 32:
                case 85:
                case 86:
                case 97:
                case 98:
                case 140:
                case 144:
                    weathercode = "13";
                    break;
                case 11:
                case 29:
                case 40:
                case 44:
                case 54:
                case 78:
                case 102:
                case 112:
                case 113:
                case 118:
                case 119:
                case 126:
                case 127:
                case 128:
                case 138:
                case 146:
                case 154:
                case 176:
                    // Traced: "11" gives "14", which makes light_snow2 and cloud_single visible.
                    weathercode = "14";
                    break;
                case 8:
                case 12:
                case 79:
                case 80:
                case 103:
                case 104:
                case 160:
                    weathercode = "16";
                    break;
                case 21:
                case 25:
                case 28:
                case 36:
                case 90:
                case 91:
                case 92:
                case 99:
                case 100:
                case 101:
                case 142:
                case 145:
                    weathercode = "18";
                    break;
                case 51:
                case 159:
                    weathercode = "20";
                    break;
                case 23:
                case 64:
                    weathercode = "21";
                    break;
                case 50:
                case 158:
                    weathercode = "24";
                    break;
                case 69:
                case 74:
                    weathercode = "25";
                    break;
                case 1:
                case 13:
                    weathercode = "26";
                    break;
                case 34:
                case 73:
                    weathercode = "27";
                    break;
                case 24:
                case 68:
                    weathercode = "28";
                    break;
                case 2:
                case 16:
                case 71:
                case 72:
                    weathercode = "29";
                    break;
                case 3:
                case 4:
                case 66:
                case 67:
                    weathercode = "30";
                    break;
                case 17:
                case 31:
                case 35:
                    weathercode = "31";
                    break;
                case 0:
                case 7:
                    // Codes 0 and 7 give "32", which shows only weather_sun.
                    weathercode = "32";
                    break;
                case 33:
                case 70:
                case 75:
                    weathercode = "33";
                    break;
                case 26:
                    weathercode = "34";
                    break;
                case 65:
                    weathercode = "36";
                    break;
                case 93:
                case 143:
                    weathercode = "37";
                    break;
                case 22:
                case 53:
                case 94:
                case 95:
                    weathercode = "38";
                    break;
                case 20:
                case 38:
                case 52:
                case 87:
                case 108:
                case 141:
                case 148:
                    weathercode = "39";
                    break;
                case 63:
                case 163:
                    weathercode = "40";
                    break;
                case 19:
                case 39:
                case 84:
                case 111:
                case 149:
                    weathercode = "41";
                    break;
                case 62:
                    weathercode = "42";
                    break;
                // A negative code is accepted here and gives "44", the same no-data image as the
                // fallback.
                case -1:
                case 10:
                case 37:
                    weathercode = "44";
                    break;
                case 15:
                case 42:
                case 81:
                case 114:
                case 139:
                case 150:
                    weathercode = "45";
                    break;
                case 27:
                case 43:
                case 55:
                case 96:
                case 117:
                case 151:
                    weathercode = "46";
                    break;
                case 30:
                case 105:
                case 106:
                case 107:
                case 147:
                    weathercode = "47";
                    break;
                // Paired with the 76/77 check in RefreshVisualState: these codes give "48", which
                // shows only exclamation_point.
                case 76:
                case 77:
                    weathercode = "48";
                    break;
            }

            // The result is always a digit string, either one group value or "3200".
            return weathercode;

        }
        #endregion
    }
}
