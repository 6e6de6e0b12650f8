using DrareNo.Core.Tools;
using DrareNo.Core.Connector.Api;
using DrareNo.Core.Connector.Configuration.Model;
using System;
using System.IO;
using DrareNo.Core.Connector;
using System.Threading.Tasks;

namespace DrareNo.Dropbox
{
    /// <summary>
    /// Connector entry point. The base class receives this connector's fixed identifier, and the
    /// overrides below supply the Dropbox-specific Config and Wrapper.
    /// </summary>
    public class Api : OAuthApi
    {
        /// <summary>
        /// Builds a fresh, unsaved configuration. It gets a new Id and IsInitialized stays false
        /// until one is loaded from disk.
        /// </summary>
        protected override void SetConfig(string path)
        {
            Config cfg = new Config();
            cfg.Id = Guid.NewGuid();
            cfg.ConfigPath = path;
            cfg.IsInitialized = false;

            base.Config = cfg;
        }

        protected override void InitConfig(string path)
        {
            // ConfigPath is overwritten with the folder of the file, not the file itself. This
            // matches SetConfig, which is handed a folder path.
            base.Config = Serializer.Deserialize<Config>(path);
            base.Config.ConfigPath = Path.GetDirectoryName(path);
            base.Config.IsInitialized = true;
        }

        protected override void SetWrapper()
        {
            base.Wrapper = new Wrapper(base.Config);
        }

        public Api() : base("ffb782d2-c02c-400b-a70c-380d5ac9a1b0")
        {
        }

        /// <summary>
        /// Signals are not supported here. A warning is logged, but the call still reports success,
        /// so the caller carries on.
        /// </summary>
        public override Task<bool> AddSignal(string signalType, string signalName)
        {
            base.Config.Warn(Core.System.ErrorCode.ERROR_NOT_SUPPORTED, "Not supported", "Dropbox.OutputApi.AddSignal:: AddSignal is not supported", null);
            return Task.FromResult(true);
        }
    }
}
