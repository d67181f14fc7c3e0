/*
 * Holds one static flag, Levitando, that any code can read or set; it is false until set.
 */
using BepInEx.Configuration;
using Jotunn.Managers;
using UnityEngine;

namespace PRIRONOR.Core
{
    public static class Estado { public static bool Levitando; }
}
