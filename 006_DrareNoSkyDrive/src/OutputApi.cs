/*
 * Serves the output side as a COM class. Setup shows the configuration dialog and Register records
 * a software key. AddObject receives one named, typed object and its files and sends them through
 * every configured connection. Each AddObject call first checks initialization and the license,
 * then builds the evaluator variables and lets each connection's Wrapper apply its rule sets. The
 * call fails when no connection reports success or when an exception escapes.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Scripting;

namespace DrareNo.SkyDrive
{
    [ClassInterface(ClassInterfaceType.None)]
    public class OutputApi : OutputBaseApi
    {
        internal Config config = new Config();
        /// <summary>
        /// Created on the first AddObject and reused afterwards; its variables dictionary is
        /// replaced on each call.
        /// </summary>
        private Evaluator evaluator = null;

        public OutputApi()
        {
        }

        internal override global::DrareNo.Config Config
        {
            get
            {
                return config;
            }
        }

        public override bool Setup()
        {
            // enable visual styles for all dialogs
            Application.EnableVisualStyles();

            // Returns false without showing the dialog when the base reports that setup is not
            // possible yet.
            if (!IsInitialized())
                return false;

            DlgSetup dlg = new DlgSetup();
            dlg.Init(config);
            return dlg.ShowDialog() == DialogResult.OK;
        }

        public bool Register()
        {
            // If the registration dialog is declined, nothing is stored and false is returned.
            if (!DrareNo.Base.DlgRegister.Register(Config, 
                "SkyDrive", "DrareNo for SkyDrive"))
              return false;

            // Stores the result in Registered as well as returning it, so later checks see the
            // new state.
            return Registered = RegisterSoftwareKey("SkyDrive", config.SoftwareKey);
        }
        
        // called from multiple threads
        internal override bool CheckSoftwareKey()
        {
            // A matching MagicKey marks the product registered without checking the software key.
            if (!string.IsNullOrEmpty(Config.MagicKey) && (
              string.Compare(Config.MagicKey, GARVAREN.Crypto.Hash("<PRODUCT_GUID>")) == 0))
                return Registered = true;

            // The key is looked up only when none is set yet; the key that is set is checked
            // either way.
            if (string.IsNullOrEmpty(Config.SoftwareKey))
            {
                // retrieve from Integration file to avoid popup
                Config.SoftwareKey = Ini.GetStringValue(null, "DrareNo", "SkyDrive");
            }
            return Registered = config.CheckSoftwareKey(Config.SoftwareKey);
        }

        /// <param name="files">archive files to upload</param>
        /// <returns>false if transfer should cancel</returns>
        public override bool AddObject(string currentType, string currentName, IEnumerable<string> files)
        {
            if (!IsInitialized())
                return false;

            // Each object is refused and logged while the license check fails.
            if (!CheckSoftwareKey())
            {
                Config.Log(ErrorLevel.Error, ErrorCode.SoftwareKeyMissing, 
                  "InternalError");
                return false;
            }

            bool success = false;
            try
            {
                // Only name and type are set here; the Wrapper adds counter, filename, filepath
                // and extension for each rule.
                Dictionary<string, object> variables = new Dictionary<string, object>();
                variables.Add("name", currentName);
                variables.Add("type", currentType);
                if (evaluator == null)
                    evaluator = new Evaluator();
                evaluator.variables = variables;
                evaluator.SetFiles(files);

                // Every connection is tried, even after one succeeds; with three connections where
                // only the second returns true, the third still runs and the result is true.
                foreach (Config.Connection connection in config.Connections)
                {
                    if (connection.target.AddObject(config, connection, evaluator, 
                      Fields, files))
                        success = true; // 1 success is enough !
                }

                if (!success)
                {
                    config.Log(ErrorLevel.Error, ErrorCode.InternalError,
                      string.Format("AddObject failed on '{0}' {1} : no matching rule",
                      currentName, currentType));
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Any exception from evaluation or transfer ends the call with false after logging
                // the object's name and type.
                config.Log(ErrorLevel.Error, ErrorCode.CreateObjectError, 
                  string.Format("AddObject failed on '{0}' {1}", currentName, currentType), 
                  ex);
                return false;
            }
            return success;
        }
    }
}
