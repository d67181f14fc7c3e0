// Stand-in for Valheim's Utils (assembly_valheim): the helpers the project calls.
using UnityEngine;

public static class Utils
{
    // "Greydwarf(Clone)" -> "Greydwarf": the prefab an instance was made from.
    public static string GetPrefabName(GameObject gameObject) => GetPrefabName(gameObject.name);

    public static string GetPrefabName(string name)
    {
        int corte = name.IndexOf('(');
        if (corte >= 0)
            name = name.Substring(0, corte);
        return name.TrimEnd();
    }

    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x;
        float dz = v1.z - v0.z;
        return Mathf.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;
}
