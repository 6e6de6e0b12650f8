/*
 * Keeps a suite of test case definitions and per-configuration results, reads and writes them as
 * XML, and renders them as an HTML matrix. Load fills testCases and testConfigs from a file.
 * StartTestConfig then picks one configuration and empties its results. Each
 * StartTestCase/EndTestCase pair stamps times and stores or updates one result in that
 * configuration, and EndTestConfig stamps the configuration's finish. The current configuration
 * and current case are shared state, so a result is stored only when both were found by ID in the
 * loaded data; the pass and fail counters change either way.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace DrareNo
{
    /// <summary>
    /// Definition of one test case: an ID and a free-text description, read from a testcase
    /// element. Started and Finished are set while it runs, are copied into the matching result,
    /// and are not written to the file themselves.
    /// </summary>
    class UnitTestCase
    {
        public string ID = "";
        public string Description;
        public DateTime Started;
        public DateTime Finished;
    }
    /// <summary>
    /// One configuration under which the cases run. Through EndTestCase, a result with the same ID
    /// is updated rather than added twice, but Load adds every result element it finds.
    /// </summary>
    class UnitTestConfig
    {
        public string ID = "";
        public string Description;
        public DateTime Started;
        public DateTime Finished;
        public List<UnitTestResult> Results = new List<UnitTestResult>();
    }

    /// <summary>
    /// Outcome of one case under one configuration, linked to its UnitTestCase only by ID. Started
    /// and Finished stay at the default DateTime when never set.
    /// </summary>
    class UnitTestResult
    {
        public string ID = "";
        public DateTime Started;
        public DateTime Finished;
        public string Message;
        public bool Passed;
    }

    /// <summary>
    /// Subclasses supply Config, used for logging, and Wrapper; the load, run-tracking and report
    /// logic lives here.
    /// </summary>
    abstract class UnitTest
    {
        #region Private Members

        /// <summary>
        /// Used both to write and to parse the started and finished attributes with the invariant
        /// culture, so a file written by Save parses back exactly. Any other text in those
        /// attributes is ignored on load and leaves the default DateTime.
        /// </summary>
        private string dateFormat = "dd/MM/yyyy HH:mm:ss.fff";
        protected List<UnitTestCase> testCases = new List<UnitTestCase>();
        protected List<UnitTestConfig> testConfigs = new List<UnitTestConfig>();
        /// <summary>
        /// Counts of failed and passed EndTestCase calls. They only grow, are never reset here, and
        /// count cases even when no result is stored.
        /// </summary>
        protected int fail;
        protected int pass;

        #endregion

        #region Internal Members

        /// <summary>
        /// Path used by the parameterless Load and Save.
        /// </summary>
        private string file = @"c:\unittest.xml";
        internal abstract Config Config { get; }
        internal abstract Wrapper Wrapper { get; }

        /// <summary>
        /// Sends the message to the subclass's log at informational level and echoes it to the
        /// console.
        /// </summary>
        public void Log(string message)
        {
            Config.Log(ErrorLevel.Informational, ErrorCode.Unknown, message);
            Console.WriteLine(message);
        }

        #endregion

        #region Public Members

        /// <summary>
        /// Configuration that receives results. It is set by StartTestConfig and set to null at the
        /// end of every Load(path), so it must be chosen again after loading.
        /// </summary>
        public UnitTestConfig currentTestConfig;
        /// <summary>
        /// Case being timed; reset by each StartTestCase and null when its ID was not found.
        /// </summary>
        private UnitTestCase currentTestCase;
        private DateTime startedTestCase = DateTime.Now;

        #endregion

        #region Public Methods

        public bool Load()
        {
            return Load(file);
        }

        /// <summary>
        /// Reads the file as an XML fragment, skipping whitespace and comments, and walks it from
        /// the document element. Any exception gives false, including an unreadable file or a
        /// missing ID or passed attribute, which fails inside the walk. Entries read before a
        /// failure stay in the lists. Load appends without clearing, so loading the same file twice
        /// duplicates every case and configuration.
        /// </summary>
        public bool Load(string path)
        {
            var ret = false;
            try
            {
                var settings = new XmlReaderSettings();
                settings.ConformanceLevel = ConformanceLevel.Fragment;
                settings.IgnoreWhitespace = true;
                settings.IgnoreComments = true;
                var reader = XmlReader.Create(path, settings);
                var xml = new XmlDocument();
                xml.Load(reader);
                Load(xml.DocumentElement);
                reader.Close();
                ret = true;
            }
            catch (Exception e)
            {
                Console.WriteLine("invalid xml", e);
            }
            // The walk leaves this on the last testconfig it saw; clearing it makes results go
            // only to a configuration picked by StartTestConfig.
            currentTestConfig = null;
            return ret;
        }

        /// <summary>
        /// Recursive walk over element nodes. A testcase element becomes a UnitTestCase, and its
        /// children are not visited. A testconfig element becomes a UnitTestConfig and becomes
        /// current, so description and result elements met after it attach to it. Those elements
        /// are skipped when no configuration is current. Every return path shown gives true.
        /// </summary>
        private bool Load(XmlNode xml)
        {
            if (string.Compare(xml.Name, "testcase", true) == 0)
            {
                var testCase = new UnitTestCase();
                testCase.ID = xml.Attributes["ID"].Value;
                testCase.Description = xml.InnerText;
                testCases.Add(testCase);
                return true;
            }
            if (string.Compare(xml.Name, "testconfig", true) == 0)
            {
                var config = new UnitTestConfig();
                config.ID = xml.Attributes["ID"].Value;
                // A missing or malformed value is swallowed and leaves the default DateTime.
                if (xml.Attributes["started"] != null)
                {
                    try
                    {
                        config.Started = DateTime.ParseExact(xml.Attributes["started"].Value, dateFormat,
                                                             CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    { }
                }
                if (xml.Attributes["finished"] != null)
                {
                    try
                    {
                        config.Finished = DateTime.ParseExact(xml.Attributes["finished"].Value, dateFormat,
                                                              CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    { }
                }
                testConfigs.Add(config);
                currentTestConfig = config;
            }
            if (string.Compare(xml.Name, "description", true) == 0 && currentTestConfig != null)
            {
                currentTestConfig.Description = xml.InnerText;
            }
            if (string.Compare(xml.Name, "result", true) == 0 && currentTestConfig != null)
            {
                // The passed and ID attributes are required. Passed is true only for the text true
                // in any letter case; any other value counts as failed.
                var x = xml.Attributes["passed"].Value;
                var result = new UnitTestResult();
                result.ID = xml.Attributes["ID"].Value;
                result.Message = xml.InnerText;
                result.Passed = x.Equals("true", StringComparison.InvariantCultureIgnoreCase);
                if (xml.Attributes["started"] != null)
                {
                    try
                    {
                        result.Started = DateTime.ParseExact(xml.Attributes["started"].Value, dateFormat,
                                                             CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    { }
                }
                if (xml.Attributes["finished"] != null)
                {
                    try
                    {
                        result.Finished = DateTime.ParseExact(xml.Attributes["finished"].Value, dateFormat,
                                                              CultureInfo.InvariantCulture);
                    }
                    catch (Exception)
                    { }
                }
                currentTestConfig.Results.Add(result);
            }
            // Only element children are visited, so text and CDATA content is read solely through
            // InnerText above.
            foreach (XmlNode child in xml.ChildNodes)
            {
                if (child.NodeType == XmlNodeType.Element)
                {
                    if (!Load(child))
                    {
                        return false;
                    }
                }
            }
            return true;
        }

        /// <summary>
        /// File.Delete does not throw when the file is absent, so the first save also works.
        /// </summary>
        public void Save()
        {
            File.Delete(file);
            Save(file);
        }

        /// <summary>
        /// A write error is written to the console and thrown on, so a failed save is reported.
        /// </summary>
        public void Save(string path)
        {
            try
            {
                // Layout: a unitTest root holding every testcase (ID attribute, description as
                // CDATA), followed by every testconfig with an optional description element and
                // its result elements. This is the shape Load reads back.
                XmlWriter writer = null;
                var settings = new XmlWriterSettings();
                settings.Indent = true;
                settings.IndentChars = "    ";
                writer = XmlWriter.Create(path, settings);
                writer.WriteStartElement("unitTest");
                foreach (var testCase in testCases)
                {
                    writer.WriteStartElement("testcase");
                    writer.WriteAttributeString("ID", testCase.ID);
                    if (!string.IsNullOrEmpty(testCase.Description))
                    {
                        writer.WriteCData(testCase.Description);
                    }
                    writer.WriteEndElement();
                }
                foreach (var testConfig in testConfigs)
                {
                    writer.WriteStartElement("testconfig");
                    writer.WriteAttributeString("ID", testConfig.ID);
                    // Times are written only when Finished is strictly later than Started. A
                    // configuration never run has both at the default, a zero difference, and gets
                    // no time attributes, so Load leaves them at the default again.
                    var diff = testConfig.Finished.Subtract(testConfig.Started);
                    if (diff.TotalSeconds > 0)
                    {
                        writer.WriteAttributeString("started", testConfig.Started.ToString(dateFormat, CultureInfo.InvariantCulture));
                        writer.WriteAttributeString("finished", testConfig.Finished.ToString(dateFormat, CultureInfo.InvariantCulture));
                    }
                    if (!string.IsNullOrEmpty(testConfig.Description))
                    {
                        writer.WriteStartElement("description");
                        writer.WriteCData(testConfig.Description);
                        writer.WriteEndElement();
                    }
                    foreach (var testResult in testConfig.Results)
                    {
                        writer.WriteStartElement("result");
                        writer.WriteAttributeString("ID", testResult.ID);
                        writer.WriteAttributeString("passed", testResult.Passed ? "true" : "false");
                        // Same rule as for configurations: no positive duration means no time
                        // attributes.
                        if (testResult.Finished.Subtract(testResult.Started).TotalSeconds > 0)
                        {
                            writer.WriteAttributeString("started", testResult.Started.ToString(dateFormat, CultureInfo.InvariantCulture));
                            writer.WriteAttributeString("finished", testResult.Finished.ToString(dateFormat, CultureInfo.InvariantCulture));
                        }
                        if (!string.IsNullOrEmpty(testResult.Message))
                        {
                            writer.WriteCData(testResult.Message);
                        }
                        writer.WriteEndElement();
                    }
                    writer.WriteEndElement();
                }
                writer.WriteEndElement();
                writer.Flush();
                writer.Close();
            }
            catch (Exception e)
            {
                Console.WriteLine("could not save xml: " + e.Message);
                throw;
            }
        }

        /// <summary>
        /// Builds a matrix with one column per configuration, headed by its description or else its
        /// ID. Each test case gets a row with a PASSED, FAILED or blank cell per configuration and
        /// its description in a last column. A footer row gives each configuration's duration.
        /// </summary>
        public void SaveHtml(string path)
        {
            File.Delete(path);
            using (var writer = File.CreateText(path))
            {
                writer.WriteLine("<html>");
                writer.WriteLine("<head>");
                writer.WriteLine("</head>");
                writer.WriteLine("<body>");
                writer.WriteLine("<style>");
                writer.WriteLine("  body {");
                writer.WriteLine("    font-family: Segeo UI, Arial, sans-serif;");
                writer.WriteLine("  }");
                writer.WriteLine("  .table_header {");
                writer.WriteLine("    word-wrap:break-word;");
                writer.WriteLine("    font-size:0.7em;");
                writer.WriteLine("    width:6em;");
                writer.WriteLine("  }");
                writer.WriteLine("</style>");
                writer.WriteLine("<table>");
                writer.WriteLine("<tr>");
                writer.WriteLine("<td>&nbsp;</td>");
                foreach (var testConfig in testConfigs)
                {
                    writer.Write("<td align=\"center\"><div class=\"table_header\">");
                    writer.Write(string.IsNullOrEmpty(testConfig.Description) ? testConfig.ID : testConfig.Description);
                    writer.WriteLine("</div></td>");
                }
                writer.WriteLine("<td>&nbsp;</td>");
                writer.WriteLine("</tr>");
                foreach (var testCase in testCases)
                {
                    writer.WriteLine("<tr>");
                    writer.WriteLine("<td>" + testCase.ID + "</td>");
                    foreach (var testConfig in testConfigs)
                    {
                        UnitTestResult testResult = null;
                        // Takes the first result whose ID matches the case ID in any letter case.
                        // A case with no result under a configuration gets an empty cell.
                        foreach (var result in testConfig.Results)
                        {
                            if (result.ID.Equals(testCase.ID, StringComparison.InvariantCultureIgnoreCase))
                            {
                                testResult = result;
                                break;
                            }
                        }
                        if (testResult != null)
                        {
                            if (testResult.Passed)
                            {
                                // The tooltip shows the run time as mm:ss from the Minutes and
                                // Seconds components, so hours are dropped: 1 h 2 min 5 s shows as
                                // 02:05.
                                var diff = testResult.Finished.Subtract(testResult.Started);
                                var str = string.Format("{0:00}:{1:00}", diff.Minutes, diff.Seconds);
                                writer.Write("<td align=\"center\" title=\"" + str + "\">");
                                writer.WriteLine("<font color=\"green\">PASSED</font></td>");
                            }
                            else
                            {
                                writer.WriteLine("<td align=\"center\"><font color=\"red\">FAILED</font></td>");
                            }
                        }
                        else
                        {
                            writer.WriteLine("<td>&nbsp;</td>");
                        }
                    }
                    writer.WriteLine("<td>" + testCase.Description + "</td>");
                    writer.WriteLine("</tr>");
                }
                writer.WriteLine("<tr>");
                writer.WriteLine("<td>&nbsp;</td>");
                foreach (var testConfig in testConfigs)
                {
                    // A duration is shown only for configurations that have results, with the same
                    // mm:ss rendering as the cells.
                    if (testConfig.Results.Count > 0)
                    {
                        var diff = testConfig.Finished.Subtract(testConfig.Started);
                        var str = string.Format("{0:00}:{1:00}", diff.Minutes, diff.Seconds);
                        writer.WriteLine("<td align=\"center\">" + str + "</td>");
                    }
                    else
                    {
                        writer.WriteLine("<td>&nbsp;</td>");
                    }
                }
                writer.WriteLine("<td>&nbsp;</td>");
                writer.WriteLine("</tr>");
                writer.WriteLine("</table>");
                writer.WriteLine("</body>");
                writer.WriteLine("</html>");
            }
        }

        /// <summary>
        /// Selects a loaded configuration by ID in any letter case, discards its earlier results
        /// and stamps its start. When no ID matches, it returns false and leaves the current
        /// configuration as it was; after a Load that is null, so later EndTestCase calls only log
        /// and count.
        /// </summary>
        public bool StartTestConfig(string ID)
        {
            foreach (var testConfig in testConfigs)
            {
                if (testConfig.ID.Equals(ID, StringComparison.InvariantCultureIgnoreCase))
                {
                    currentTestConfig = testConfig;
                    currentTestConfig.Results.Clear();
                    currentTestConfig.Started = DateTime.Now;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Stamps the finish of the current configuration; returns false when none is selected.
        /// </summary>
        public bool EndTestConfig()
        {
            if (currentTestConfig == null)
            {
                return false;
            }
            currentTestConfig.Finished = DateTime.Now;
            return true;
        }

        /// <summary>
        /// Clearing first keeps an unknown ID from reusing the previous case, so its EndTestCase
        /// stores nothing.
        /// </summary>
        public void StartTestCase(string ID)
        {
            currentTestCase = null;
            foreach (var testCase in testCases)
            {
                if (testCase.ID.Equals(ID, StringComparison.InvariantCultureIgnoreCase))
                {
                    currentTestCase = testCase;
                    currentTestCase.Started = DateTime.Now;
                    return;
                }
            }
        }

        /// <summary>
        /// Always logs the message and bumps one counter. A result is stored only when both a
        /// configuration and a case are current. A result with exactly the same ID is overwritten
        /// in place (this comparison is case sensitive); otherwise a new one is appended. Times are
        /// copied from the case.
        /// </summary>
        public void EndTestCase(bool passed, string message)
        {
            Log(message);
            fail += passed ? 0 : 1;
            pass += passed ? 1 : 0;
            if (currentTestConfig != null && currentTestCase != null)
            {
                currentTestCase.Finished = DateTime.Now;
                foreach (var result in currentTestConfig.Results)
                {
                    if (result.ID.Equals(currentTestCase.ID))
                    {
                        result.Passed = passed;
                        result.Message = message;
                        result.Started = currentTestCase.Started;
                        result.Finished = currentTestCase.Finished;
                        return;
                    }
                }
                {
                    var result = new UnitTestResult();
                    result.ID = currentTestCase.ID;
                    result.Passed = passed;
                    result.Message = message;
                    result.Started = currentTestCase.Started;
                    result.Finished = currentTestCase.Finished;
                    currentTestConfig.Results.Add(result);
                }
            }
        }

        #endregion
    }
}
