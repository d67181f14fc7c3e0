namespace PRIRONOR.Core.Modelos
{
    /// <summary>
    /// Huesos de cuerpos de distintos orígenes: sus nombres se comparan sin el prefijo
    /// del rig ("mixamorig:LeftArm", "Armature|LeftArm" → "LeftArm").
    /// </summary>
    public static class RigCuerpo
    {
        /// <summary>El nombre del hueso sin prefijo de rig, sin "(Clone)" y sin espacios sobrantes.</summary>
        public static string Limpio(string boneName)
        {
            if (string.IsNullOrEmpty(boneName)) return boneName ?? "";
            string n = boneName.Replace("(Clone)", "").Trim();
            int corte = n.LastIndexOfAny(new[] { ':', '|' });
            if (corte >= 0) n = n.Substring(corte + 1);
            if (n.StartsWith("mixamorig", System.StringComparison.OrdinalIgnoreCase)) n = n.Substring("mixamorig".Length);
            return n.Trim();
        }
    }
}
