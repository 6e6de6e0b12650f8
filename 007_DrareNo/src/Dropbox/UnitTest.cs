/*
 * Runs an end-to-end check of the Dropbox output path against a live account and records each step
 * through the test harness in the base class. Test rebuilds the config and wrapper, loads earlier
 * results, selects the ut_dropbox configuration and clears leftovers. It then runs a fixed
 * sequence: connect, send single- and multi-file documents to the root, an existing folder, a new
 * folder and rule-chosen folders, download some back, and delete everything. Each send uses a
 * fresh OutputApi, while the checks, downloads and deletions share one wrapper. Each case sits
 * between StartTestCase and EndTestCase, and results are saved as XML and HTML at the end.
 */
using System;
using System.Collections.Generic;
using System.IO;
using RestSharp;
using System.Resources;
using System.Security.Cryptography;

namespace DrareNo.DropBox
{
  /// <summary>
  /// Supplies its own Config and Wrapper to the base class through the overridden properties, so
  /// base-class logging and the tests use the same instances.
  /// </summary>
  class UnitTest : DrareNo.UnitTest
  {
    /// <summary>
    /// Remote folder used by the existing-folder cases; its paths are built as "/" + folder +
    /// "/name".
    /// </summary>
    private string folder = "Folder";
    static string root = "c:\\unitTest";
    /// <summary>
    /// Log path given both to the config in Test and to every OutputApi instance.
    /// </summary>
    static string logFile = "c:\\ic.log";
    /// <summary>
    /// Directory holding the XML configuration files passed to OutputApi.Initialize.
    /// </summary>
    static string data = "c:\\program files (x86)\\drareno\\data";
    /// <summary>
    /// Directory holding the source TIF pages that are sent.
    /// </summary>
    static string input = "c:\\program files (x86)\\drareno\\input";

    internal Config config = new Config();
    /// <summary>
    /// The wrapper must be built from the config it logs through, so both are created together here
    /// and again in Test.
    /// </summary>
    internal Wrapper wrapper = null;
    public UnitTest()
    {
      // Building the wrapper here means the Wrapper property is not null once construction
      // finishes.
      wrapper = new Wrapper(config);
    }

    /// <summary>
    /// These read the fields on every call, so when Test reassigns config and wrapper, Log and the
    /// harness pick up the new instances.
    /// </summary>
    internal override DrareNo.Config Config
    {
      get { return config; }
    }
    internal override DrareNo.Wrapper Wrapper
    {
      get { return wrapper; }
    }
    /// <summary>
    /// Reports whether wrapper.Connect succeeded. Any exception is logged with the
    /// invalidConnection code and turned into false, so the run goes on.
    /// </summary>
    public bool TestConnection()
    {
      bool b = false;
      try
      {
        b = wrapper.Connect();
      }
      catch (Exception e)
      {
        config.Log(ErrorLevel.error, ErrorCode.Exception, "invalidConnection", e);
      }
      return b;
    }

    /// <summary>
    /// Sends with the plain "document" type; the conditional cases use the four-argument form to
    /// pick type1 to type3.
    /// </summary>
    public bool TestSendingDocuments(string configFile, 
                                     string docName, 
                                     List<string> files)
    {
      return TestSendingDocuments(configFile,docName,"document",files);
    }

    /// <summary>
    /// Sends three objects named docName_1, docName_2 and docName_3, each built from the same file
    /// list, through a new OutputApi configured by configFile. For example, ut_root_sf_doc yields
    /// ut_root_sf_doc_1 to ut_root_sf_doc_3. Returns false if Initialize fails, and the &amp;&amp;
    /// chain stops at the first AddObject that fails, so later names are not sent.
    /// </summary>
    public bool TestSendingDocuments(string configFile, 
                                     string docName, 
                                     string docType,
                                     List<string> files)
    {
      OutputApi api = new OutputApi();
      bool b = false;
      
      try
      {
        if (!api.Initialize(configFile, logFile, null))
          return false;      
        b = api.AddObject(docType, docName + "_1", files) &&
            api.AddObject(docType, docName + "_2", files) &&
            api.AddObject(docType, docName + "_3", files);
        // Finalize runs whether or not the adds succeeded, as long as none of them threw.
        api.Finalize();
      }
      catch (Exception e)
      {
        // Logged through the api's own config, not this class's config; b keeps whatever value it
        // had when the exception was thrown.
        api.config.Log(ErrorLevel.error, ErrorCode.Exception, "invalidConnection", e);
      }
      return b;
    }

    /// <summary>
    /// Deletes any local copy first, so the File.Exists check can only pass if wrapper.Download
    /// wrote the file. The copy is removed again afterward so the next call starts clean. ID is a
    /// remote path, as the calls in Test show.
    /// </summary>
    public bool TestDownload(string ID,string path)
    {
      bool b = false;

      // delete local file first
      if (File.Exists(path)) 
        File.Delete(path);

      // download file
      b = wrapper.Download(ID, path);
      // The case needs both the wrapper's return value and the file on disk.
      b &= File.Exists(path);

      // delete local file
      if (File.Exists(path))
        File.Delete(path);

      return b;
    }

