using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Scripting;

namespace DrareNo.GoogleDocs
{
    [ClassInterface(ClassInterfaceType.None)]
    public class OutputApi : OutputBaseApi
    {
        internal Config config = new Config();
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

        /// <summary>
        /// Opens the setup dialog on the configuration that Initialize read; its OK writes it.
        /// </summary>
        public override bool Setup()
        {
            Application.EnableVisualStyles();

            if (!IsInitialized())
                return false;

            DlgSetup dlg = new DlgSetup();
            dlg.Init(config);
            return dlg.ShowDialog() == DialogResult.OK;
        }

        public bool Register()
        {
            if (!DrareNo.Base.DlgRegister.Register(Config, "GoogleDocs", "DrareNo for GoogleDocs"))
                return false;

            return Registered = RegisterSoftwareKey("GoogleDocs", config.SoftwareKey);
        }

        /// <summary>
        /// Checks the software key that is set, or else the one registered for the connector,
        /// against the hardware key.
        /// </summary>
        internal override bool CheckSoftwareKey()
        {
            if (string.IsNullOrEmpty(Config.SoftwareKey))
                Config.SoftwareKey = Ini.GetStringValue(null, "DrareNo", "GoogleDocs");
            return Registered = config.CheckSoftwareKey(Config.SoftwareKey);
        }

        /// <summary>
        /// Exports the document's files by the rule sets of every connection; false, which cancels
        /// the transfer, when none took it or one failed.
        /// </summary>
        public override bool AddObject(string currentType, string currentName, IEnumerable<string> files)
        {
            if (!IsInitialized())
                return false;

            if (!CheckSoftwareKey())
            {
                Config.Log(ErrorLevel.Error, ErrorCode.SoftwareKeyMissing, "InternalError");
                return false;
            }

            bool success = false;
            try
            {
                Dictionary<string, object> variables = new Dictionary<string, object>();
                variables.Add("name", currentName);
                variables.Add("type", currentType);
                if (evaluator == null)
                    evaluator = new Evaluator();
                evaluator.variables = variables;
                evaluator.SetFiles(files);

                foreach (Config.Connection connection in config.Connections)
                {
                    if (connection.target.AddObject(config, connection, evaluator, Fields, files))
                        success = true;
                }

                if (!success)
                {
                    config.Log(ErrorLevel.Error, ErrorCode.InternalError,
                      string.Format("AddObject failed on '{0}' {1}", currentName, currentType));
                    return false;
                }
            }
            catch (Exception ex)
            {
                config.Log(ErrorLevel.Error, ErrorCode.CreateObjectError,
                  string.Format("AddObject failed on '{0}' {1}", currentName, currentType), ex);
                return false;
            }
            return success;
        }
    }
}
