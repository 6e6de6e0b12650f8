/*
 * Runs an end-to-end test of the Google Docs output. UnitTest connects a Wrapper with test
 * credentials and first removes leftovers from earlier runs. It then runs named cases: logins with
 * good and bad credentials, uploads through OutputApi driven by XML configuration files, checks
 * that each upload is found by Wrapper.GetNode, and finally deletes what it created. Test must run
 * these steps in order, because the lookups read the uploads and the deletions clean up after all
 * of them. myHttpRequestFactory builds HTTP requests that go through a settable web proxy.
 */
using System;
using System.IO;
using System.Collections.Generic;
using Google.GData.Client;
using Google.Documents;
using Google.GData.Documents;
using System.Net;

namespace DrareNo.GoogleDocs
{
  #region class UnitTest : DrareNo.UnitTest
  /// <summary>
  /// Test harness for the Google Docs output. StartTestCase, EndTestCase, Log, Load, Save and the
  /// pass and fail members are inherited, and the base class reaches this class's objects through
  /// the overridden Config and Wrapper properties.
  /// </summary>
  class UnitTest : DrareNo.UnitTest
  {
    /// <summary>
    /// Valid account used by the positive login case, the cleanup connection and the send cases.
    /// Each negative case pairs one _fail value with one valid value, so it tests exactly one wrong
    /// field.
    /// </summary>
    string username_pass = "test.user@mail.example";
    string password_pass = "<password>";
    string username_fail = "invalidUsername";
    string password_fail = "invalidPassword";
    /// <summary>
    /// Folder under which the existing-folder cases expect ut_folder_ documents to appear.
    /// DeleteFromFolders builds paths from it too, so both follow any change here.
    /// </summary>
    string folder = "Folder";

    static string root = "c:\\unitTest";
    /// <summary>
    /// Log file given both to the Config built in Test and to every OutputApi that
    /// TestSendingDocuments initializes.
    /// </summary>
    static string logFile = "c:\\ic.log";
    /// <summary>
    /// Directory holding the ut_googledocs_*.xml configuration files passed to
    /// OutputApi.Initialize.
    /// </summary>
    static string data = "c:\\program files (x86)\\drareno\\data";
    /// <summary>
    /// Directory holding invoice.PDF, the only input file the send cases upload.
    /// </summary>
    static string input = "c:\\program files (x86)\\drareno\\input";

    #region properties

    /// <summary>
    /// Created with the instance so the constructor can hand it to the Wrapper. Test swaps in a
    /// fresh Config with LogFile set before doing any work.
    /// </summary>
    internal Config config = new Config();
    internal Wrapper wrapper = null;

    #endregion
    #region public UnitTest()
    /// <summary>
    /// Builds the wrapper over the field-initialized config, so the Config and Wrapper properties
    /// return a matching pair even before Test runs.
    /// </summary>
    public UnitTest()
    {
      wrapper = new Wrapper(config);
    }
    #endregion

    #region internal override DrareNo.Config Config
    internal override DrareNo.Config Config
    {
      get
      {
        return config;
      }
    }
    #endregion
    #region internal override DrareNo.Wrapper Wrapper
    internal override DrareNo.Wrapper Wrapper
    {
      get
      {
        return wrapper;
      }
    }
    #endregion

