/*
 * Implements IOutput for COM clients by forwarding each call to one wrapped DrareNo.Api.Output
 * instance. Besides that instance, it keeps a queue of file paths: AddFile appends to it, and
 * AddObject hands it to the wrapped object together with the object's type and name, then starts a
 * new empty queue. Files must therefore be added before the AddObject call they belong to.
 * GetLastError turns the wrapped error into XML written to a file path.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Xml;

namespace DrareNo.Api.Com {
  [ClassInterface (ClassInterfaceType.None), Guid ("2567f23b-c43b-4b70-9497-b0434ee40a73"),
   ComVisible (true)]
  public class Output : IOutput {
    static XmlNode AddXmlElement (XmlDocument parent, String name, String value) {
      var element = parent.AppendChild (parent.CreateNode (XmlNodeType.Element, name, ""));
      if (value != "")
        element.InnerText = value;
      return element;
    }
    
    /// <summary>
    /// Unlike Config's overload, this returns nothing and silently skips parents that have no
    /// owning document.
    /// </summary>
    static void AddXmlElement (XmlNode parent, String name, String value) {
      if (parent.OwnerDocument != null) {
        var element = parent.AppendChild (parent.OwnerDocument.CreateNode (XmlNodeType.Element, name, ""));
        if (value != "")
          element.InnerText = value;
      }
    }

    static void AddXmlAttribute (XmlNode element, String name, String value) {
      if (element.Attributes != null && element.OwnerDocument != null) {
        var attribute = element.Attributes.Append ((XmlAttribute)element.OwnerDocument.CreateNode (
                          XmlNodeType.Attribute, name, ""));
        if (value != "")
          attribute.Value = value;
      }
    }

    /// <summary>
    /// This single instance receives every call, so initialization and field state carry over
    /// between calls on this COM object.
    /// </summary>
    readonly DrareNo.Api.Output _output = new DrareNo.Api.Output();
    /// <summary>
    /// Holds the paths added since the last AddObject call.
    /// </summary>
    List<String> _files = new List<String>();

    public bool Load (String file) {
      return _output.Load (file);
    }

    public bool SetParameter (String label, String value) {
      return _output.SetParameter (label, value);
    }

    public bool Initialize (String iniFile, String logFile, String trace) {
      return _output.Initialize (iniFile, logFile, trace);
    }

    public bool InitializeFromBuffer (String iniFile, String logFile, String trace) {
      return _output.InitializeFromBuffer (iniFile, logFile, trace);
    }

    public bool Release() {
      return _output.Release();
    }

    /// <summary>
    /// Forwards to the wrapped Release, so it has the same effect as calling Release.
    /// </summary>
    public bool CloseConnections() {
      return _output.Release();
    }

    public bool Setup() {
      return _output.Setup();
    }

    public bool Register() {
      return _output.Register();
    }

    public void SetField (String label, String value) {
      _output.SetField (label, value);
    }

    public void AddField (String currentType, String currentName) {
      _output.AddField (currentType, currentName);
    }

    public bool AddSignal (String currentType, String currentName) {
      return _output.AddSignal (currentType, currentName);
    }

    public bool AddObject (String currentType, String currentName) {
      // The current queue of files is passed along with the object's type and name.
      var result = _output.AddObject (currentType, currentName, _files);
      // Replacing the list rather than clearing it leaves the list already handed over untouched
      // while the next object starts with no files.
      _files = new List<String>();
      return result;
    }

    public bool AddFile (String path) {
      // Only queues the path, with no check on the path, and always reports success.
      _files.Add (path);
      return true;
    }

    public bool Execute (String path) {
      return _output.Execute (path);
    }

    /// <summary>
    /// Builds the same &lt;error&gt; document as Config.GetLastError and saves it to the `result`
    /// path. It returns false after logging if building or saving fails.
    /// </summary>
    public bool GetLastError (String result) {
      try {
        var e = _output.GetLastError();
        var response = new XmlDocument();
        var error = AddXmlElement (response, "error", "");
        AddXmlAttribute (error, "level", $"{(int)e.Level}");
        AddXmlAttribute (error, "code", $"{(int)e.Code}");
        AddXmlElement (error, "text", e.Text);
        AddXmlElement (error, "message", e.Message);
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Logger.TraceException (ex);
      }
      return false;
    }

    public void ClearLastError() {
      _output.ClearLastError();
    }
  }
}
