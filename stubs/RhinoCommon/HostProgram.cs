// The host's part of the stand-in for Rhino: loads a plug-in and runs its commands from standard input.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Threading;
using Rhino.Commands;
using Rhino.PlugIns;

namespace Rhino
{
    /// <summary>
    /// Usage: RhinoCommon.exe path\to\Plugin.rhp, then one command a line, its English name and
    /// the options it asks for (e.g. "RayaLanguage Deutsch"). Commands run on the UI thread while
    /// a WPF dispatcher runs, since the plug-in's windows need one; the end of the input ends it.
    /// </summary>
    internal static class HostProgram
    {
        private static readonly Queue<string> _answers = new Queue<string>();

        /// <summary>The next word of the current command line, or null when none is left.</summary>
        internal static string NextAnswer() => _answers.Count > 0 ? _answers.Dequeue() : null;

        [STAThread]
        private static int Main(string[] args)
        {
            if (args.Length != 1) { Console.Error.WriteLine("usage: RhinoCommon <plug-in .rhp>"); return 2; }
            // LoadFrom, as Rhino does, so that the DLLs beside the plug-in are found.
            Assembly assembly = Assembly.LoadFrom(Path.GetFullPath(args[0]));
            Type[] types = assembly.GetTypes();
            var plugIn = (PlugIn)Activator.CreateInstance(types.First(t => !t.IsAbstract && typeof(PlugIn).IsAssignableFrom(t)));
            string error = null;
            if (plugIn.OnLoad(ref error) != LoadReturnCode.Success)
            {
                Console.Error.WriteLine(error);
                return 1;
            }
            List<Command> commands = types.Where(t => !t.IsAbstract && typeof(Command).IsAssignableFrom(t))
                .Select(t => (Command)Activator.CreateInstance(t)).ToList();

            Dispatcher dispatcher = Dispatcher.CurrentDispatcher;
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) { dispatcher.Invoke(() => Run(commands, line)); }
                dispatcher.InvokeShutdown();
            }) { IsBackground = true };
            reader.Start();
            Dispatcher.Run();
            return 0;
        }

        private static void Run(List<Command> commands, string line)
        {
            string[] words = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) { return; }
            Command command = commands.FirstOrDefault(c => string.Equals(c.EnglishName, words[0], StringComparison.OrdinalIgnoreCase));
            if (command == null) { RhinoApp.WriteLine("Unknown command: " + words[0]); return; }
            _answers.Clear();
            foreach (string word in words.Skip(1)) { _answers.Enqueue(word); }
            RhinoApp.WriteLine(command.EnglishName + ": " + command.RunCommand(RhinoDoc.ActiveDoc, RunMode.Interactive));
        }
    }
}
