// Stand-in for MagicaCloth2's manager: plain, written from what the mod calls; not the real library.
using System;

namespace MagicaCloth2
{
    public static class MagicaManager
    {
        public static event Action OnPreSimulation;

        /// <summary>Raised by the frame loop before the (absent) cloth simulation would run.</summary>
        public static void RaisePreSimulation() { OnPreSimulation?.Invoke(); }
    }
}
