using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;

namespace PRIRONOR.Magia
{
    /// <summary>
    /// Cambio forzoso del clima en un área (EnvMan). Lo aplica el que lanza y se retransmite a
    /// los demás jugadores, que lo aplican si están dentro del radio.
    /// </summary>
    public static class Weather
    {
        private const string Rpc = "MT_Clima";
        private const float Range = 300f;
        private static float _endTime;
        private static Vector3 _center;
        private static string _requestedEnv = "";
        private static Heightmap.Biome _currentBiome;

        /// <summary>Hechizos que fuerzan el clima en un área.</summary>
        public static readonly HashSet<string> HechizosClima = new HashSet<string> { "cumulonimbus", "ventisca", "diluvio", "tormenta_electrica", "huracan" };

        public static bool EsClima(string id) => id != null && HechizosClima.Contains(id);

        /// <summary>Segundos restantes del clima que fijé yo (0 si no hay).</summary>
        private static float _propioHasta;
        public static float PropioRestante => Mathf.Max(0f, _propioHasta - Time.time);

        public static void RegisterRpc()
        {
            ZRoutedRpc.instance.Register<Vector3, string, float>(Rpc, OnWeather);
        }

        public static void Force(Player p, string env, float seconds)
        {
            // el gesto de invocar clima, salvo al despejar
            if (env != "Clear")
                GestoClima.Hacer(p);

            if (p != null)
            {
                // un despeje no deja plazo propio
                if (p == Player.m_localPlayer)
                    _propioHasta = env == "Clear" ? 0f : Time.time + seconds;

                // aplicar y retransmitir con la posición del jugador
                Apply(p.transform.position, env, seconds);

                if (ZRoutedRpc.instance != null)
                    ZRoutedRpc.instance.InvokeRoutedRPC(0L, Rpc, p.transform.position, env, seconds);
            }
        }

        /// <summary>
        /// Fuerza el clima y devuelve siempre true.
        /// </summary>
        public static bool Request(Player p, string env, float seconds)
        {
            Force(p, env, seconds);
            return true;
        }

        private static bool HasEnv(string name)
        {
            return EnvMan.instance != null && EnvMan.instance.m_environments.Any(e => e != null && e.m_name == name);
        }

        /// <summary>
        /// Existente is called only for its one-time log of the available environments. Its result
        /// is discarded.
        /// </summary>
        private static string ClaroDe(string env)
        {
            if (HasEnv(env)) return env;
            Existente(env);
            return "Clear"; // no existe en este juego: cielo claro genérico
        }

        private static readonly Dictionary<string, string[]> Alternativas = new Dictionary<string, string[]>
        {
            // Tormenta: la primera de estas que exista.
            { "ThunderStorm", new[] { "ThunderStorm", "Mistlands_thunder", "Rain" } },
            // Diluvio: lluvia o, si no, lluvia ligera o de pantano.
            { "Rain", new[] { "Rain", "LightRain", "SwampRain" } },
            // Ventisca: ventisca o, si falta, la nieve.
            { "SnowStorm", new[] { "SnowStorm", "Twilight_SnowStorm", "Snow", "Twilight_Snow" } },
        };
        private static bool _listaEnLog;

        /// <summary>Si el entorno no existe en el juego, prueba alternativas y deja la lista en el log.</summary>
        private static string Existente(string env)
        {
            // Candidates are tried in order and the first existing one wins. Names that are not in
            // the table try only themselves.
            if (!Alternativas.TryGetValue(env, out string[] candidatos))
                candidatos = new[] { env };

            foreach (string candidato in candidatos)
            {
                if (HasEnv(candidato)) return candidato;
            }

            // ninguno existe: se deja la lista en el log una sola vez
            if (!_listaEnLog)
            {
                _listaEnLog = true;
                // Callers reach this only after checking EnvMan.instance.
                string lista = string.Join(", ", EnvMan.instance.m_environments.Where(e => e != null).Select(e => e.m_name));
                MTMagiaPlugin.Log.LogWarning($"Clima «{env}» no existe en este juego. Climas disponibles: {lista}");
            }
            // The requested name is returned even though it does not exist.
            return env;
        }

        public static string GetClearEnvironmentForBiome(Heightmap.Biome biome)
        {
            if (EnvMan.instance == null) return "Clear";
            
            switch (biome)
            {
                case Heightmap.Biome.Mountain:
                case Heightmap.Biome.DeepNorth:
                    return ClaroDe("Twilight_Clear");
                case Heightmap.Biome.Mistlands:
                    return ClaroDe("Mistlands_clear");
                case Heightmap.Biome.Plains:
                    return ClaroDe("Heath clear");
                default:
                    return "Clear";
            }
        }

