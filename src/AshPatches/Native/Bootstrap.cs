// Everything that touches game code is deferred into Start(), which is
// NoInlining, so its references are only resolved when it is actually called.
using System;
using System.Runtime.CompilerServices;
using RenriMex.NativeKit;

namespace AshPatches.Native
{
    public class Bootstrap : Dec.Dec
    {
        public override void PostLoad(Action<string> reporter)
        {
            try
            {
                if (HarmonyHome.Ensure("Patches", "ashpatches.log"))
                {
                    Start();
                }
            }
            catch (Exception e)
            {
                HarmonyHome.Report("Patches", "ashpatches.log", "could not start: " + e);
            }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Start()
        {
            PatchesMod.ApplyAll("game mod loader");
        }
    }
}
