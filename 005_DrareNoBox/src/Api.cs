/*
 * Box connector built on the OAuth connector base. It either makes a new uninitialized Config with
 * a fresh id, or loads one from a serialized file. Whichever Config results is then wrapped in a
 * Wrapper. Adding signals is reported as unsupported.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using DrareNo.Core.Connector.Api;
using DrareNo.Core.Connector.Configuration.Model;
using DrareNo.Core.System;
using DrareNo.Core.Tools;

namespace DrareNo.Box;

public class Api : OAuthApi
{
    protected override void SetConfig(string? path)
    {
        Config = new Config
        {
            Id = Guid.NewGuid(),
            ConfigPath = path,
            IsInitialized = false
        };
    }

    protected override void InitConfig(string path)
    {
        Config = Serializer.Deserialize<Config>(path);
        // The stored ConfigPath is the folder that holds the file, while SetConfig keeps the path
        // exactly as given.
        Config.ConfigPath = Path.GetDirectoryName(path);
        Config.IsInitialized = true;
    }

    protected override void SetWrapper()
    {
        Wrapper = new Wrapper(Config!);
    }

    public Api() : base("b81d2c2c-21e2-4173-a736-a1b6f2e2a578")
    {
    }

    public override Task<bool> AddSignal(string signalType, string signalName)
    {
        // The method warns and then returns true, so callers see success although nothing is
        // added.
        Config.Warn(ErrorCode.NOT_SUPPORTED, "Not supported", "Box.OutputApi.AddSignal:: AddSignal is not supported");
        return Task.FromResult(true);
    }
}