        /// <summary>
        /// The cap is 900 s, that is 15 minutes.
        /// </summary>
        private const float MaxSegundosRemotos = 900f;

        private static void Apply(Vector3 center, string env, float seconds)
        {
            Player local = Player.m_localPlayer;
            if (local == null || EnvMan.instance == null)
                return;

            if (Vector3.Distance(local.transform.position, center) > Range)
                return;

            _center = center;
            // A new request replaces the previous centre, deadline and environment.
            _endTime = Time.time + seconds;
            _requestedEnv = env;
            _currentBiome = local.GetCurrentBiome();

            string envObj = env == "Clear" ? GetClearEnvironmentForBiome(_currentBiome) : Existente(env);

            EnvMan.instance.SetForceEnvironment(envObj);
            if (!string.IsNullOrEmpty(envObj))
            {
                EnvMan.instance.ForceInstantEnvironmentSwitch();
            }
        }

        private static void OnWeather(long sender, Vector3 center, string env, float seconds)
        {
            // NaN must be rejected before the clamp, because Mathf.Clamp passes NaN through and it
            // would break the deadline comparison in Tick.
            if (string.IsNullOrEmpty(env) || float.IsNaN(seconds) || float.IsInfinity(seconds)) return;
            // la duración llega por red: se acota a un máximo sensato
            seconds = Mathf.Clamp(seconds, 0f, MaxSegundosRemotos);
            // un despeje cercano anula el plazo del clima que impuse yo
            Player local = Player.m_localPlayer;
            // A nearby "Clear" from any player resets the caster's own remaining time.
            if (env == "Clear" && local != null &&
                Vector3.Distance(local.transform.position, center) <= Range)
                _propioHasta = 0f;

            Apply(center, env, seconds);
        }

        public static void Tick()
        {
            // An _endTime of 0 means no weather is being forced.
            if (_endTime <= 0f || EnvMan.instance == null)
                return;

            Player local = Player.m_localPlayer;
            // al acabar el plazo o salir del radio, se suelta el clima forzado
            if (Time.time > _endTime || local == null || Vector3.Distance(local.transform.position, _center) > Range)
            {
                _endTime = 0f;
                _propioHasta = 0f;
                _requestedEnv = "";
                _currentBiome = 0;
                // An empty name releases the forced environment.
                EnvMan.instance.SetForceEnvironment("");
                EnvMan.instance.ForceInstantEnvironmentSwitch();
                return;
            }

            // Al despejar, el cielo claro sigue al bioma actual; los demás climas no cambian al viajar.
            if (_requestedEnv == "Clear")
            {
                Heightmap.Biome current = local.GetCurrentBiome();
                // Only a biome change re-forces the environment, and it does so without the
                // instant switch.
                if (current != _currentBiome)
                {
                    _currentBiome = current;
                    string envObj = GetClearEnvironmentForBiome(current);
                    EnvMan.instance.SetForceEnvironment(envObj);
                }
            }
        }
    }

    /// <summary>"Purificar": retira los efectos nocivos.</summary>
    public static class Purify
    {
        private const string Rpc = "MT_Purificar";
        private static readonly string[] Bad = { "Burning", "Frost", "Wet", "Tared", "Poison", "Smoked" };

        public static void RegisterRpc()
        {
            // The sender is ignored, and the handler always purifies the local player.
            ZRoutedRpc.instance.Register(Rpc, (long sender) => Local(Player.m_localPlayer, false));
        }

        /// <summary>Retira los efectos nocivos, o solo el veneno si se pide.</summary>
        public static void Local(Character p, bool poisonOnly)
        {
            if (p == null)
                return;

            // Quemar, Helado, Mojado, Alquitrán, Ahumado + veneno
            foreach (string se in poisonOnly ? (new[] { "Poison" }) : Bad)
                p.GetSEMan().RemoveStatusEffect(se.GetStableHashCode(), false);

            // destello dorado alrededor de quien recibe la cura
            Vfx.Heal(p, Vfx.Dorado, false, 1.5f, false);
        }

        public static void Send(Character target)
        {
            if (target == null)
                return;

            // Non-player characters and the local player are cured on this client. Remote players
            // get the RPC at their own peer.
            if (!(target is Player) || target == Player.m_localPlayer)
            {
                Local(target, false);
                return;
            }

            ZRoutedRpc.instance.InvokeRoutedRPC(target.GetZDOID().UserID, Rpc);
        }
    }

    /// <summary>
    /// Registra las RPC del clima y de la purificación al arrancar la partida.
    /// </summary>
    [HarmonyPatch(typeof(Game), "Start")]
    public static class RegisterRpcsPatch
    {
        private static void Postfix()
        {
            // This runs on every Game.Start, after ZRoutedRpc.instance exists.
            Weather.RegisterRpc();
            Purify.RegisterRpc();
        }
    }

}
