/*
 * Keeps test-case definitions and per-configuration results, reads and writes them as XML, and
 * renders them as an HTML grid. Load walks the XML depth-first, creating UnitTestCase and
 * UnitTestConfig objects and attaching description and result elements to the configuration read
 * most recently. A run calls StartTestConfig to select one configuration and clear its old
 * results, then StartTestCase and EndTestCase around each check, EndTestConfig to stamp the finish
 * time, and finally Save and SaveHtml. Derived classes supply the Config used for logging and a
 * Wrapper.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Win32;
using System.IO;
using System.Globalization;
using System.Xml;

namespace DrareNo
{
  /// <summary>
  /// Definition of one test case, matched by ID against results; StartTestCase and EndTestCase set
  /// its timestamps.
  /// </summary>
  class UnitTestCase
  {
      public string ID="";      
      public string Description;
      public DateTime Started;
      public DateTime Finished;
  }

  /// <summary>
  /// One configuration, shown as a column of the HTML grid; EndTestCase keeps at most one result
  /// per test-case ID in it.
  /// </summary>
  class UnitTestConfig
  {
    public string ID="";
    public string Description;
    public List<UnitTestResult> Results = new List<UnitTestResult>();
    public DateTime Started;
    public DateTime Finished;
  }

  /// <summary>
  /// Outcome of one test case in one configuration, as written to and read from a result element.
  /// </summary>
  class UnitTestResult
  {
    public string ID="";
    public bool Passed=false;
    public string Message;
    public DateTime Started;
    public DateTime Finished;
  }

  abstract class UnitTest
  {
    /// <summary>
    /// Used both for parsing and for writing, so saved timestamps read back to the millisecond.
    /// </summary>
    string dateFormat = "dd/MM/yyyy HH:mm:ss.fff";

    // ------ members

    protected List<UnitTestCase> testCases = new List<UnitTestCase>();
    /// <summary>
    /// Columns of the HTML grid, in file order; testCases gives the rows.
    /// </summary>
    protected List<UnitTestConfig> testConfigs = new List<UnitTestConfig>();
    /// <summary>
    /// Run totals raised by EndTestCase; Save does not write them.
    /// </summary>
    protected int fail = 0;
    protected int pass = 0;
    /// <summary>
    /// Default file for the parameterless Load and Save.
    /// </summary>
    string file = "c:\\unittest.xml";
    /// <summary>
    /// Configuration that EndTestCase records into; during Load it is also the target for child
    /// description and result elements.
    /// </summary>
    public UnitTestConfig currentTestConfig = null;
    DateTime startedTestCase = DateTime.Now;
    /// <summary>
    /// Set by StartTestCase and read by EndTestCase; null when the last ID given was not found.
    /// </summary>
    UnitTestCase currentTestCase = null;

    // ------ methods

    abstract internal Config Config
    {
      get;
    }
    abstract internal Wrapper Wrapper
    {
      get;
    }

    /// <summary>
    /// Writes the message both to the configured log, at level none, and to the console.
    /// </summary>
    public void Log(string message)
    {
      Config.Log(ErrorLevel.none, ErrorCode.none, message);
      Console.WriteLine(message);
    }

    public bool Load()
    {
      return Load(file);
    }
    /// <summary>
    /// Parses with fragment conformance, skipping whitespace and comments, then passes the root
    /// element to the recursive loader. Any error, such as a missing file or a required attribute
    /// that is absent, is caught and returns false; elements read before the error stay loaded.
    /// Entries are appended to the existing lists, so loading twice duplicates them.
    /// </summary>
    public bool Load(string path)
    {
      bool b = false;
      try
      {
        XmlReaderSettings setting = new XmlReaderSettings();
        setting.ConformanceLevel = ConformanceLevel.Fragment;
        setting.IgnoreWhitespace = true;
        setting.IgnoreComments = true;
        XmlReader reader = XmlReader.Create(path,setting);

        XmlDocument doc = new XmlDocument();
        doc.Load(reader);
        Load(doc.DocumentElement);
        reader.Close();
        b = true;

      }
      catch (Exception e)
      {
        Console.WriteLine("invalid xml",e);
      }
      // Cleared so that no configuration is selected until StartTestConfig picks one.
      currentTestConfig = null;     
      return b;
    }

    /// <summary>
    /// Recursive visitor that compares element names without regard to case; other names, such as
    /// the unitTest root, are only descended into. A testcase element's whole inner text becomes
    /// its description, and its children are not visited.
    /// </summary>
    bool Load(XmlNode xml)
    {
      if (string.Compare(xml.Name, "testcase", true)==0)
      {
        UnitTestCase tc = new UnitTestCase();
        // A missing ID attribute throws here, and the catch in the caller ends the load.
        tc.ID = xml.Attributes["ID"].Value;
        tc.Description = xml.InnerText;
        testCases.Add(tc);
        return true;
      }

      if (string.Compare(xml.Name, "testconfig", true) == 0)
      {
        UnitTestConfig tc = new UnitTestConfig();
        tc.ID = xml.Attributes["ID"].Value;
        // A missing or unparseable timestamp is ignored, leaving DateTime's default.
        if (xml.Attributes["started"] != null)
        {
          try
          {
            tc.Started = DateTime.ParseExact(xml.Attributes["started"].Value, dateFormat, CultureInfo.InvariantCulture);
          }
          catch (Exception ) { }
        }
        if (xml.Attributes["finished"] != null)
        {
          try
          {
            tc.Finished = DateTime.ParseExact(xml.Attributes["finished"].Value, dateFormat, CultureInfo.InvariantCulture);
          }
          catch (Exception ) { }
        }
        testConfigs.Add(tc);
        // Description and result elements found later in the same walk attach to this
        // configuration.
        currentTestConfig = tc;
      }

      if (string.Compare(xml.Name, "description", true) == 0)
      {
        if (currentTestConfig!=null)
          currentTestConfig.Description = xml.InnerText;
      }

      if (string.Compare(xml.Name, "result", true) == 0)
      {
        if (currentTestConfig != null)
        {
          // The passed attribute is required; only "true", in any case, counts as passed.
          string passed = xml.Attributes["passed"].Value;

          UnitTestResult r = new UnitTestResult();
          r.ID = xml.Attributes["ID"].Value;
          r.Message = xml.InnerText;
          r.Passed = passed.Equals("true",StringComparison.InvariantCultureIgnoreCase);
          if (xml.Attributes["started"] != null)
          {
            try
            {
              r.Started = DateTime.ParseExact(xml.Attributes["started"].Value, dateFormat, CultureInfo.InvariantCulture);
            }
            catch (Exception ) { }
          }
          if (xml.Attributes["finished"] != null)
          {
            try
            {
              r.Finished = DateTime.ParseExact(xml.Attributes["finished"].Value, dateFormat, CultureInfo.InvariantCulture);
            }
            catch (Exception ) { }
          }
          currentTestConfig.Results.Add(r);
        }
      }

      // Only element children are visited; text and CDATA content has already been taken through
      // InnerText.
      foreach (XmlNode childNode in xml.ChildNodes)
      {
        if (childNode.NodeType == XmlNodeType.Element)
        {
          if (!Load(childNode))
            return false;
        }
      }     
      return true;
    }

    /// <summary>
    /// Deletes the file and then writes it in full; File.Delete does nothing if the file does not
    /// exist.
    /// </summary>
    public void Save()
    {
      System.IO.File.Delete(file);
      Save(file);
    }
    /// <summary>
    /// Writes one testcase element per definition, then one testconfig element per configuration
    /// with its description and results, in the layout Load reads. Any error is printed and then
    /// rethrown to the caller.
    /// </summary>
    public void Save(string path)
    {
      try
      {

        XmlWriter writer= null;
        StringBuilder b=null;
        XmlWriterSettings setting = new XmlWriterSettings();
        setting.Indent = true;
        setting.IndentChars = "    ";
        writer = XmlWriter.Create(path, setting);
        writer.WriteStartElement("unitTest");
        foreach (UnitTestCase tc in testCases)
        {
          writer.WriteStartElement("testcase");
          writer.WriteAttributeString("ID", tc.ID);
          if (!string.IsNullOrEmpty(tc.Description))
            writer.WriteCData(tc.Description);
          writer.WriteEndElement();
        }

        foreach (UnitTestConfig tc in testConfigs)
        {
          UnitTestConfig config = tc;
          writer.WriteStartElement("testconfig");
          writer.WriteAttributeString("ID", config.ID);
          // Timestamps are written only when finished is later than started; a configuration that
          // never ran keeps both at the default, so it gets no timestamp attributes.
          if (config.Finished.Subtract(config.Started).TotalSeconds > 0)
          {
            writer.WriteAttributeString("started", config.Started.ToString(dateFormat, CultureInfo.InvariantCulture));
            writer.WriteAttributeString("finished", config.Finished.ToString(dateFormat, CultureInfo.InvariantCulture));
          }
          if (!string.IsNullOrEmpty(config.Description))
          {
            writer.WriteStartElement("description");
            writer.WriteCData(config.Description);
            writer.WriteEndElement();
          }
          foreach (UnitTestResult r in config.Results)
          {
            writer.WriteStartElement("result");
            writer.WriteAttributeString("ID", r.ID);

            writer.WriteAttributeString("passed", r.Passed ? "true" : "false");
            if (r.Finished.Subtract(r.Started).TotalSeconds > 0)
            {
              writer.WriteAttributeString("started", r.Started.ToString(dateFormat, CultureInfo.InvariantCulture));
              writer.WriteAttributeString("finished", r.Finished.ToString(dateFormat, CultureInfo.InvariantCulture));
            }
            if (!string.IsNullOrEmpty(r.Message))
              writer.WriteCData(r.Message);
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
    /// One column per configuration and one row per test case. Each cell shows PASSED with its
    /// duration as a tooltip, FAILED, or a blank when that configuration has no result for the ID.
    /// A last row gives each configuration's total time.
    /// </summary>
    public void SaveHtml(string path)
    {      
      System.IO.File.Delete(path);
      using (TextWriter writer = System.IO.File.CreateText(path))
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

        // header
        foreach (UnitTestConfig tc in testConfigs)
        {
          UnitTestConfig config = tc;
          writer.Write("<td align=\"center\"><div class=\"table_header\">");
          // The column heading falls back to the ID when no description was loaded.
          writer.Write(string.IsNullOrEmpty(config.Description) ? config.ID : config.Description);
          writer.WriteLine("</div></td>");
        }
        writer.WriteLine("<td>&nbsp;</td>");
        writer.WriteLine("</tr>");

        foreach (UnitTestCase tc in testCases)
        {
          writer.WriteLine("<tr>");
          writer.WriteLine("<td>" + tc.ID + "</td>");
          foreach (UnitTestConfig tc1 in testConfigs)
          {
            UnitTestConfig config = tc1;

            UnitTestResult result = null;
            foreach (UnitTestResult r in config.Results)
            {
              // Matched without regard to case; the first result with a matching ID is used.
              if (r.ID.Equals(tc.ID, StringComparison.InvariantCultureIgnoreCase))
              {
                result = r;
                break;
              }
            }
            if (result != null)
            {
              if (result.Passed)
              {
                TimeSpan s = result.Finished.Subtract(result.Started);
                // Minutes is the 0-59 component, so a result lasting 1 h 5 min 30 s shows as
                // 05:30.
                string strDuration = string.Format("{0:00}:{1:00}", s.Minutes, s.Seconds);
                writer.Write("<td align=\"center\" title=\"" + strDuration + "\">");
                writer.WriteLine("<font color=\"green\">PASSED</font></td>");
              }
              else
              {
                writer.WriteLine("<td align=\"center\"><font color=\"red\">FAILED</font></td>");
              }
            }
            else
              writer.WriteLine("<td>&nbsp;</td>");
          }
          writer.WriteLine("<td>" + tc.Description + "</td>");          
          writer.WriteLine("</tr>");
        }

        writer.WriteLine("<tr>");

        // total time duration per config
        writer.WriteLine("<td>&nbsp;</td>");
        foreach (UnitTestConfig tc in testConfigs)
        {
          UnitTestConfig config = tc;
          // The total is shown only for configurations that have results.
          if (config.Results.Count > 0)
          {
            TimeSpan d = config.Finished.Subtract(config.Started);
            string s = string.Format("{0:00}:{1:00}", d.Minutes, d.Seconds);
            writer.WriteLine("<td align=\"center\">" + s + "</td>");
          }
          else
            writer.WriteLine("<td>&nbsp;</td>");
        }
        writer.WriteLine("<td>&nbsp;</td>");
        writer.WriteLine("</tr>");

        writer.WriteLine("</table>");
        writer.WriteLine("</body>");
        writer.WriteLine("</html>");
      }
    }

    /// <summary>
    /// Selects the configuration by ID, ignoring case, discards its earlier results and stamps the
    /// start time. Returns false when no ID matches, leaving currentTestConfig unchanged.
    /// </summary>
    public bool StartTestConfig(string ID)
    {
      foreach (UnitTestConfig u in testConfigs)
      {
        if (u.ID.Equals(ID, StringComparison.InvariantCultureIgnoreCase))
        {
          currentTestConfig = u;
          currentTestConfig.Results.Clear();
          currentTestConfig.Started = DateTime.Now;
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Returns false when no configuration is selected.
    /// </summary>
    public bool EndTestConfig()
    {
      if (currentTestConfig == null)
        return false;
      currentTestConfig.Finished = DateTime.Now;
      return true;
    }

    public void StartTestCase(string ID)
    {
      // Reset first, so that an unknown ID leaves no case selected and EndTestCase stores nothing.
      currentTestCase = null;
      foreach (UnitTestCase u in testCases)
      {
        if (u.ID.Equals(ID, StringComparison.InvariantCultureIgnoreCase))
        {
          currentTestCase = u;
          currentTestCase.Started = DateTime.Now;
          return;
        }
      }
    }

    /// <summary>
    /// Always logs the message and counts the outcome, but stores a result only if both a
    /// configuration and a case are selected. An existing result with the same ID is overwritten;
    /// otherwise a new one is appended.
    /// </summary>
    public void EndTestCase(bool passed, string message)
    {
      Log(message);

      fail += passed ? 0 : 1;
      pass += passed ? 1 : 0;

      if (currentTestConfig != null && currentTestCase!=null)
      {
        currentTestCase.Finished = DateTime.Now;
        foreach (UnitTestResult r in currentTestConfig.Results)
        {
          // This match is case-sensitive, unlike the lookups in StartTestCase and SaveHtml.
          if (r.ID.Equals(currentTestCase.ID))
          {
            r.Passed = passed;
            r.Message = message;
            r.Started = currentTestCase.Started;
            r.Finished = currentTestCase.Finished;
            return;
          }
        }
        UnitTestResult r1 = new UnitTestResult();
        r1.ID = currentTestCase.ID;
        r1.Passed = passed;
        r1.Message = message;
        r1.Started = currentTestCase.Started;
        r1.Finished = currentTestCase.Finished;
        currentTestConfig.Results.Add(r1);
      }

    }


  }

}
