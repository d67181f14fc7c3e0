/*
 * Decides whether a point lies inside a fortress made of marked wall pieces. Marcar stores a
 * fortress centre and a side index on a piece's ZDO. Dentro scans nearby pieces, groups their
 * marks by centre, and answers true once one centre gathers at least four distinct sides while the
 * point lies within its interior radius and height. The bed patch below uses Dentro to override
 * Bed.CheckExposure. The static buffers and lists are reused and cleared on every Dentro call.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using PRIRONOR.Core;
using UnityEngine;

namespace PRIRONOR.Magia;

/// Fortaleza de estructura: 4+ espaldones alrededor = sitio seguro.
public static class FortalezaRefugio
{
    private const string ClaveCentro = "mt_fort_centro";
    private const string ClaveLado = "mt_fort_lado";
    private const float RadioInterior = 4.5f;
    private const float AltoMax = 4f;
    private const int LadosMin = 4;
    private const float UnirCentros = 0.5f;
    /// <summary>
    /// Fixed capacity of 256; colliders beyond that are not returned by OverlapSphereNonAlloc.
    /// </summary>
    private static readonly Collider[] Buffer = new Collider[256];
    private static readonly HashSet<ZNetView> Vistos = new HashSet<ZNetView>();
    private static readonly List<Vector3> Centros = new List<Vector3>();
    private static readonly List<int> Lados = new List<int>();
    private static int _mascara = -1;

    public static void Marcar(GameObject muro, Vector3? centro, int lado)
    {
        // Sides are limited to 0..5 so each can be one bit of a per-centre mask.
        if (muro == null || !centro.HasValue || lado < 0 || lado > 5)
            return;
        ZNetView nv = muro.GetComponent<ZNetView>();
        ZDO zdo = nv != null ? nv.GetZDO() : null;
        if (zdo == null)
            return;
        zdo.Set("mt_fort_centro", centro.Value);
        // Stored as side + 1 because GetInt reads 0 for a missing key, which Dentro then turns
        // into -1 for unmarked pieces.
        zdo.Set("mt_fort_lado", lado + 1);
    }

    public static bool Dentro(Vector3 punto)
    {
        if (_mascara < 0)
            _mascara = LayerMask.GetMask("piece", "piece_nonsolid");
        // Search radius 9.5 (interior radius + 5) reaches wall pieces standing around the
        // interior, not just near the point.
        int n = Physics.OverlapSphereNonAlloc(punto, RadioInterior + 5f, Buffer, _mascara, QueryTriggerInteraction.Collide);
        Vistos.Clear();
        Centros.Clear();
        Lados.Clear();
        bool ok = false;
        for (int i = 0; i < n && !ok; i++)
        {
            ZNetView nv = Buffer[i] != null ? Buffer[i].GetComponentInParent<ZNetView>() : null;
            // Vistos ensures a piece with several colliders is handled only once per call.
            if (nv == null || !nv.IsValid() || !Vistos.Add(nv))
                continue;
            ZDO zdo = nv.GetZDO();
            int lado = zdo.GetInt("mt_fort_lado") - 1;
            if (lado < 0)
                continue;
            Vector3 centro = zdo.GetVec3("mt_fort_centro", Vector3.zero);
            Vector3 d = punto - centro;
            if (Mathf.Abs(d.y) > AltoMax)
                continue;
            Vector3 horiz = new Vector3(d.x, 0f, d.z);
            // The point must lie within 4.5 units horizontally and 4 units vertically of the
            // mark's centre.
            if (horiz.sqrMagnitude > RadioInterior * RadioInterior)
                continue;
            // agrupa por centro
            int idx = Buscar(centro);
            if (idx < 0)
            {
                Centros.Add(centro);
                Lados.Add(0);
                idx = Centros.Count - 1;
            }
            // Duplicate sides set the same bit: sides 0, 1, 1, 3 give mask 0b1011, which counts 3
            // and fails the minimum of 4.
            Lados[idx] |= 1 << lado;
            ok = Contar(Lados[idx]) >= LadosMin;
        }
        Vistos.Clear();
        return ok;
    }

    private static int Buscar(Vector3 centro)
    {
        for (int j = 0; j < Centros.Count; j++)
            if ((Centros[j] - centro).sqrMagnitude < UnirCentros * UnirCentros)
                return j;
        return -1;
    }

    private static int Contar(int m)
    {
        int c = 0;
        while (m != 0)
        {
            c++;
            // Clears the lowest set bit; the loop runs once per set bit, so c ends as the number
            // of distinct sides.
            m &= m - 1;
        }
        return c;
    }
}

/// La cama SÍ descansa dentro de la fortaleza (CheckExposure = intemperie).
[HarmonyPatch(typeof(Bed), "CheckExposure")]
public static class FortalezaRefugioCamaPatch
{
    /// <summary>
    /// When the bed stands inside a fortress, sets the result to true and returns false to skip the
    /// original method; otherwise, or if Dentro throws, the original CheckExposure runs.
    /// </summary>
    private static bool Prefix(Bed __instance, ref bool __result)
    {
        try
        {
            if (__instance == null || !FortalezaRefugio.Dentro(__instance.transform.position))
                return true;
            __result = true;
            return false;
        }
        catch (Exception e)
        {
            AvisoUnaVez.Log("FortalezaRefugio", e);
            return true;
        }
    }
}
