/*
 * Exposes the browsing and transfer operations of a configuration connector over the Wrapper that
 * the subclass supplies. Each call first logs an Info entry through Config.Log, which also
 * replaces the last error record while no error is pending, and then forwards to Wrapper, copying
 * the returned lists into arrays. Only GetNodes and GetNode catch exceptions from Wrapper; every
 * other method lets them reach the caller.
 */
using System;
using System.Collections.Generic;

namespace DrareNo
{
    public abstract class ConfigBaseApi : BaseApi
    {
        /// <summary>
        /// Supplied by the subclass; every exported method below forwards to it.
        /// </summary>
        internal abstract Wrapper Wrapper { get; }

        /// <summary>
        /// Internal, so only types in this assembly can derive from this class.
        /// </summary>
        internal ConfigBaseApi()
        {
        }

        #region Exported methods

        /// <summary>
        /// Parameters go to the Wrapper, not to Config.SetParameter. A null label is rejected
        /// before the Wrapper is asked, and a label the Wrapper rejects is logged as
        /// SetParameterFailed.
        /// </summary>
        public override bool SetParameter(string label, string value)
        {
            if (label == null)
            {
				Config.Log(ErrorLevel.Error, ErrorCode.SetParameterFailed, "Invalid Parameter 'null'.");
                return false;
            }
            if (Wrapper.SetParameter(label, value) == false)
            {
                Config.Log(ErrorLevel.Error, ErrorCode.SetParameterFailed, string.Format("Invalid Parameter '{0}'.", label));
                return false;
            }
            return true;
        }

        public string GetParameter(String label)
        {
            return Wrapper.GetParameter(label);
        }
		
		public bool Connect()
		{
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.Connect");
			return Wrapper.Connect();
		}

		public bool Disconnect()
		{
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.Disconnect");
			return Wrapper.Disconnect();
		}

        public Database[] GetDatabases()
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.GetDatabases");
            return Wrapper.GetDatabases().ToArray();
        }

        public string[] GetMimeTypes()
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.GetMimeTypes");
            return Wrapper.GetMimeTypes().ToArray();
        }

        public string[] GetList(string id)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("ConfigBaseApi.GetList {0}", id));
            return Wrapper.GetList(id).ToArray();
        }

        /// <summary>
        /// Failures of the Wrapper are logged at Error level and yield an empty array, so
        /// GetLastError tells no nodes from an error.
        /// </summary>
        public Node[] GetNodes(string id)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("ConfigBaseApi.GetNodes {0}", id));
			List<Node> nodes;
			try {
				nodes = Wrapper.GetNodes(id);
			}
			catch (System.Exception e)
			{
                // Logged at Error level, which sets OnError, so later Info entries no longer
                // replace this record.
                Config.Log(ErrorLevel.Error, ErrorCode.None, e.ToString());
				nodes = new List<Node>();
			}
            return nodes.ToArray();
        }

        public Node GetNode(string id)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("ConfigBaseApi.GetNode {0}", id));
			Node node = null;
			try {
				node = Wrapper.GetNode(id);
			}
			catch (System.Exception e)
			{
                // Unlike GetNodes, a failure here is logged at Info level, so it does not set
                // OnError, and the caller only sees a null result.
                Config.Log(ErrorLevel.Info, ErrorCode.None, e.ToString());
			}
            return node;
        }

        public IndexField[] GetIndexFields(string id)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("ConfigBaseApi.GetIndexFields {0}", id));
            return Wrapper.GetIndexFields(id).ToArray();
        }

        public IndexField[] SetIndexFields(string id, string label, string value)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("ConfigBaseApi.SetIndexFields {0} {1} {2}", id, label, value));
            return Wrapper.SetIndexFields(id, label, value).ToArray();
        }

        public ObjectType[] GetObjectTypes(string id) 
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("ConfigBaseApi.GetObjectTypes {0}", id));
            return Wrapper.GetObjectTypes(id).ToArray();
        }

        public ObjectClass[] GetObjectClasses(string id)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, string.Format("ConfigBaseApi.GetObjectClasses {0}", id));
            return Wrapper.GetObjectClasses(id).ToArray();
        }

        public ObjectClass[] GetDataSources()
        {
            // The log title reads GetObjectDataSources while the method is GetDataSources, so that
            // is the text to look for in the logs.
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.GetObjectDataSources");
            return Wrapper.GetDataSources().ToArray();
        }

        public string[] GetData(string id)
        {
            // The id is not included in this log entry, unlike in GetList and GetNodes.
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.GetData");
            return Wrapper.GetData(id).ToArray();
        }

        public bool Upload(string id, string path, string file, string type)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.Upload");
            return Wrapper.Upload(id, path, file, type);
        }

        public bool Download(string id, string path)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.Download");
            return Wrapper.Download(id, path);
        }

        public bool Delete(string id)
        {
            Config.Log(ErrorLevel.Info, ErrorCode.None, "ConfigBaseApi.Delete");
            return Wrapper.Delete(id);
        }

        /// <summary>
        /// Returns null unless a subclass overrides it.
        /// </summary>
        public virtual OutputBaseApi GetOutputApi(string trace = null)
        {
            return null;
        }

        #endregion Exported methods
    }
}