    #region public bool TestConnectionWithCredentials(string username, string password)
    /// <summary>
    /// Sets credentials on the shared wrapper and returns the result of Connect. An exception is
    /// logged and reported as false, so the negative cases treat a throwing connect as a rejected
    /// login. The username and password stay set on the wrapper after this returns.
    /// </summary>
    public bool TestConnectionWithCredentials( string username, string password )
    {
      bool pass = false;
      try
      {
        wrapper.SetParameter("username", username);
        wrapper.SetParameter("password", password);
        pass = wrapper.Connect();
      }
      catch (System.Exception x)
      {
        config.Log(ErrorLevel.ERROR, ErrorCode.ERROR06, "invalidConnection", x);
      }
      return pass;
    }
    #endregion
    #region public bool TestSendingDocuments(string configFile, string docName, List<string> files )
    /// <summary>
    /// Defaults docType to "document", which the root and folder cases use. The conditional cases
    /// pass type1 to type3 instead.
    /// </summary>
    public bool TestSendingDocuments(string configFile, string docName, System.Collections.Generic.List<string> files)
    {
      return TestSendingDocuments(configFile, docName, "document", files);
    }
    #endregion
    #region public bool TestSendingDocuments(string configFile, string docName, string docType, List<string> files)
    /// <summary>
    /// Uploads three objects named docName_1, docName_2 and docName_3, each holding every file in
    /// files. For example, docName ut_root_sf_doc yields ut_root_sf_doc_1 to _3, which Test later
    /// looks up as /ut_root_sf_doc_1.PDF and so on. The &amp;&amp; chain stops at the first
    /// AddObject that returns false. Exceptions are logged through the api's own config, not
    /// through this class's config.
    /// </summary>
    public bool TestSendingDocuments(string configFile, string docName, string docType, System.Collections.Generic.List<string> files)
    {
      // A new OutputApi per call, so each call initializes from its own configFile and is released
      // separately.
      OutputApi api = new OutputApi();
      bool pass = false;
      try
      {
        // If Initialize fails, this returns before Release is reached. If anything in the try
        // block throws, Release is skipped as well and pass stays at its last value.
        if (!api.Initialize(configFile, logFile, null)) return false;
        pass = api.AddObject(docType, docName + "_1", files) &&
               api.AddObject(docType, docName + "_2", files) &&
               api.AddObject(docType, docName + "_3", files);
        api.Release();
      }
      catch (System.Exception x)
      {
        api.config.Log(ErrorLevel.ERROR, ErrorCode.ERROR06, "invalidConnection", x);
      }
      return pass;
    }
    #endregion
    #region private bool DeleteFromRoot()
    /// <summary>
    /// Removes the root-level documents created by the send_sf_root and send_mf_root cases. The
    /// &amp;&amp; chain stops at the first DeleteObject that returns false, so later names are not
    /// attempted and the result is false.
    /// </summary>
    private bool DeleteFromRoot()
    {
      return wrapper.DeleteObject("/ut_root_sf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_root_sf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_root_sf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_root_mf_doc_3.PDF");
    }
    #endregion
    #region private bool DeleteFromFolders()
    /// <summary>
    /// Removes documents from ut_folder, ut_folder1 to ut_folder3 and the folder named by the
    /// folder field. Because the &amp;&amp; chain stops at the first false result, a failure early
    /// in the list leaves every later document in place.
    /// </summary>
    private bool DeleteFromFolders()
    {
      return wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_3.PDF") &&

             wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_3.PDF") &&

             wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_3.PDF") &&

             wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_3.PDF") &&

             wrapper.DeleteObject("/" + folder + "/ut_folder_sf_doc_1.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_sf_doc_2.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_sf_doc_3.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_3.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_1.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_2.PDF") &&
             wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_3.PDF");
    }
    #endregion
    #region private bool DeleteFolders()
    /// <summary>
    /// Deletes only the four ut_ folders; the folder named by the folder field is left, since the
    /// existing-folder cases rely on it. Both callers run this after DeleteFromFolders, so the
    /// folders have had their test documents removed first.
    /// </summary>
    private bool DeleteFolders()
    {
      return wrapper.DeleteObject("/ut_folder") &&
             wrapper.DeleteObject("/ut_folder1") &&
             wrapper.DeleteObject("/ut_folder2") &&
             wrapper.DeleteObject("/ut_folder3");
    }
    #endregion

