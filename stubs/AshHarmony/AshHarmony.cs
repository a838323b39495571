/*
 * Tiny stand-in for AshHarmony, the RenriMex loader's shared copy of Harmony, which the mod finds
 * by assembly name. Its Harmony and HarmonyMethod hand the work on to Lib.Harmony (kept apart by
 * an extern alias), so patches made through it are real Harmony patches under its own id.
 */
extern alias LibHarmony;
using System.Reflection;

namespace HarmonyLib;

public class Harmony
{
    private readonly LibHarmony::HarmonyLib.Harmony _harmony;

    public Harmony(string id) => _harmony = new LibHarmony::HarmonyLib.Harmony(id);

    public MethodInfo Patch(MethodBase original, HarmonyMethod prefix = null, HarmonyMethod postfix = null,
        HarmonyMethod transpiler = null, HarmonyMethod finalizer = null) =>
        _harmony.Patch(original, prefix?.Method, postfix?.Method, transpiler?.Method, finalizer?.Method);
}

public class HarmonyMethod
{
    internal readonly LibHarmony::HarmonyLib.HarmonyMethod Method;

    public HarmonyMethod(MethodInfo method) => Method = new LibHarmony::HarmonyLib.HarmonyMethod(method);
}
