// Example host: loads the NowPlaying plug-in as the stream-overlay host program would, hands it a
// logger and a socket, and takes settings from the command line and from standard input.
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using LibStreamOverlay;
using LibStreamOverlay.PluginInterface;

namespace ExampleHost
{
    static class Program
    {
        static int Main(string[] args)
        {
            // Exits with code 2 when the port is missing or not an integer, before any plug-in is
            // loaded.
            if (args.Length == 0 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("usage: ExampleHost.exe PORT [\"Setting name=value\" ...]");
                return 2;
            }

            // Takes the first type in the NowPlaying assembly that both implements IPlugin and
            // carries PluginAttribute; First throws InvalidOperationException when there is none.
            Type type = Assembly.Load("NowPlaying").GetTypes()
                .First(t => typeof(IPlugin).IsAssignableFrom(t) && t.GetCustomAttribute<PluginAttribute>() != null);
            var about = type.GetCustomAttribute<PluginAttribute>();
            Console.WriteLine($"Plug-in: {about.Name} ({about.Description}), path {about.Path}");
            foreach (var author in type.GetCustomAttributes<AuthorAttribute>())
                Console.WriteLine($"Author: {author.Name} {author.Email} {author.Webpage}");

            var plugin = (IPlugin)Activator.CreateInstance(type);
            // Keys each property marked SettingAttribute, static or instance, by the attribute's
            // Name; ToDictionary throws if two properties share a setting name.
            var settings = type.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.Instance)
                .Where(p => p.GetCustomAttribute<SettingAttribute>() != null)
                .ToDictionary(p => p.GetCustomAttribute<SettingAttribute>().Name);
            // The first public method marked SettingCallbackAttribute, or null; only settings
            // typed on standard input reach it, not those given as arguments.
            var callback = type.GetMethods().FirstOrDefault(m => m.GetCustomAttribute<SettingCallbackAttribute>() != null);

            // Splits at the first '=', so a value may itself hold '='; for example "Player=MPD"
            // selects setting "Player" with text "MPD", which Enum.Parse converts when the
            // property is an enum (throwing on an unknown name), otherwise the text is assigned as
            // is. Returns null without '=' or for an unknown name.
            PropertyInfo Set(string line)
            {
                int eq = line.IndexOf('=');
                if (eq < 0 || !settings.TryGetValue(line.Substring(0, eq), out PropertyInfo setting))
                {
                    Console.Error.WriteLine($"unknown setting: {line}");
                    return null;
                }
                string text = line.Substring(eq + 1);
                object value = setting.PropertyType.IsEnum ? Enum.Parse(setting.PropertyType, text) : text;
                setting.SetValue(plugin, value); // a static setting ignores the target
                return setting;
            }

            // Command-line settings are applied before Init and Enable, so the plug-in starts up
            // with them.
            foreach (string arg in args.Skip(1))
                Set(arg);

            var socket = new LibStreamOverlay.Socket(port);
            Console.WriteLine($"Socket listening on 127.0.0.1:{socket.Port}");
            plugin.Init(new Application(new Logger(), socket));
            // Start, and Stop at the end, run only when Enable returned true; Disable runs either
            // way.
            bool started = plugin.Enable();
            if (started)
                plugin.Start();

            string input;
            while ((input = Console.ReadLine()) != null)
            {
                // "info" prints the InfoAttribute title and the embedded resource it names, read
                // as UTF-8; any other line is a setting, and when it applies the callback gets the
                // property and the value read back from it.
                if (input.Trim() == "info")
                {
                    var info = type.GetCustomAttribute<InfoAttribute>();
                    using (var stream = type.Assembly.GetManifestResourceStream(info.Resource))
                    using (var reader = new StreamReader(stream, Encoding.UTF8))
                        Console.WriteLine($"{info.Title}\n{reader.ReadToEnd()}");
                }
                else if (Set(input) is PropertyInfo changed)
                    callback?.Invoke(plugin, new object[] { changed, changed.GetValue(plugin) });
            }

            if (started)
                plugin.Stop();
            plugin.Disable();
            return 0;
        }
    }
}