    #region Test
    /// <summary>
    /// ConnectValidCredentials : Connect with valid username and password
    /// ConnectInvalidUsername : Connect with valid password but invalid username
    /// ConnectInvalidPassword : Connect with valid username but invalid password
    /// SendSingleFileToRoot : Send a single document containing one file to root
    /// SendMultiFilesToRoot : Send a single document containing multiple files to root
    /// SendSingleFileToExistingFolder : Send a single document containing one file to an existing folder
    /// SendMultiFilesToExistingFolder : Send a single document containing multiple files to an existing folder
    /// SendSingleFileToNewFolder : Send a single document containing one file to a new folder
    /// SendMultiFilesToNewFolder : Send a single document containing multiple files to a new folder
    /// SendSingleFileConditional : Send multiple documents containing one file to different folders using conditions
    /// SendMultiFilesConditional : Send multiple documents containing multiple files to different folders using conditions
    /// DeleteFromRoot            : Delete ut_root_xxx documents
    /// DeleteFromExistingFolder  : Delete ut_folder_xxx documents
    /// DeleteFolders             : Delete folders
    /// </summary>
    public void Test()
    {
      bool pass = false;

      // Replaces the constructor's pair so this run logs to logFile. The overridden properties
      // then return these new instances.
      config = new Config();
      config.LogFile = logFile;
      wrapper = new Wrapper(config);

      DateTime dtStart = DateTime.Now;

      Load();
      StartTestConfig("ut_googledocs");

      wrapper.SetParameter("username", username_pass);
      wrapper.SetParameter("password", password_pass);
      // The result of this first connect is not checked; it only lets the cleanup below reach the
      // account.
      wrapper.Connect();

      // Clears uploads left by a previous run, so the GetNode checks below cannot pass on old
      // documents. Documents go before folders. The outcome is only logged as Initialize, not
      // ended as a test case.
      pass = DeleteFromRoot() &&
             DeleteFromFolders() &&
             DeleteFolders();
      Log("Initialize " + (pass ? "OK" : "FAIL"));

      StartTestCase("connect_valid_credentials");
      pass = TestConnectionWithCredentials( username_pass, password_pass );
      EndTestCase(pass, "Connection with valid credentials " + (pass ? "OK" : "FAIL"));

      StartTestCase("connect_invalid_username");
      // Negated, so the case passes when the login fails or throws.
      pass = !TestConnectionWithCredentials( username_fail, password_pass );
      EndTestCase(pass, "Connection with invalid username " + (pass ? "OK" : "FAIL"));

      StartTestCase("connect_invalid_password");
      pass = !TestConnectionWithCredentials(username_pass, password_fail);
      EndTestCase(pass, "Connection with invalid password " + (pass ? "OK" : "FAIL"));

      List<string> files = new List<string>();
      // The last credential case left the invalid password on the wrapper. Valid credentials are
      // restored and Connect is called again before the GetNode lookups use the wrapper.
      wrapper.SetParameter( "username", username_pass );
      wrapper.SetParameter( "password", password_pass );
      wrapper.Connect();

      StartTestCase( "send_sf_root" );
      // Single-file case: one invoice.PDF per document. The multi-file cases add the same file
      // three times, so each uploaded object carries three copies.
      files.Clear(); files.Add( input + "\\invoice.PDF" );
      pass = TestSendingDocuments( data + "\\ut_googledocs_SendingDocumentsToRoot.xml", "ut_root_sf_doc", files );
      // &= on bool evaluates its right side even when the send already returned false, so all
      // three GetNode lookups still run. A document counts as present when its node Id is
      // non-empty.
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing one single file to the root " + (pass ? "OK" : "FAIL"));

      StartTestCase("send_mf_root");
      files.Clear(); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF");
      pass = TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsToRoot.xml", "ut_root_mf_doc", files);
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing multiple files to the root " + (pass ? "OK" : "FAIL"));

      StartTestCase("send_sf_existing_folder");
      files.Clear(); files.Add(input + "\\invoice.PDF");
      // Same root-style naming, but this configuration is expected to place the uploads under "/"
      // + folder.
      pass = TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsToFolder.xml", "ut_folder_sf_doc", files);
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing one single file to an existing folder " + (pass ? "OK" : "FAIL"));

      StartTestCase("send_mf_existing_folder");
      files.Clear(); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF");
      pass = TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsToFolder.xml", "ut_folder_mf_doc", files);
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing multiple files to an existing folder " + (pass ? "OK" : "FAIL"));

      StartTestCase("send_sf_new_folder");
      files.Clear(); files.Add(input + "\\invoice.PDF");
      // Same docName as the existing-folder case, but a different configuration. These checks look
      // under /ut_folder rather than the folder field's folder.
      pass = TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsToNewFolder.xml", "ut_folder_sf_doc", files);
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing one single file to a new folder " + (pass ? "OK" : "FAIL"));

      StartTestCase("send_mf_new_folder");
      files.Clear(); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF");
      pass = TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsToNewFolder.xml", "ut_folder_mf_doc", files);
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing multiple files to a new folder " + (pass ? "OK" : "FAIL"));

      StartTestCase("send_sf_conditional");
      files.Clear(); files.Add(input + "\\invoice.PDF");
      // Each of type1, type2 and type3 uploads _1, _2 and _3 through the same configuration, nine
      // uploads in all. The checks require only _1 in ut_folder1, _2 in ut_folder2 and _3 in
      // ut_folder3. The chain stops at the first call that returns false.
      pass = TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type1", files) &&
             TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type2", files) &&
             TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type3", files);
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder1/ut_folder_sf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder2/ut_folder_sf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder3/ut_folder_sf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing one single file with multiple conditional ruleset " + (pass ? "OK" : "FAIL"));

      StartTestCase("send_mf_conditional");
      files.Clear(); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF"); files.Add(input + "\\invoice.PDF"); 
      // Same three-type sequence as the single-file conditional case, with three copies of
      // invoice.PDF per object; the checks look for mf names in the same three folders.
      pass = TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type1", files) &&
             TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type2", files) &&
             TestSendingDocuments(data + "\\ut_googledocs_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type3", files);
      pass &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder1/ut_folder_mf_doc_1.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder2/ut_folder_mf_doc_2.PDF").Id) &&
              !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder3/ut_folder_mf_doc_3.PDF").Id);
      EndTestCase(pass, "Sending documents containing multiple files with multiple conditional ruleset " + (pass ? "OK" : "FAIL"));

      // The delete cases reuse the cleanup helpers and run last, after every upload.
      // delete_folders follows delete_from_folders so the folders are emptied of test documents
      // first.
      StartTestCase( "delete_from_root" );
      pass = DeleteFromRoot();
      EndTestCase( pass, "Deleting documents from the root " + ( pass ? "OK" : "FAIL" ) );

      StartTestCase("delete_from_folders");
      pass = DeleteFromFolders();
      EndTestCase(pass, "Deleting documents from existing folder(s) " + (pass ? "OK" : "FAIL"));

      StartTestCase("delete_folders");
      pass = DeleteFolders();
      EndTestCase( pass, "Deleting (empty) folders " + ( pass ? "OK" : "FAIL" ) );

      DateTime dtEnd = DateTime.Now;
      // hh gives the hour on a 12-hour clock and MM-dd gives month and day; for example, 14:05:09
      // is logged as 02:05:09 followed by the month and day.
      Log("Started at " + string.Format("{0:hh:mm:ss MM-dd}", dtStart));
      Log("Completed at " + string.Format("{0:hh:mm:ss MM-dd}", dtEnd));
      TimeSpan ts = dtEnd.Subtract(dtStart);
      // 0.## keeps up to two decimals and drops trailing zeros: 2.5 minutes logs as 2.5, 3.456 as
      // 3.46 and 4.0 as 4.
      Log(string.Format("Duration {0:0.##} minutes", ts.TotalMinutes));
      // this.pass names the inherited member; the local bool pass declared in this method shadows
      // it, so the explicit this is needed.
      Log( string.Format( "Passed: {0} Failed: {1} ", this.pass, fail ) );

      // The configuration is closed before Save and SaveHtml write the collected results.
      EndTestConfig();
      Save();
      SaveHtml( "c:\\unittest.html" );
    }
    #endregion
  }
  #endregion

  #region myHttpRequestFactory proxy

  /// <summary>
  /// Implements the GData client's ICreateHttpRequest so that every request it creates goes through
  /// the Proxy field.
  /// </summary>
  public class myHttpRequestFactory : ICreateHttpRequest
  {
    /// <summary>
    /// Read at each Create call, so a change affects only later requests. Left null, it sets
    /// HttpWebRequest.Proxy to null, which sends requests straight to the target with no proxy.
    /// </summary>
    public System.Net.WebProxy Proxy = null;
    public System.Net.HttpWebRequest Create(Uri target)
    {
      // WebRequest.Create returns an HttpWebRequest only for http and https targets. For other
      // schemes the as-cast yields null, and the next line then throws NullReferenceException, so
      // targets must use one of those schemes.
      HttpWebRequest m_webReq = (HttpWebRequest.Create(target) as HttpWebRequest);
      m_webReq.Proxy = Proxy;
      return m_webReq;
    }
  }
  #endregion
}
