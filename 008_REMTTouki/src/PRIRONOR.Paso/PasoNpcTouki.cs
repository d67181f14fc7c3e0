using Object = UnityEngine.Object;
using HarmonyLib;
using UnityEngine;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Touki;

namespace PRIRONOR.Paso
{
    /// <summary>
    /// Puente del Paso hacia los NPC: se registra en el Awake del plugin y
    /// reenvía el rastro a PasoNpc.
    /// </summary>
    internal sealed class PasoNpcTouki : IPasoNpc
    {
        /// <summary>
        /// Passes the call straight to PasoNpc.Rastro without checks of its own.
        /// </summary>
        public void Rastro(Character actor, Vector3 desde, Vector3 hasta) { PasoNpc.Rastro(actor, desde, hasta); }
    }
}
