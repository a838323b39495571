/*
 * Makes sure the Harmony the mod is built against can be had before anything touches it. Ensure
 * looks for it among the loaded assemblies, then beside the mod's own assembly, and reports why
 * the mod stays off when neither has it. Nothing here names a Harmony type, so calling it never
 * makes the runtime resolve Harmony itself.
 */
using System.IO;
using System.Linq;
using System.Reflection;

namespace RenriMex.NativeKit;

internal static class HarmonyHome
{
    internal static bool Ensure(string mod, string logFile)
    {
        try
        {
            Assembly own = typeof(HarmonyHome).Assembly;
            AssemblyName wanted = own.GetReferencedAssemblies().FirstOrDefault(a => a.Name == "0Harmony");
            if (wanted == null)
            {
                Report(mod, logFile, "could not start: the build names no Harmony.");
                return false;
            }
            // A loaded copy of the same name and at least the same version serves.
            if (AppDomain.CurrentDomain.GetAssemblies().Any(a => Serves(a.GetName(), wanted)))
            {
                return true;
            }
            string beside = Path.Combine(Path.GetDirectoryName(own.Location) ?? "", wanted.Name + ".dll");
            if (File.Exists(beside) && Serves(Assembly.LoadFrom(beside).GetName(), wanted))
            {
                return true;
            }
            Report(mod, logFile, $"could not start: Harmony {wanted.Version} is neither loaded nor in {Path.GetDirectoryName(beside)}; {mod} stays off.");
            return false;
        }
        catch (Exception e)
        {
            Report(mod, logFile, "could not start: Harmony could not be loaded (" + e.Message + "); " + mod + " stays off.");
            return false;
        }
    }

    private static bool Serves(AssemblyName found, AssemblyName wanted) =>
        found.Name == wanted.Name && found.Version >= wanted.Version;

    /// <summary>
    /// Writes the message the way the mod logs: a line in the named file in the temp folder, and
    /// the Godot console. Never throws.
    /// </summary>
    internal static void Report(string mod, string logFile, string message)
    {
        try { File.AppendAllText(Path.Combine(Path.GetTempPath(), logFile), $"{DateTime.Now:HH:mm:ss}  {message}" + Environment.NewLine); }
        catch { }
        try { Godot.GD.Print($"[{mod}] " + message); }
        catch { }
    }
}
