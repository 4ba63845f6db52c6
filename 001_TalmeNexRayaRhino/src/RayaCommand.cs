/*
 * Two Rhino commands drive the Raya panel: Raya asks the loaded plug-in to show its panel, and
 * RayaLanguage prompts for a panel language and hands the chosen code to the plug-in. Both catch
 * every exception, log it, echo its message to the command line and return Failure instead of
 * letting it reach Rhino.
 */
using System;
using TalmeNex.Raya.Ui;
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace TalmeNex.Raya.Rhino
{
    public sealed class RayaCommand : Command
    {
        public override string EnglishName { get { return "Raya"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                var plugin = RayaPlugIn.Instance;
                // Instance stays null until the plug-in object has been constructed, so the
                // command stops here rather than dereferencing it.
                if (plugin == null) { RhinoApp.WriteLine("Raya: plug-in not loaded."); return Result.Failure; }
                plugin.ShowPanel();
                return Result.Success;
            }
            catch (Exception ex) { RayaLog.Write("RayaCommand failed", ex); RhinoApp.WriteLine("Raya: " + ex.Message); return Result.Failure; }
        }
    }

    public sealed class RayaLanguageCommand : Command
    {
        public override string EnglishName { get { return "RayaLanguage"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            try
            {
                var go = new GetOption();
                go.SetCommandPrompt("Raya panel language");
                int iEn = go.AddOption("English"), iDe = go.AddOption("Deutsch"), iPl = go.AddOption("Polski");
                int iEs = go.AddOption("Espanol"), iIt = go.AddOption("Italiano");
                if (go.Get() != GetResult.Option) { return Result.Cancel; }
                int idx = go.OptionIndex();
                // Any index not matched, English included, falls through to "en"; e.g. choosing
                // Polski gives idx == iPl and code "pl".
                string code = idx == iDe ? "de" : idx == iPl ? "pl" : idx == iEs ? "es" : idx == iIt ? "it" : "en";
                RayaPlugIn.SetLanguage(code);
                RhinoApp.WriteLine("Raya: language set to " + code + ".");
                return Result.Success;
            }
            catch (Exception ex) { RayaLog.Write("RayaLanguageCommand failed", ex); RhinoApp.WriteLine("Raya: " + ex.Message); return Result.Failure; }
        }
    }
}
