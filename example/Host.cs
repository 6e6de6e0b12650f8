using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using DrareNo.Api;

namespace Example
{
    /// <summary>
    /// Does what a capture host does with DrareNo.Api: creates Output or Config (or, as a COM
    /// caller, Com.Output or Com.Config), loads a connector by file name, then makes one call per
    /// argument (or per line of standard input), e.g. "SetParameter username bob", and prints what
    /// comes back.
    /// </summary>
    public static class Host
    {
        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "slides")
                return Slides(args[1], int.Parse(args[2]), args[3]);
            if (args.Length > 2 && args[0] == "ecm")
                return Ecm(args[1], args[2], args.Length > 3 ? args.Skip(3) : ReadLines(Console.In));
            if (args.Length == 7 && args[0] == "googledocs")
                return GoogleDocs(args[1], args[2], args[3], args[4], args[5], args[6]);
            var modes = new Dictionary<string, Func<object>>
            {
                { "output", () => new Output() }, { "config", () => new Config() },
                { "com-output", () => new DrareNo.Api.Com.Output() }, { "com-config", () => new DrareNo.Api.Com.Config() }
            };
            if (args.Length < 2 || !modes.ContainsKey(args[0]))
            {
                Console.Error.WriteLine("usage: Host.exe output|config|com-output|com-config <connector.dll> [\"Call arg ...\" ...]");
                return 2;
            }

            var api = modes[args[0]]();
            Call(api, $"Load \"{args[1]}\"");
            if (api is Core core)
                Print(core.GetLastError());

