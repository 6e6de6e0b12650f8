/*
 * Runs an end-to-end suite against a remote document store through Wrapper and OutputApi,
 * recording outcomes with the base class's tracking. Test loads saved definitions, selects
 * configuration ut_box, connects and removes objects left by earlier runs. It then runs the cases
 * in a fixed order: connection checks, uploads to the root, an existing folder, new folders and
 * rule-selected folders, downloads, and deletions. Order matters, because downloads read what
 * uploads created and folders are deleted only after their documents. It ends by logging timings
 * and counts and writing the XML and HTML reports.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace DrareNo.Box
{
    class UnitTest : DrareNo.UnitTest
    {
        #region Properties and Members

        /// <summary>
        /// Valid account used for every connection except the two negative cases.
        /// </summary>
        private string username_pass = "unittest.user@example.com";
        private string password_pass = "<password>";

        /// <summary>
        /// Rejected credentials for the negative cases. Each is paired with the valid other half,
        /// so only one part is wrong.
        /// </summary>
        private string username_fail = "invalidUsername";
        private string password_fail = "invalidPassword";

        /// <summary>
        /// Existing folder used by the existing-folder cases. It is emptied at the end but, unlike
        /// the ut_folder folders, not removed.
        /// </summary>
        private string folder = "Folder";

        /// <summary>
        /// Both are replaced with fresh instances at the start of Test, and the Config and Wrapper
        /// overrides return whichever instances are current.
        /// </summary>
        internal Wrapper wrapper;
        internal Config config = new Config();

        private static string root = @"c:\unitTest";
        /// <summary>
        /// logFile goes to every OutputApi session and to Test's Config, data holds the per-case
        /// XML configuration files, and input holds the TIF pages that are sent.
        /// </summary>
        private static string logFile = @"c:\ic.log";
        private static string data = @"c:\program files (x86)\drareno\data";
        private static string input = @"c:\program files (x86)\drareno\input";

        #endregion

        #region Constructors

        public UnitTest()
        {
            wrapper = new Wrapper(config);
        }

        #endregion

        #region Internal Properties and Members

        internal override DrareNo.Config Config
        {
            get
            {
                return config;
            }
        }

        internal override DrareNo.Wrapper Wrapper
        {
            get
            {
                return wrapper;
            }
        }

        #endregion

        #region Public Methods

        /// <summary>
        /// Sets both credentials on the shared wrapper and connects, so the wrapper keeps these
        /// credentials afterwards. An exception is logged as a fatal login failure and reported as
        /// false.
        /// </summary>
        public bool TestConnectionWithCredentials(string username, string password)
        {
            var ret = false;

            try
            {
                wrapper.SetParameter("username", username);
                wrapper.SetParameter("password", password);
                ret = wrapper.Connect();
            }
            catch (Exception e)
            {
                config.Log(ErrorLevel.Fatal, ErrorCode.LoginFailed, "invalidConnection", e);
            }

            return ret;
        }

        /// <summary>
        /// Uses the default object type document.
        /// </summary>
        public bool TestSendingDocuments(string configFile, string docName, List<string> files)
        {
            return TestSendingDocuments(configFile, docName, "document", files);
        }

        /// <summary>
        /// Runs one OutputApi session with its own config file, adding three objects named
        /// docName_1, docName_2 and docName_3 from the same file list. The &amp;&amp; chain stops
        /// at the first failed AddObject. Finalize runs whenever Initialize succeeded and nothing
        /// threw; a failed Initialize returns before it. Exceptions are logged and give false.
        /// </summary>
        public bool TestSendingDocuments(string configFile, string docName, string docType, List<string> files)
        {
            var api = new OutputApi();
            var ret = false;

            try
            {
                if (!api.Initialize(configFile, logFile))
                {
                    return false;
                }

                ret = api.AddObject(docType, String.Concat(docName, "_1"), files) &&
                      api.AddObject(docType, String.Concat(docName, "_2"), files) &&
                      api.AddObject(docType, String.Concat(docName, "_3"), files);

                api.Finalize();
            }
            catch (Exception e)
            {
                api.config.Log(ErrorLevel.Fatal, ErrorCode.LoginFailed, "invalidConnection", e);
            }

            return ret;
        }

        /// <summary>
        /// Removes any local copy first, so the existence check cannot pass on a stale file.
        /// Success requires both Download's result and the file's presence; the copy is then
        /// removed so the next call starts clean.
        /// </summary>
        public bool TestDownload(string ID, string path)
        {
            var ret = false;
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            ret = wrapper.Download(ID, path);
            ret &= File.Exists(path);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
            return ret;
        }

        /// <summary>
        /// Deletes the six root documents the root upload cases create. The &amp;&amp; chain stops
        /// at the first DeleteObject that returns false, leaving the rest in place.
        /// </summary>
        private bool DeleteFromRoot()
        {
            return wrapper.DeleteObject("/ut_root_sf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_root_sf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_root_sf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_root_mf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_root_mf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_root_mf_doc_3.TIF");
        }

        /// <summary>
        /// Empties all five folders used by the upload cases, six document names each (30
        /// deletions), with the same stop-at-first-failure rule.
        /// </summary>
        private bool DeleteFromFolders()
        {
            return wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder/ut_folder_sf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder/ut_folder_mf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder1/ut_folder_sf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder1/ut_folder_mf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder2/ut_folder_sf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder2/ut_folder_mf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder3/ut_folder_sf_doc_3.TIF") &&
                   wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_1.TIF") &&
                   wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_2.TIF") &&
                   wrapper.DeleteObject("/ut_folder3/ut_folder_mf_doc_3.TIF") &&
                   wrapper.DeleteObject("/" + folder + "/ut_folder_sf_doc_1.TIF") &&
                   wrapper.DeleteObject("/" + folder + "/ut_folder_sf_doc_2.TIF") &&
                   wrapper.DeleteObject("/" + folder + "/ut_folder_sf_doc_3.TIF") &&
                   wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_1.TIF") &&
                   wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_2.TIF") &&
                   wrapper.DeleteObject("/" + folder + "/ut_folder_mf_doc_3.TIF");
        }

        /// <summary>
        /// Removes the four folders the new-folder and conditional cases create; DeleteFromFolders
        /// must empty them first.
        /// </summary>
        private bool DeleteFolders()
        {
            return wrapper.DeleteObject("/ut_folder") &&
                   wrapper.DeleteObject("/ut_folder1") &&
                   wrapper.DeleteObject("/ut_folder2") &&
                   wrapper.DeleteObject("/ut_folder3");
        }

        #endregion

        #region Global Unit Test

        /// <summary>
        /// Each case is bracketed by StartTestCase and EndTestCase with an ID that must exist in
        /// the loaded definitions, and the OK/FAIL text becomes the stored result message.
        /// </summary>
        public void Test()
        {
            bool ret = false;

            // A fresh Config with the log path and a Wrapper built on it, so every later call logs
            // there.
            config = new Config();
            config.logFile = logFile;
            wrapper = new Wrapper(config);
            // Captured before loading, so the logged duration covers the whole run.
            var started = DateTime.Now;
            // Reads the default definitions. StartTestConfig succeeds only if they contain ut_box;
            // otherwise outcomes are only logged and counted.
            Load();
            StartTestConfig("ut_box");

            wrapper.SetParameter("username", username_pass);
            wrapper.SetParameter("password", password_pass);
            wrapper.Connect();

            // Clean-up of leftovers. && skips the later groups after the first failure, and the
            // outcome is only logged, not counted as a case.
            ret = DeleteFromRoot() && DeleteFromFolders() && DeleteFolders();
            Log("Initialize " + (ret ? "OK" : "FAIL"));

            StartTestCase("connect_valid_credentials");
            ret = TestConnectionWithCredentials(username_pass, password_pass);
            EndTestCase(ret, "Connection with valid credentials " + (ret ? "OK" : "FAIL"));


            StartTestCase("connect_invalid_username");
            // Negated: the case passes when the connection is refused.
            ret = !TestConnectionWithCredentials(username_fail, password_pass);
            EndTestCase(ret, "Connection with invalid username " + (ret ? "OK" : "FAIL"));

            StartTestCase("connect_invalid_password");
            ret = !TestConnectionWithCredentials(username_pass, password_fail);
            EndTestCase(ret, "Connection with invalid password " + (ret ? "OK" : "FAIL"));

            // Reconnect with valid credentials, because the negative cases left the wrapper
            // holding a wrong one.
            var files = new List<string>();
            wrapper.SetParameter("username", username_pass);
            wrapper.SetParameter("password", password_pass);
            wrapper.Connect();

            StartTestCase("send_sf_root");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsToRoot.xml", "ut_root_sf_doc", files);
            // Upload success alone is not enough: each expected remote path must resolve to a node
            // with a non-empty ID.
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_root_sf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing one single file to the root " + (ret ? "OK" : "FAIL"));

            StartTestCase("send_mf_root");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            files.Add(input + @"\document1\00000002.TIF");
            files.Add(input + @"\document1\00000003.TIF");
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsToRoot.xml", "ut_root_mf_doc", files);
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_root_mf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing multiple files to the root " + (ret ? "OK" : "FAIL"));

            StartTestCase("download_root");
            // Reads back the single-file root uploads, so it depends on send_sf_root having
            // succeeded.
            ret = TestDownload("/ut_root_sf_doc_1.TIF", @"c:\test1.TIF") &&
                  TestDownload("/ut_root_sf_doc_2.TIF", @"c:\test2.TIF") &&
                  TestDownload("/ut_root_sf_doc_3.TIF", @"c:\test3.TIF");
            EndTestCase(ret, "Download documents from the root " + (ret ? "OK" : "FAIL"));


            StartTestCase("send_sf_existing_folder");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsToFolder.xml", "ut_folder_sf_doc", files);
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_sf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing one single file to an existing folder " + (ret ? "OK" : "FAIL"));

            StartTestCase("send_mf_existing_folder");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            files.Add(input + @"\document1\00000002.TIF");
            files.Add(input + @"\document1\00000003.TIF");
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsToFolder.xml", "ut_folder_mf_doc", files);
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/" + folder + "/ut_folder_mf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing multiple files to an existing folder " + (ret ? "OK" : "FAIL"));

            StartTestCase("download_folder");
            ret = TestDownload("/" + folder + "/ut_folder_sf_doc_1.TIF", @"c:\test1.TIF") &&
                  TestDownload("/" + folder + "/ut_folder_sf_doc_2.TIF", @"c:\test2.TIF") &&
                  TestDownload("/" + folder + "/ut_folder_sf_doc_3.TIF", @"c:\test3.TIF");
            EndTestCase(ret, "Download documents from a folder " + (ret ? "OK" : "FAIL"));


            StartTestCase("send_sf_new_folder");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            // Same names as the existing-folder cases but a different config file, and the check
            // expects them under ut_folder.
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsToNewFolder.xml", "ut_folder_sf_doc", files);
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_sf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing one single file to a new folder " + (ret ? "OK" : "FAIL"));

            StartTestCase("send_mf_new_folder");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            files.Add(input + @"\document1\00000002.TIF");
            files.Add(input + @"\document1\00000003.TIF");
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsToNewFolder.xml", "ut_folder_mf_doc", files);
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder/ut_folder_mf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing multiple files to a new folder " + (ret ? "OK" : "FAIL"));

            StartTestCase("send_sf_conditional");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            // Three sessions with types type1, type2 and type3, each uploading all three names.
            // The check expects _1 in ut_folder1, _2 in ut_folder2 and _3 in ut_folder3.
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type1", files) &&
                  TestSendingDocuments(data + @"\ut_box_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type2", files) &&
                  TestSendingDocuments(data + @"\ut_box_SendingDocumentsTo.xml", "ut_folder_sf_doc", "type3", files);
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder1/ut_folder_sf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder2/ut_folder_sf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder3/ut_folder_sf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing one single file with multiple conditional ruleset " + (ret ? "OK" : "FAIL"));

            StartTestCase("send_mf_conditional");
            files.Clear();
            files.Add(input + @"\document1\00000001.TIF");
            files.Add(input + @"\document1\00000002.TIF");
            files.Add(input + @"\document1\00000003.TIF");
            ret = TestSendingDocuments(data + @"\ut_box_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type1", files) &&
                  TestSendingDocuments(data + @"\ut_box_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type2", files) &&
                  TestSendingDocuments(data + @"\ut_box_SendingDocumentsTo.xml", "ut_folder_mf_doc", "type3", files);
            ret &= !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder1/ut_folder_mf_doc_1.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder2/ut_folder_mf_doc_2.TIF").ID) &&
                   !String.IsNullOrEmpty(wrapper.GetNode("/ut_folder3/ut_folder_mf_doc_3.TIF").ID);
            EndTestCase(ret, "Sending documents containing multiple files with multiple conditional ruleset " + (ret ? "OK" : "FAIL"));

            StartTestCase("delete_from_root");
            ret = DeleteFromRoot();
            EndTestCase(ret, "Deleting documents from the root " + (ret ? "OK" : "FAIL"));

            StartTestCase("delete_from_folders");
            ret = DeleteFromFolders();
            EndTestCase(ret, "Deleting documents from existing folder(s) " + (ret ? "OK" : "FAIL"));

            StartTestCase("delete_folders");
            // Runs after the document deletions, so the folders are already empty.
            ret = DeleteFolders();
            EndTestCase(ret, "Deleting (empty) folders " + (ret ? "OK" : "FAIL"));

            var ended = DateTime.Now;
            // hh is the 12-hour clock, and the format has no AM/PM marker.
            Log("Started at " + String.Format("{0:hh:mm:ss MM-dd}", started));
            Log("Completed at " + String.Format("{0:hh:mm:ss MM-dd}", ended));
            var diff = ended.Subtract(started);
            // Rounded to at most two decimals: 90 seconds logs as 1.5 minutes.
            Log("Duration " + String.Format("{0:0.##}", diff.TotalMinutes) + " minutes");
            Log("Passed: " + pass + " Failed: " + fail + " ");
            // The finish is stamped before Save, so the configuration's times are written;
            // SaveHtml reuses the same in-memory data.
            EndTestConfig();
            Save();
            SaveHtml(@"c:\unittest.html");
        }

        #endregion
    }
}
