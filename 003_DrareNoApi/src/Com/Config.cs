/*
 * Exposes a configuration service to COM clients through the IConfig interface, with every call
 * going to one wrapped DrareNo.Api.Config instance. Plain calls pass their arguments through and
 * return the wrapped boolean. Query calls fetch objects from the wrapped instance, build an XML or
 * plain-text reply, and write it to the file path passed as `result`, so callers read answers from
 * that file rather than from the return value. When one of these query calls throws, the exception
 * is logged and false is returned. GetAuthorizationUrl and GetAccessToken have no such handler.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml;

namespace DrareNo.Api.Com {
  /// <summary>
  /// All string arguments are marshalled as null-terminated UTF-16, and every parameter named
  /// `result` is a file path that the implementation writes its reply into. The fixed Guid and the
  /// member order form the COM contract, since COM clients bind to the vtable by position.
  /// </summary>
  [ComVisible(true)]
  [Guid("92d429aa-82ca-4fa6-946e-36b7e3dbc3be")]
  public interface IConfig {
    bool Load ([MarshalAs (UnmanagedType.LPWStr)] String file);
    bool SetParameter ([MarshalAs (UnmanagedType.LPWStr)] String label,
                       [MarshalAs (UnmanagedType.LPWStr)] String value);
    bool GetParameter ([MarshalAs (UnmanagedType.LPWStr)] String label,
                       [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool Connect();
    bool Disconnect();
    bool GetList (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool GetDatabases ([MarshalAs (UnmanagedType.LPWStr)] String result);
    bool GetNodes (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool GetIndexFields (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool SetIndexFields (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String label,
      [MarshalAs (UnmanagedType.LPWStr)] String value,
      [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool GetObjectTypes (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool GetObjectClasses (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool Upload (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String name,
      [MarshalAs (UnmanagedType.LPWStr)] String type,
      [MarshalAs (UnmanagedType.LPWStr)] String path);
    bool Download (
      [MarshalAs (UnmanagedType.LPWStr)] String id,
      [MarshalAs (UnmanagedType.LPWStr)] String path);
    bool Delete ([MarshalAs (UnmanagedType.LPWStr)] String id);
    bool GetLastError ([MarshalAs (UnmanagedType.LPWStr)] String result);
    void ClearLastError();
    bool GetAuthorizationUrl ([MarshalAs (UnmanagedType.LPWStr)] String result);
    bool GetAccessToken (
      [MarshalAs (UnmanagedType.LPWStr)] String request,
      [MarshalAs (UnmanagedType.LPWStr)] String result);
    bool SetCustomApp (
      [MarshalAs (UnmanagedType.LPWStr)] String appId,
      [MarshalAs (UnmanagedType.LPWStr)] String appSecret);
  }

  /// <summary>
  /// With ClassInterfaceType.None no automatic class interface is generated, so COM clients reach
  /// these methods only through IConfig.
  /// </summary>
  [ClassInterface (ClassInterfaceType.None), Guid ("9b64059b-d174-473d-b621-92dc4da1e8ef"),
   ComVisible (true)]
  public class Config : IConfig {
    /// <summary>
    /// Creates a namespace-less element and appends it as the document root. An XmlDocument accepts
    /// only one root element, so each reply calls this overload once. An empty value leaves the
    /// element with no text.
    /// </summary>
    static XmlNode AddXmlElement (XmlDocument parent, String name, String value) {
      var element = parent.AppendChild (parent.CreateNode (XmlNodeType.Element, name, ""));
      if (value != "")
        element.InnerText = value;
      return element;
    }

    /// <summary>
    /// Nested-element variant that creates the node through the parent's owning document and
    /// returns it so attributes or children can be added.
    /// </summary>
    static XmlNode AddXmlElement (XmlNode parent, String name, String value) {
      var element = parent.AppendChild (parent.OwnerDocument.CreateNode (XmlNodeType.Element, name, ""));
      if (value != "")
        element.InnerText = value;
      return element;
    }

    /// <summary>
    /// Does nothing when the node cannot carry attributes or has no owning document. An empty value
    /// still produces the attribute, with an empty string as its value.
    /// </summary>
    static void AddXmlAttribute (XmlNode element, String name, String value) {
      if (element.Attributes != null && element.OwnerDocument != null) {
        var attribute = element.Attributes.Append ((XmlAttribute)element.OwnerDocument.
                                                     CreateNode (XmlNodeType.Attribute, name, ""));
        if (value != "")
          attribute.Value = value;
      }
    }

    /// <summary>
    /// Every method of this COM object uses this single instance, so state set by Load,
    /// SetParameter, Connect or a failed call is kept between calls.
    /// </summary>
    readonly DrareNo.Api.Config _config = new DrareNo.Api.Config();

    public bool Load (String file) {
      return _config.Load (file);
    }

    public bool SetParameter (String label, String value) {
      return _config.SetParameter (label, value);
    }

    /// <summary>
    /// Writes the raw parameter value, not XML, to the file at `result`. On any exception it logs
    /// and returns false.
    /// </summary>
    public bool GetParameter (String label, String result) {
      try {
        var value = _config.GetParameter (label);
        var writer = new StreamWriter (result);
        writer.Write (value);
        writer.Close();
        return true;
      }
      catch (Exception ex) {
        Logger.TraceException (ex);
      }
      return false;
    }

    public bool Connect() {
      return _config.Connect();
    }

    public bool Disconnect() {
      return _config.Disconnect();
    }

    /// <summary>
    /// Each returned string becomes an &lt;item&gt; child of the &lt;items&gt; root. An empty list
    /// still produces a file containing only the root.
    /// </summary>
    public bool GetList (String id, String result) {
      try {
        var objectTypes = _config.GetList (id);
        var response    = new XmlDocument();
        var items       = AddXmlElement (response, "items", "");
        foreach (var objectType in objectTypes)
          AddXmlElement (items, "item", objectType);
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Logger.TraceException (ex);
      }
      return false;
    }

    /// <summary>
    /// Builds a &lt;nodes&gt; reply ordered by name using an insertion sort.
    /// </summary>
    public bool GetNodes (String id, String result) {
      try {
        var nodes = _config.GetNodes (id);
        // sort nodes according to name
        var sorted = new List<Node>();
        foreach (var node in nodes) {
          var name = node.Name;
          // Each node goes before the first sorted entry whose name compares strictly greater,
          // ignoring case with invariant culture. Equal names therefore keep their input order.
          // Example: input "b", "A", "a" gives "b", then "A","b", then "A","a","b".
          for (var i = 0; i < sorted.Count; i++)
            if (String.Compare (name, sorted[i].Name,
                StringComparison.InvariantCultureIgnoreCase) < 0) {
              sorted.Insert (i, node);
              // Clearing `name` marks the node as already inserted so the append below is skipped.
              name = null;
              break;
            }
          if (name != null)
            sorted.Add (node);
        }
        // create response document
        var response = new XmlDocument();
        var results  = AddXmlElement (response, "nodes", "");
        foreach (var node in sorted) {
          var child = AddXmlElement (results, "node", "");
          AddXmlAttribute (child, "ID", node.Id);
          AddXmlAttribute (child, "name", node.Name);
          AddXmlAttribute (child, "path", node.Path);
          AddXmlAttribute (child, "type", node.Type);
          AddXmlAttribute (child, "icon", node.Icon);
          // Booleans are written as lowercase "true"/"false" text, as in the other replies.
          AddXmlAttribute (child, "selectable", node.Selectable ? "true" : "false");
        }
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Logger.TraceException (ex);
      }
      return false;
    }

    /// <summary>
    /// Applies the same stable case-insensitive insertion sort as GetNodes, here over an array, and
    /// writes a &lt;databases&gt; reply. Failures are logged through Core.Log at CRITICAL level,
    /// not through Logger.TraceException.
    /// </summary>
    public bool GetDatabases (String result) {
      try {
        var databases = _config.GetDatabases();
        // sort databases according to name
        var sorted = new List<Database>();
        for (var index = 0; index < databases.Length; index++) {
          var name = databases[index].Name;
          for (var i = 0; i < sorted.Count; i++)
            if (String.Compare (name, sorted[i].Name,
                StringComparison.InvariantCultureIgnoreCase) < 0) {
              sorted.Insert (i, databases[index]);
              name = null;
              break;
            }
          if (name != null)
            sorted.Add (databases[index]);
        }
        var response  = new XmlDocument();
        var documentDatabases = AddXmlElement (response, "databases", "");
        foreach (var database in sorted) {
          var childDatabase = AddXmlElement (documentDatabases, "database", "");
          AddXmlAttribute (childDatabase, "ID", database.Id);
          AddXmlAttribute (childDatabase, "name", database.Name);
        }
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Core.Log (ErrorLevel.CRITICAL, "GetDatabases", ex);
      }
      return false;
    }

    /// <summary>
    /// Writes one &lt;indexField&gt; per field, with its properties as attributes.
    /// </summary>
    public bool GetIndexFields (String id, String result) {
      try {
        var indexFields = _config.GetIndexFields (id);
        var response    = new XmlDocument();
        var results     = AddXmlElement (response, "indexFields", "");
        foreach (var indexField in indexFields) {
          var field = AddXmlElement (results, "indexField", "");
          AddXmlAttribute (field, "ID", indexField.Id);
          AddXmlAttribute (field, "name", indexField.Name);
          AddXmlAttribute (field, "type", indexField.Type);
          AddXmlAttribute (field, "list", indexField.List);
          // The link attribute is emitted only when a link is set, whereas list is always emitted.
          if (!String.IsNullOrEmpty (indexField.Link))
            AddXmlAttribute (field, "link", indexField.Link);
          // A field counts as external when its flag is set or it is backed by a list. Example:
          // External false with List "x" gives external="true".
          var isExternal = indexField.External || !String.IsNullOrEmpty (indexField.List);
          AddXmlAttribute (field, "external", isExternal ? "true" : "false");
          AddXmlAttribute (field, "required", indexField.Required ? "true" : "false");
          AddXmlAttribute (field, "multiple", indexField.Multiple ? "true" : "false");
          AddXmlAttribute (field, "dependent", indexField.Dependent ? "true" : "false");
          AddXmlAttribute (field, "multiline", indexField.Multiline ? "true" : "false");
          AddXmlAttribute (field, "forbidden", indexField.Forbidden ? "true" : "false");
          AddXmlAttribute (field, "unique", indexField.Unique ? "true" : "false");
          AddXmlAttribute (field, "hidden", indexField.Hidden ? "true" : "false");
        }
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Logger.TraceException (ex);
      }
      return false;
    }

    /// <summary>
    /// Passes id, label and value to the wrapped SetIndexFields and writes the returned fields in
    /// the same shape as GetIndexFields. It adds each field's value as element text and emits no
    /// multiline attribute.
    /// </summary>
    public bool SetIndexFields (String id, String label, String value, String result) {
      try {
        var indexFields = _config.SetIndexFields (id, label, value);
        var response    = new XmlDocument();
        var results     = AddXmlElement (response, "indexFields", "");
        foreach (var indexField in indexFields) {
          // A null or empty value is passed as "", so the element gets no text.
          var field = AddXmlElement (results, "indexField", String.IsNullOrEmpty (indexField.Value) ? "" : indexField.Value);
          AddXmlAttribute (field, "ID", indexField.Id);
          AddXmlAttribute (field, "name", indexField.Name);
          AddXmlAttribute (field, "type", indexField.Type);
          AddXmlAttribute (field, "list", indexField.List);
          if (!String.IsNullOrEmpty (indexField.Link))
            AddXmlAttribute (field, "link", indexField.Link);
          var isExternal = indexField.External || !String.IsNullOrEmpty (indexField.List);
          AddXmlAttribute (field, "external", isExternal ? "true" : "false");
          AddXmlAttribute (field, "required", indexField.Required ? "true" : "false");
          AddXmlAttribute (field, "multiple", indexField.Multiple ? "true" : "false");
          AddXmlAttribute (field, "dependent", indexField.Dependent ? "true" : "false");
          AddXmlAttribute (field, "forbidden", indexField.Forbidden ? "true" : "false");
          AddXmlAttribute (field, "unique", indexField.Unique ? "true" : "false");
          AddXmlAttribute (field, "hidden", indexField.Hidden ? "true" : "false");
        }
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Logger.TraceException (ex);
      }
      return false;
    }

    /// <summary>
    /// Writes an &lt;objectTypes&gt; reply. IsRoot maps to the root attribute, and model and
    /// content are copied as they are.
    /// </summary>
    public bool GetObjectTypes (String id, String result) {
      try {
        var objectTypes = _config.GetObjectTypes (id);
        var response    = new XmlDocument();
        var items       = AddXmlElement (response, "objectTypes", "");
        foreach (var objectType in objectTypes) {
          var child = AddXmlElement (items, "objectType", "");
          AddXmlAttribute (child, "ID", objectType.Id);
          AddXmlAttribute (child, "name", objectType.Name);
          AddXmlAttribute (child, "icon", objectType.Icon);
          AddXmlAttribute (child, "root", objectType.IsRoot ? "true" : "false");
          AddXmlAttribute (child, "model", objectType.Model);
          AddXmlAttribute (child, "content", objectType.Content);
        }
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Core.Log (ErrorLevel.CRITICAL, "GetObjectTypes", ex);
      }
      return false;
    }

    /// <summary>
    /// Writes an &lt;objectClasses&gt; reply in the same way as GetObjectTypes, without root or
    /// content.
    /// </summary>
    public bool GetObjectClasses (String id, String result) {
      try {
        var objectClasses = _config.GetObjectClasses (id);
        var response      = new XmlDocument();
        var items         = AddXmlElement (response, "objectClasses", "");
        foreach (var objectClass in objectClasses) {
          var child = AddXmlElement (items, "objectClass", "");
          AddXmlAttribute (child, "ID", objectClass.Id);
          AddXmlAttribute (child, "name", objectClass.Name);
          AddXmlAttribute (child, "icon", objectClass.Icon);
          AddXmlAttribute (child, "model", objectClass.Model);
        }
        response.Save (result);
        return true;
      }
      catch (Exception ex) {
        Core.Log (ErrorLevel.CRITICAL, "GetObjectClasses", ex);
      }
      return false;
    }

    /// <summary>
    /// Upload, Download and Delete forward directly and return the wrapped result without catching
    /// exceptions here.
    /// </summary>
    public bool Upload (String id, String name, String type, String path) {
      return _config.Upload (id, name, type, path);
    }

    public bool Download (String id, String path) {
      return _config.Download (id, path);
    }

    public bool Delete (String id) {
      return _config.Delete (id);
    }

    /// <summary>
    /// Writes &lt;error level="n" code="n"&gt; with &lt;text&gt; and &lt;message&gt; children.
    /// Level and code are cast to int, so an enum member whose value is 2 is written as level="2".
    /// </summary>
    public bool GetLastError (String result) {
      try {
        var e = _config.GetLastError();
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
      _config.ClearLastError();
    }

    /// <summary>
    /// Unlike the XML replies, this has no catch block: an exception from the wrapped call or from
    /// opening the file reaches the caller. It returns true whenever it completes, and the writer
    /// is disposed by the using block.
    /// </summary>
    public bool GetAuthorizationUrl (String result) {
      var response = _config.GetAuthorizationUrl();
      using (var writer = new StreamWriter (result)) {
        writer.Write (response);
      }
      return true;
    }

    /// <summary>
    /// Passes `request` through and writes the returned text to the `result` file. Exceptions are
    /// not caught, and true is returned whenever the write completes.
    /// </summary>
    public bool GetAccessToken (String request, String result) {
      var response = _config.GetAccessToken (request);
      using (var writer = new StreamWriter (result)) {
        writer.Write (response);
      }
      return true;
    }

    public bool SetCustomApp (String appId, String appSecret) {
      return _config.SetCustomApp (appId, appSecret);
    }
  }
}