    /// <summary>
    /// Removes the six root objects made by the root send cases; &amp;&amp; stops at the first
    /// DeleteObject that returns false and skips the rest.
    /// </summary>
    public bool DeleteFromRoot()
    {
      return
           wrapper.DeleteObject("/ut_root_sf_doc_1.TIF")
        && wrapper.DeleteObject("/ut_root_sf_doc_2.TIF")
        && wrapper.DeleteObject("/ut_root_sf_doc_3.TIF")
        && wrapper.DeleteObject("/ut_root_mf_doc_1.TIF")
        && wrapper.DeleteObject("/ut_root_mf_doc_2.TIF")
        && wrapper.DeleteObject("/ut_root_mf_doc_3.TIF")
        ;      
    }

    /// <summary>
    /// Removes the single- and multi-file names _1 to _3 from each of ut_folder, ut_folder1 to
    /// ut_folder3 and the folder named by the folder field: 30 paths, stopping at the first false.
    /// </summary>
    public bool DeleteFromFolders()
    {
      return
             wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_3.TIF")
          && wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_3.TIF")
          && wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_3.TIF")
          && wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_3.TIF")
          && wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_3.TIF")
          && wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_3.TIF")
          && wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_3.TIF")
          && wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_1.TIF")
          && wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_2.TIF")
          && wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_3.TIF")
          && wrapper.DeleteObject("/"+folder+"/ut_folder_sf_doc_1.TIF")
          && wrapper.DeleteObject("/"+folder+"/ut_folder_sf_doc_2.TIF")
          && wrapper.DeleteObject("/"+folder+"/ut_folder_sf_doc_3.TIF")
          && wrapper.DeleteObject("/"+folder+"/ut_folder_mf_doc_1.TIF")
          && wrapper.DeleteObject("/"+folder+"/ut_folder_mf_doc_2.TIF")
          && wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_3.TIF");

    }

