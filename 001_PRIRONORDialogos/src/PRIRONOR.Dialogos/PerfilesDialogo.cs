/*
 * Perfiles de diálogo (ADR-0011): qué BIBLIOTECA habla por cada NPC.
 */

using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using PRIRONOR.Core;
using PRIRONOR.Core.Npc;
using PRIRONOR.Core.Rueda;
using UnityEngine;

namespace PRIRONOR.Dialogos
{
    /// <summary>
    /// Perfil de diálogo: el NOMBRE de la biblioteca (dialogo_orsted…) y las
    /// fuentes de las que saca sus frases.
    /// </summary>
    public sealed class PerfilDialogo
    {
        /// <summary>El identificador del perfil; sin fuentes declaradas, su única
        /// fuente es él mismo.</summary>
        public readonly string Id;
        public readonly string[] Fuentes;

        public PerfilDialogo(string id, params string[] fuentes)
        {
            Id = id;
            Fuentes = fuentes.Length > 0 ? fuentes : new[] { id };
        }
    }

    /// <summary>Reconoce QUÉ voz le toca a cada NPC por su prefab.</summary>
    internal sealed class PorPrefab : IReconocedorPerfil
    {
        private readonly Dictionary<string, string> _mapa;

        public PorPrefab(Dictionary<string, string> mapa) { _mapa = mapa; }

        public string Reconocer(Character c, string prefab)
        {
            string perfil;
            return _mapa.TryGetValue(prefab, out perfil) ? perfil : null;
        }
    }

    /// <summary>
    /// Reconoce QUÉ voz le toca por el OFICIO de su mochila (MT.Core): así cualquier PNJ
    /// guardia suena guardia sin añadir a mano cada prefab.
    /// </summary>
    internal sealed class PorOficio : IReconocedorPerfil
    {
        public string Reconocer(Character c, string prefab)
        {
            MochilaNpc m = c.GetComponent<MochilaNpc>();
            if (m == null)
            {
                return null;
            }

            switch (m.Oficio)
            {
                case Oficio.Mercader:
                    return "-"; // los mercaderes: mudos
                case Oficio.Maestro:
                    return "maestro";
                case Oficio.Infanteria:
                case Oficio.Arquero:
                case Oficio.Capitan:
                    return "guardia";
                case Oficio.Aldeano:
                    return "aldeano";
                case Oficio.Aventurero:
                    return "gen";
                default:
                    return "gen";
            }
        }
    }

    /// <summary>
    /// Los COMPAÑEROS (CompaneroNpc) hablan con «gen», el coloquial común.
    /// </summary>
    internal sealed class PorCompanero : IReconocedorPerfil
    {
        public string Reconocer(Character c, string prefab)
        {
            return c.GetComponent<CompaneroNpc>() != null ? "gen" : null;
        }
    }

    /// <summary>
    /// Autoridad de los perfiles: el registro, las reglas de reconocimiento, el
    /// diccionario agregado y las bolsas de frases por perfil+situación+matiz.
    /// </summary>
    public static class PerfilesDialogo
    {
        public const string Generico = "gen";
        public const string Mudo = "-";

        static readonly Dictionary<string, PerfilDialogo> Perfiles = new Dictionary<string, PerfilDialogo>();

        // Las reglas por orden de prueba: la primera que dé SALE. Cada una ve el
        // componente Character y el prefab; devuelve el perfil o null.
        static readonly List<IReconocedorPerfil> Reglas = new List<IReconocedorPerfil>();

        static readonly Dictionary<string, BolsaFrases> Bolsas = new Dictionary<string, BolsaFrases>();

        static readonly Func<double> Azar = () => UnityEngine.Random.value;

        static DiccionarioFrases _diccionario;

        static PerfilesDialogo()
        {
            Registrar(new PerfilDialogo(Generico));
            Registrar(new PerfilDialogo("orsted"));
            Registrar(new PerfilDialogo("maestro", "maestro", Generico));
            Registrar(new PerfilDialogo("guardia", "guardia", Generico));

            // Los PNJ con prefab propio.
            var mapa = new Dictionary<string, string>();
            mapa["MT_Orsted"] = "orsted";
            mapa["MT_Kalman"] = "maestro";
            mapa["MT_Guardia_Infanteria"] = "guardia";
            mapa["MT_Guardia_Arquero"] = "guardia";
            mapa["MT_Guardia_Capitan"] = "guardia";
            Reconocedor(new PorPrefab(mapa));

            Reconocedor(new PorOficio());

            Reconocedor(new PorCompanero());
        }

