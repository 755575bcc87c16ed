// The runner: plays the host's part for the stand-in. It loads every built part beside it,
// creates each ICustomCommandModule, calls InitializeModule and GetCustomCommands, lists or
// invokes commands on a project read from the stand-in's XML file, then prints or saves it.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace CalsaVel.Vegas
{
    public static class Runner
    {
        public class LoadedCommand
        {
            public CustomCommand Command;
            public string Part;
        }

        /// <summary>Loads the parts in a folder and returns every command their modules offer.</summary>
        public static List<LoadedCommand> LoadCommands(Vegas vegas, string folder, TextWriter log)
        {
            var commands = new List<LoadedCommand>();
            foreach (string dll in Directory.GetFiles(folder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                Type[] types;
                try
                {
                    Assembly asm = Assembly.LoadFrom(dll);
                    if (!asm.GetReferencedAssemblies().Any(r => r.Name == "Host")) continue;
                    try { types = asm.GetTypes(); }
                    catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                }
                catch (BadImageFormatException) { continue; } // a native library beside the parts
                catch (Exception e) { log.WriteLine($"cannot load {Path.GetFileName(dll)}: {e.Message}"); continue; }
                foreach (Type type in types.Where(IsModule))
                {
                    try
                    {
                        var module = (ICustomCommandModule)Activator.CreateInstance(type);
                        module.InitializeModule(vegas);
                        foreach (object c in module.GetCustomCommands() ?? new CustomCommand[0])
                            if (c is CustomCommand cc) commands.Add(new LoadedCommand { Command = cc, Part = Path.GetFileNameWithoutExtension(dll) });
                    }
                    catch (Exception e) { log.WriteLine($"module {type.FullName} failed: {e.GetBaseException().Message}"); }
                }
            }
            return commands;
        }

        /// <summary>A type whose fields need an assembly that is not here (WPF) fails to load: it is no module.</summary>
        static bool IsModule(Type t)
        {
            try { return typeof(ICustomCommandModule).IsAssignableFrom(t) && t.IsClass && !t.IsAbstract; }
            catch (TypeLoadException) { return false; }
            catch (System.IO.FileNotFoundException) { return false; }
        }

        static IEnumerable<CustomCommand> WithSubCommands(CustomCommand c) => new[] { c }.Concat(c.SubCommands.SelectMany(WithSubCommands));

        /// <summary>Invokes a command the way the host does: its popup, then the command with the argument if any.
        /// The name may be qualified by the category, as --list prints it ("File.VEGASHubLogin").</summary>
        public static bool Invoke(List<LoadedCommand> commands, string name, string arg, TextWriter log)
        {
            CustomCommand command = commands.SelectMany(c => WithSubCommands(c.Command)).FirstOrDefault(c => c.Name == name || $"{c.Category}.{c.Name}" == name);
            if (command == null) { log.WriteLine($"no command named {name}"); return false; }
            try { command.Invoke(arg == null ? EventArgs.Empty : new CustomScriptArgs(arg)); return true; }
            catch (Exception e)
            {
                Exception b = e.GetBaseException();
                bool wpf = b is TypeLoadException || (b is FileNotFoundException && b.Message.Contains("Presentation"));
                log.WriteLine(wpf ? $"{name}: its view is WPF, not shown here ({b.Message})" : $"{name} failed: {b.GetType().Name}: {b.Message}");
                return false;
            }
        }

        /// <summary>Shows a WinForms dock view in a form for a moment; a WPF view is only reported.</summary>
        static void Show(DockableControl view)
        {
            if (view is DockableControlWPF wpf)
            {
                Console.Error.WriteLine($"dock view {view.DisplayName}: WPF view {wpf.WPFChild?.GetType().FullName ?? "(none)"}, not shown here");
                return;
            }
            using (Form form = new Form { Text = view.DisplayName, ClientSize = view.DefaultFloatingSize })
            {
                view.Dock = DockStyle.Fill;
                form.Controls.Add(view);
                form.Show();
                Application.DoEvents();
                Console.Error.WriteLine($"dock view {view.DisplayName}: shown ({view.GetType().FullName})");
                form.Close();
            }
        }

        /// <summary>Sets the host preference of that name (of whichever preference type has it) from its text.</summary>
        static void SetPreference(Vegas vegas, string name, string value)
        {
            MethodInfo set = typeof(Vegas).GetMethods().FirstOrDefault(m => m.Name == "SetPreference" && Enum.IsDefined(m.GetParameters()[0].ParameterType, name));
            if (set == null) { Console.Error.WriteLine($"no preference named {name}"); return; }
            Type[] types = set.GetParameters().Select(p => p.ParameterType).ToArray();
            set.Invoke(vegas, new[] { Enum.Parse(types[0], name), Convert.ChangeType(value, types[1], System.Globalization.CultureInfo.InvariantCulture) });
        }

        [STAThread]
        public static int Main(string[] args)
        {
            string projectFile = null, saveFile = null, folder = AppDomain.CurrentDomain.BaseDirectory;
            bool list = false, wait = false;
            var prefs = new List<string>();
            var data = new List<string>();
            var invocations = new List<KeyValuePair<string, string>>();
            for (int i = 0; i < args.Length; i++)
            {
                switch (args[i])
                {
                    case "--project": projectFile = args[++i]; break;
                    case "--save": saveFile = args[++i]; break;
                    case "--parts": folder = args[++i]; break;
                    case "--list": list = true; break;
                    case "--wait": wait = true; break;
                    case "--pref": prefs.Add(args[++i]); break;
                    case "--data": data.Add(args[++i]); break;
                    case "--help":
                        Console.WriteLine("Host.exe [--project FILE] [--save FILE] [--parts DIR] [--list] [--pref NAME=VALUE ...] [--data NAME=VALUE ...] [--wait] [[CATEGORY.]NAME[=ARG] ...]");
                        return 0;
                    default:
                        int eq = args[i].IndexOf('=');
                        invocations.Add(eq < 0 ? new KeyValuePair<string, string>(args[i], null) : new KeyValuePair<string, string>(args[i].Substring(0, eq), args[i].Substring(eq + 1)));
                        break;
                }
            }

            Vegas vegas = new Vegas();
            foreach (string[] p in prefs.Select(x => x.Split(new[] { '=' }, 2))) SetPreference(vegas, p[0], p[1]);
            // Values the host hands a command through COM.GetData (e.g. the id of the event a command was chosen on).
            foreach (string[] d in data.Select(x => x.Split(new[] { '=' }, 2))) Vegas.Data.Values[d[0]] = long.TryParse(d[1], out long n) ? (object)n : d[1];
            DialogAnswers.FromEnvironment();
            vegas.ShowDockView = Show;
            if (projectFile != null) ProjectFile.Load(vegas, projectFile);
            List<LoadedCommand> commands = LoadCommands(vegas, folder, Console.Error);
            if (list)
                foreach (LoadedCommand c in commands)
                    foreach (CustomCommand cc in WithSubCommands(c.Command))
                        Console.WriteLine($"{cc.Category}\t{cc.Name}\t{cc.DisplayName}\t{c.Part}");
            foreach (var inv in invocations) Invoke(commands, inv.Key, inv.Value, Console.Error);
            if (wait)
            {
                Console.Error.WriteLine("waiting until standard input closes");
                Console.In.ReadToEnd();
            }
            if (invocations.Count > 0 || projectFile != null || wait)
            {
                if (saveFile != null) ProjectFile.Write(vegas).Save(saveFile);
                else Console.WriteLine(ProjectFile.Write(vegas));
            }
            return 0;
        }
    }
}
