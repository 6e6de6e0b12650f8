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
    /// Does what a capture host does with DrareNo.Api: creates Output or Config, loads a connector
    /// by file name, then makes one call per argument (or per line of standard input), e.g.
    /// "SetParameter username bob", and prints what comes back.
    /// </summary>
    public static class Host
    {
        public static int Main(string[] args)
        {
            if (args.Length == 4 && args[0] == "slides")
                return Slides(args[1], int.Parse(args[2]), args[3]);
            if (args.Length < 2 || args[0] != "output" && args[0] != "config")
            {
                Console.Error.WriteLine("usage: Host.exe output|config <connector.dll> [\"Call arg ...\" ...]");
                return 2;
            }

            Core api = args[0] == "output" ? new Output() : (Core)new Config();
            Console.WriteLine($"Load: {api.Load(args[1])}");
            Print(api.GetLastError());

            var calls = args.Length > 2 ? args.Skip(2) : ReadLines(Console.In);
            foreach (var call in calls)
                Call(api, call);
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
        private static void Call(Core api, string call)
        {
            var words = Regex.Matches(call, "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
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
    }
}