    /// <summary>
    /// Removes the four ut_folder folders; Test runs it only after DeleteFromFolders. The folder
    /// named by the folder field is not in this list.
    /// </summary>
    public bool DeleteFolders()
    {
      return wrapper.DeleteObject("/ut_folder")
          && wrapper.DeleteObject("/ut_folder1")
          && wrapper.DeleteObject("/ut_folder2")
          && wrapper.DeleteObject("/ut_folder3");
    }
    /// <summary>
    /// The order of cases matters: downloads and deletions rely on objects created by the earlier
    /// send cases.
    /// </summary>
    public void Test()
    {      
      bool b = false;      

      // The new config gets the log file before the wrapper is built from it, replacing the
      // instances made by the constructor.
      config = new Config();
      config.logFile = logFile;
      wrapper = new Wrapper(config);

      DateTime now = DateTime.Now;
      Load();

      // If ut_dropbox is not among the loaded configurations, no per-case results are stored,
      // though the pass and fail counts still rise.
      StartTestConfig("ut_dropbox");
      wrapper.Connect();
      // Clears leftovers from an earlier run. This is logged but not counted as a test case, and
      // because && stops at the first false, one failed root deletion skips the folder cleanup.
      b = DeleteFromRoot()
          && DeleteFromFolders()
          && DeleteFolders();
      Log("Initialize " + (b ? "OK" : "FAIL"));

      // valid logon
      StartTestCase("connect_valid_credentials");
      b = TestConnection();
      EndTestCase(b, "Connection with valid credentials " + (b ? "OK" : "FAIL"));

      // Reused across cases; each case clears it before adding its pages.
      List<string> files = new List<string>();

      // send single-page documents to root
      wrapper.Connect();
      StartTestCase("send_sf_root");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      // One-page documents ut_root_sf_doc_1 to _3; the checks then expect each at the root under a
      // .TIF name with a non-empty remote ID.
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsToRoot.xml", "ut_root_sf_doc", files);
      // &= still runs the node checks when the send failed, and the case passes only if both the
      // send and the checks succeed.
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing one single file to the root " + (b ? "OK" : "FAIL"));

      // send multi-page documents to root
      StartTestCase("send_mf_root");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      files.Add(input + "\\document1\\00000002.TIF");
      files.Add(input + "\\document1\\00000003.TIF");
      // Same pattern with three pages per document under the mf names.
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsToRoot.xml", "ut_root_mf_doc", files);
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing multiple files to the root " + (b ? "OK" : "FAIL"));

      // download files from root
      StartTestCase("download_root");
      // Downloads the three single-file root documents to fixed local paths, stopping at the first
      // failure.
      b = TestDownload("/ut_root_sf_doc_1.TIF", "c:\\test1.TIF")
          && TestDownload("/ut_root_sf_doc_2.TIF", "c:\\test2.TIF")
          && TestDownload("/ut_root_sf_doc_3.TIF", "c:\\test3.TIF");
      EndTestCase(b, "Download documents from the root " + (b ? "OK" : "FAIL"));


      // send single-page documents to existing folder
      StartTestCase("send_sf_existing_folder");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      // The SendingDocumentsToFolder configuration is expected to place documents in the folder
      // named by the folder field.
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsToFolder.xml", "ut_folder_sf_doc", files);
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/"+folder+"/ut_folder_sf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing one single file to an existing folder " + (b ? "OK" : "FAIL"));

      // send multi-page documents to existing folder
      StartTestCase("send_mf_existing_folder");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      files.Add(input + "\\document1\\00000002.TIF");
      files.Add(input + "\\document1\\00000003.TIF");
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsToFolder.xml", "ut_folder_mf_doc", files);
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/"+folder+"/ut_folder_mf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing multiple files to an existing folder " + (b ? "OK" : "FAIL"));

      // download files from folder
      StartTestCase("download_folder");
      b = TestDownload("/" + folder + "/ut_folder_sf_doc_1.TIF", "c:\\test1.TIF")
          && TestDownload("/" + folder + "/ut_folder_sf_doc_2.TIF", "c:\\test2.TIF")
          && TestDownload("/" + folder + "/ut_folder_sf_doc_3.TIF", "c:\\test3.TIF");
      EndTestCase(b, "Download documents from a folder " + (b ? "OK" : "FAIL"));

      // send single-page documents to new folder
      StartTestCase("send_sf_new_folder");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      // Reuses the ut_folder_sf_doc names, but the checks look under ut_folder, which
      // DeleteFolders removes later.
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsToNewFolder.xml", "ut_folder_sf_doc", files);
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing one single file to a new folder " + (b ? "OK" : "FAIL"));

      // send multi-page documents to new folder
      StartTestCase("send_mf_new_folder");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      files.Add(input + "\\document1\\00000002.TIF");
      files.Add(input + "\\document1\\00000003.TIF");
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsToNewFolder.xml", "ut_folder_mf_doc", files);
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing multiple files to a new folder " + (b ? "OK" : "FAIL"));

      // send single-page documents with conditional rules
      StartTestCase("send_sf_conditional");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      // Three sends under one configuration with type1, type2 and type3. Each send creates _1 to
      // _3, and the checks expect _1 in ut_folder1, _2 in ut_folder2 and _3 in ut_folder3.
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type1", files)
        && TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type2", files)
        && TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type3", files);
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder1/ut_folder_sf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder2/ut_folder_sf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder3/ut_folder_sf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing one single file with multiple conditional ruleset " + (b ? "OK" : "FAIL"));

      // send multi-page documents with conditional rules
      StartTestCase("send_mf_conditional");
      files.Clear();
      files.Add(input + "\\document1\\00000001.TIF");
      files.Add(input + "\\document1\\00000002.TIF");
      files.Add(input + "\\document1\\00000003.TIF");
      // Same rule-based routing with three-page documents under the mf names.
      b = TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type1", files)
        && TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type2", files)
        && TestSendingDocuments(data + "\\ut_dropbox_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type3", files);
      b &= !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder1/ut_folder_mf_doc_1.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder2/ut_folder_mf_doc_2.TIF").ID)
        && !string.IsNullOrEmpty(wrapper.GetNode("/ut_folder3/ut_folder_mf_doc_3.TIF").ID);
      EndTestCase(b, "Sending documents containing multiple files with multiple conditional ruleset " + (b ? "OK" : "FAIL"));

      // delete all files in root
      StartTestCase("delete_from_root");
      // Deletion cases come last because they remove what the earlier cases created and checked.
      b = DeleteFromRoot();
      EndTestCase(b, "Deleting documents from the root " + (b ? "OK" : "FAIL"));

      // delete all files in folders
      StartTestCase("delete_from_folders");
      b = DeleteFromFolders();
      EndTestCase(b, "Deleting documents from existing folder(s) " + (b ? "OK" : "FAIL"));

      // delete all empty folders
      StartTestCase("delete_folders");
      b = DeleteFolders();
      EndTestCase(b, "Deleting (empty) folders " + (b ? "OK" : "FAIL"));

      DateTime end = DateTime.Now;
      // hh is a 12-hour clock, and MM-dd gives month then day.
      Log("Started at " + string.Format("{0:hh:mm:ss MM-dd}",now));
      Log("Completed at " + string.Format("{0:hh:mm:ss MM-dd}",end));
      TimeSpan span = end.Subtract(now);      
      // TotalMinutes with up to two decimals; for example, a run of 3 min 27 s logs 3.45.
      Log(string.Format("Duration {0:0.##} minutes",span.TotalMinutes));
      // pass and fail are base-class counters raised by every EndTestCase, whether or not the
      // result was stored.
      Log(string.Format("Passed: {0} Failed: {1} ", pass, fail));     

      // Stamps the configuration's finish time before Save, so its started and finished attributes
      // can be written.
      EndTestConfig();
      Save();
      SaveHtml("c:\\unittest.html");
    }
  }
}
