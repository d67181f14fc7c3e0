using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace PRIRONOR.Core
{
    /// <summary>Registro de proyectiles en vuelo. El de Valheim no es accesible, así que este se
    ///    alimenta desde el parche de Projectile.Setup.</summary>
    public static class ProyectilesVivos
    {
        public static readonly HashSet<Projectile> Todos = new HashSet<Projectile>();
        static readonly AccessTools.FieldRef<Projectile, Character> Owner = AccessTools.FieldRefAccess<Projectile, Character>("m_owner");

        /// <summary>El dueño del proyectil, o null si no hay proyectil.</summary>
        public static Character Dueno(Projectile p)
        {
            return p == null ? null : Owner(p);
        }

        public static void Limpiar() => Todos.RemoveWhere(x => x == null);

        /// <summary>Acaba el vuelo de un proyectil (desaparece sin impacto). Si esta máquina es su
        ///    dueña, lo destruye por red; si no, lo oculta y pide al dueño que lo destruya. Si no es
        ///    objeto registrado de la red, queda el borrado local.</summary>
        public static void Romper(Projectile pr)
        {
            if (pr == null) return;
            Todos.Remove(pr);
            var nv = pr.GetComponent<ZNetView>();
            if (nv == null || !nv.IsValid()) { UnityEngine.Object.Destroy(pr.gameObject); return; }
            if (nv.IsOwner()) { nv.Destroy(); return; }
            pr.gameObject.SetActive(false);
            ZRoutedRpc.instance?.InvokeRoutedRPC(nv.GetZDO().GetOwner(), Rpc, new object[] { nv.GetZDO().m_uid });
        }

        const string Rpc = "MT_BorrarProyectil";

        static void Recibir(long remitente, ZDOID id)
        {
            var go = ZNetScene.instance != null ? ZNetScene.instance.FindInstance(id) : null;
            if (go == null) return;
            var nv = go.GetComponent<ZNetView>();
            if (nv != null && nv.IsValid() && nv.IsOwner() && go.GetComponent<Projectile>() != null)
                nv.Destroy();
        }

        internal static void RegistrarRpc()
        {
            if (ZRoutedRpc.instance != null) ZRoutedRpc.instance.Register<ZDOID>(Rpc, Recibir);
        }
    }

    [HarmonyPatch(typeof(Projectile), nameof(Projectile.Setup))]
    public static class ProyectilesVivosPatch
    {
        static void Postfix(Projectile __instance)
        {
            if (__instance != null) ProyectilesVivos.Todos.Add(__instance);
        }
    }

    [HarmonyPatch(typeof(ZNet), "Awake")]
    public static class ProyectilesVivosRpcPatch
    {
        static void Postfix() => ProyectilesVivos.RegistrarRpc();
    }
}