            var calls = args.Length > 2 ? args.Skip(2) : ReadLines(Console.In);
            foreach (var call in calls)
                Call(api, call);
            // Ends here, whatever the connector still does in the background (a sign-in's
            // completion goes on after its callback), as a host that has made its last call
            Environment.Exit(0);
            return 0;
        }

        private static IEnumerable<string> ReadLines(TextReader reader)
        {
            string line;
            while ((line = reader.ReadLine()) != null)
                if (line.Trim().Length > 0)
                    yield return line;
        }

        // Words are separated by blanks; "a b" is one word and "" an empty one
        private static string[] Words(string call)
        {
            return Regex.Matches(call, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
        }

        private static void Call(object api, string call)
        {
            var words = Words(call);
            var arguments = words.Skip(1).ToArray();
            var method = api.GetType().GetMethods()
                .FirstOrDefault(m => m.Name == words[0] && m.GetParameters().Length == arguments.Length
                                     && m.GetParameters().All(p => p.ParameterType != typeof(Stream)));
            if (method == null)
            {
                Console.WriteLine($"{words[0]}: no such call with {arguments.Length} argument(s)");
                return;
            }

            var done = new ManualResetEvent(false);
            var values = method.GetParameters().Select((p, i) => Convert(p.ParameterType, arguments[i], done)).ToArray();
            try
            {
                var result = method.Invoke(api, values);
                if (values.Contains(null) || !values.OfType<Action<bool>>().Any() || done.WaitOne(TimeSpan.FromMinutes(2)))
                    Console.Write($"{words[0]}: ");
                Print(method.ReturnType == typeof(void) ? "done" : result);
                if (method.GetParameters().Any(p => p.ParameterType.IsByRef))
                    Print(values[0]);
            }
            catch (TargetInvocationException e)
            {
                Console.WriteLine($"{words[0]}: {e.InnerException?.GetType().Name}: {e.InnerException?.Message}");
            }
        }

        private static object Convert(System.Type type, string value, ManualResetEvent done)
        {
            if (type == typeof(Action<bool>))
                return new Action<bool>(b => { Console.WriteLine($"callback: {b}"); done.Set(); });
            if (type == typeof(IEnumerable<string>))
                return value.Split(',');
            return value;
        }

        private static void Print(object value)
        {
            if (value == null || value is string || value.GetType().IsPrimitive)
            {
                Console.WriteLine(value ?? "(null)");
                return;
            }

            if (value is IEnumerable items)
            {
                var list = items.Cast<object>().ToList();
                Console.WriteLine($"{list.Count} item(s)");
                foreach (var item in list)
                {
                    Console.Write("  ");
                    Print(item);
                }
                return;
            }

            var members = value.GetType().GetFields().Select(f => $"{f.Name}={f.GetValue(value)}")
                .Concat(value.GetType().GetProperties().Select(p => $"{p.Name}={p.GetValue(value)}"));
            Console.WriteLine(string.Join(" ", members));
        }

        // Does what a caller of AsposeSlidesAssembly does: counts the slides, then writes one as a TIFF
        private static int Slides(string file, int page, string tiff)
        {
            var converter = new AsposeSlidesAssembly.PresentationConverter(file);
            Console.WriteLine($"count: {converter.count()}");
            converter.toTiff(page, tiff, 96);
            Console.WriteLine($"toTiff: {tiff}");
            return 0;
        }
        // Does what a caller of the Google Docs uploader does: uploads one file (no proxy) into the
        // folder path, and prints what UploadFile returns: 0, or an UploaderError
        private static int GoogleDocs(string username, string password, string path, string name, string mime, string file)
        {
            var result = new DrareNo.GoogleDocs.Uploader.Uploader().UploadFile(username, password, path, name, mime, file, "", 0);
            Console.WriteLine($"UploadFile: {result} ({(DrareNo.GoogleDocs.Uploader.UploaderError)result})");
            return 0;
        }

        // ecm <conType> <configID> "Call arg ...": the native host's part for ECMConnectors. Each
        // call goes to the configuration's settings (ConfigFactory), else to the export that
        // ExportContainer holds for the pair (Connect gets those settings), else to the static
        // ECMConfig.Config (ResetFactorySettings). Run takes the file, its name and id=value fields.
        private static int Ecm(string conType, string configID, IEnumerable<string> calls)
        {
            ECMConnectors.IExport export = null;
            ECMConnectors.IConfig config;
            try
            {
                config = ECMConnectors.ConfigFactory.GetConfig(configID, conType, "example host key");
            }
            catch (ArgumentException e)
            {
                Console.WriteLine($"GetConfig: {e.GetType().Name}: {e.Message}");
                return 1;
            }

            var given = new[] { typeof(string), typeof(bool) };
            foreach (var call in calls)
            {
                var words = Words(call);
                var arguments = new Queue<string>(words.Skip(1));
                Func<MethodInfo, bool> fits = m => m.Name == words[0]
                    && (m.GetParameters().Count(p => given.Contains(p.ParameterType)) == arguments.Count
                        || m.GetParameters().Any(p => p.ParameterType == typeof(List<ECMConnectors.IndexField>)));
                try
                {
                    object target = config;
                    var method = config.GetType().GetMethods().FirstOrDefault(fits);
                    if (method == null && (method = typeof(ECMConnectors.IExport).GetMethods().FirstOrDefault(fits)) != null)
                        target = export = export ?? Wrapper.ExportContainer.GetExportObj(configID, conType);
                    if (method == null && (method = typeof(ECMConnectors.ECMConfig.Config).GetMethods().FirstOrDefault(fits)) != null)
                        target = null;
                    if (method == null)
                    {
                        Console.WriteLine($"{words[0]}: no such call with {arguments.Count} argument(s)");
                        continue;
                    }

                    var parameters = method.GetParameters();
                    var values = parameters.Select(p => p.ParameterType == typeof(ECMConnectors.IConfig) ? config
                        : p.ParameterType == typeof(string) ? arguments.Dequeue()
                        : p.ParameterType == typeof(bool) ? bool.Parse(arguments.Dequeue())
                        : p.ParameterType == typeof(List<ECMConnectors.PathNode>).MakeByRefType() ? new List<ECMConnectors.PathNode>()
                        : p.ParameterType == typeof(DrareNo.ErrorMessage).MakeByRefType() ? new DrareNo.ErrorMessage()
                        : p.ParameterType == typeof(List<ECMConnectors.IndexField>)
                            ? arguments.Select(a => a.Split(new[] { '=' }, 2)).Select(f => new ECMConnectors.IndexField(f[0], f[0], f[1], false)).ToList()
                        : (object)null).ToArray();
                    var result = method.Invoke(target, values);
                    Console.Write($"{words[0]}: ");
                    Print(method.ReturnType != typeof(void) ? result : target == config ? config : "done");
                    for (var i = 0; i < parameters.Length; i++)
                        if (parameters[i].ParameterType.IsByRef)
                        {
                            Console.WriteLine($"{parameters[i].Name}:");
                            PrintEcm(values[i], "  ");
                        }
                }
                catch (Exception e)
                {
                    while (e is TargetInvocationException) e = e.InnerException;
                    Console.WriteLine($"{words[0]}: {e.GetType().FullName}: {e.Message}");
                }
            }
            return 0;
        }

        private static void PrintEcm(object value, string indent)
        {
            if (value is List<ECMConnectors.PathNode> nodes)
                foreach (var node in nodes)
                {
                    Console.WriteLine($"{indent}{node.Name} ({node.ID})");
                    PrintEcm(node.Children, indent + "  ");
                }
            else if (value is List<ECMConnectors.IndexField> fields)
                foreach (var field in fields)
                    Console.WriteLine($"{indent}{field.ID} \"{field.Name}\" = \"{field.Value}\""
                        + (field.List == null ? "" : $" list: {string.Join("|", field.List)}")
                        + (field.MultiSelect ? " multiple" : "") + (field.IsFile ? " file" : ""));
            else
                Print(value);
        }
    }
}
