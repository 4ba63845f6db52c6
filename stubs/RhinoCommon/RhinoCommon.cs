// Stand-in for Rhino's RhinoCommon API: Rhino is a CAD host that can't be had here. It holds only
// what the Raya plug-in calls, so that the plug-in builds and runs under HostProgram.
using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino.Commands;
using Rhino.DocObjects.Tables;
using Rhino.Display;
using Rhino.Input;
using Rhino.PlugIns;

namespace Rhino
{
    /// <summary>The command line is this process's console.</summary>
    public static class RhinoApp
    {
        public static Version Version => typeof(RhinoApp).Assembly.GetName().Version;

        public static void WriteLine(string message) => Console.WriteLine(message);

        /// <summary>There is no main Rhino window here, so windows parented to it stay unowned.</summary>
        public static IntPtr MainWindowHandle() => IntPtr.Zero;
    }

    /// <summary>One document with one view, so that a capture has something to read.</summary>
    public sealed class RhinoDoc
    {
        public static RhinoDoc ActiveDoc { get; } = new RhinoDoc();

        public ViewTable Views { get; } = new ViewTable();
    }
}

namespace Rhino.DocObjects.Tables
{
    public sealed class ViewTable
    {
        public RhinoView ActiveView { get; } = new RhinoView();
    }
}

namespace Rhino.Display
{
    /// <summary>A viewport with nothing drawn in it: captures are blank white bitmaps.</summary>
    public sealed class RhinoView
    {
        public Size Size => new Size(1600, 1000);

        public Bitmap CaptureToBitmap(Size size, bool grid, bool worldAxes, bool cplaneAxes)
        {
            var bitmap = new Bitmap(size.Width, size.Height);
            using (Graphics g = Graphics.FromImage(bitmap)) { g.Clear(Color.White); }
            return bitmap;
        }
    }
}

namespace Rhino.PlugIns
{
    public enum LoadReturnCode { Success, ErrorShowDialog }

    public abstract class PlugIn
    {
        /// <summary>protected internal, so that HostProgram can call it as Rhino does.</summary>
        protected internal virtual LoadReturnCode OnLoad(ref string errorMessage) => LoadReturnCode.Success;
    }
}

namespace Rhino.Commands
{
    public enum Result { Success, Cancel, Failure }

    public enum RunMode { Interactive }

    public abstract class Command
    {
        public abstract string EnglishName { get; }

        /// <summary>protected internal, so that HostProgram can run the command as Rhino does.</summary>
        protected internal abstract Result RunCommand(RhinoDoc doc, RunMode mode);
    }
}

namespace Rhino.Input
{
    public enum GetResult { Cancel, Option }
}

namespace Rhino.Input.Custom
{
    /// <summary>
    /// Takes its answer from the words that followed the command's name on its input line; a word
    /// that names no option, or none at all, cancels as Escape does.
    /// </summary>
    public class GetOption
    {
        private readonly List<string> _options = new List<string>();
        private string _prompt;
        private int _index;

        public void SetCommandPrompt(string prompt) { _prompt = prompt; }

        /// <summary>Option indices start at 1, as in Rhino.</summary>
        public int AddOption(string englishOption)
        {
            _options.Add(englishOption);
            return _options.Count;
        }

        public GetResult Get()
        {
            RhinoApp.WriteLine(_prompt + " ( " + string.Join(" ", _options) + " ):");
            string answer = HostProgram.NextAnswer();
            _index = _options.FindIndex(o => string.Equals(o, answer, StringComparison.OrdinalIgnoreCase)) + 1;
            return _index > 0 ? GetResult.Option : GetResult.Cancel;
        }

        public int OptionIndex() => _index;
    }
}