        /// <summary>Da de alta un perfil (o lo reemplaza).</summary>
        public static void Registrar(PerfilDialogo perfil)
        {
            Perfiles[perfil.Id] = perfil;
            Reiniciar();
        }

        /// <summary>Una regla más de reconocimiento. primero = antes que las demás.</summary>
        public static void Reconocedor(IReconocedorPerfil regla, bool primero = false)
        {
            if (primero)
            {
                Reglas.Insert(0, regla);
            }
            else
            {
                Reglas.Add(regla);
            }
        }

        /// <summary>
        /// El perfil de un NPC, o null para no intervenir: decide la primera regla
        /// que responda; null también si es mudo o si su perfil no está dado de alta.
        /// </summary>
        public static string De(Character c)
        {
            if (c == null || c is Player)
            {
                return null;
            }

            string prefab = Utils.GetPrefabName(c.gameObject);
            foreach (IReconocedorPerfil regla in Reglas)
            {
                string dicho = regla.Reconocer(c, prefab);
                if (dicho == null)
                {
                    continue;
                }

                return dicho != Mudo && Perfiles.ContainsKey(dicho) ? dicho : null;
            }

            return null;
        }

        /// <summary>El diccionario agregado, construido una vez (lo pide también
        /// el comando mt_dialogos).</summary>
        public static DiccionarioFrases Diccionario
        {
            get
            {
                if (_diccionario == null)
                {
                    var ids = new HashSet<string>();
                    foreach (PerfilDialogo perfil in Perfiles.Values)
                    {
                        foreach (string f in perfil.Fuentes)
                        {
                            ids.Add(f);
                        }
                    }

                    _diccionario = DiccionarioFrases.Construir(
                        PRIRONOR.Core.I18n.Tr.Catalog.Keys("English", "dialogo_"), ids);
                    MTDialogosPlugin.Log?.LogInfo($"MT Diálogos: {_diccionario.Total} frases, "
                        + $"{_diccionario.Rechazadas.Count} claves apartadas "
                        + $"(mt_dialogos para verlas).");
                }

                return _diccionario;
            }
        }

        /// <summary>Los perfiles dados de alta (el comando del diagnóstico los recorre).</summary>
        public static ICollection<string> Ids { get { return Perfiles.Keys; } }

        /// <summary>
        /// La frase de una situación para un perfil: primero de su bolsa del matiz,
        /// y si no sale nada, de la bolsa sin matiz. Con mezclar, un 40 % de las
        /// veces se salta el matiz.
        /// </summary>
        public static string Elegir(string perfil, Situacion s, string matiz, float ahora, bool mezclar = false)
        {
            bool critica = DialogosRules.Defs[(int)s].Prioridad >= 70;

            if (matiz != null && !(mezclar && UnityEngine.Random.value < 0.4f))
            {
                string propia = Bolsa(perfil, s, matiz).Sacar(ahora, critica, Azar);
                if (propia != null)
                {
                    return propia;
                }
            }

            return Bolsa(perfil, s, null).Sacar(ahora, critica, Azar);
        }

        private static BolsaFrases Bolsa(string perfil, Situacion s, string matiz)
        {
            string clave = perfil + "|" + (int)s + "|" + matiz;
            BolsaFrases bolsa;
            if (Bolsas.TryGetValue(clave, out bolsa))
            {
                return bolsa;
            }

            PerfilDialogo p;
            if (!Perfiles.TryGetValue(perfil, out p))
            {
                p = Perfiles[Generico];
            }

            bolsa = new BolsaFrases(Diccionario.De(p.Fuentes, s, matiz));
            Bolsas[clave] = bolsa;
            return bolsa;
        }

        /// <summary>Olvida el diccionario y las bolsas: se llama al dar de alta un perfil.</summary>
        public static void Reiniciar()
        {
            Bolsas.Clear();
            _diccionario = null;
        }
    }
}
