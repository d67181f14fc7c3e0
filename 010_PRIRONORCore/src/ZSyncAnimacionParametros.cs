using UnityEngine;

/// <summary>
/// ¿Tiene el animador de la criatura ese parámetro, de ese tipo? El juego no lo pregunta: los
/// disparadores que no existen se pierden sin aviso. En el espacio de nombres global, para que
/// cualquier mod lo llame sobre su <c>ZSyncAnimation</c> sin más.
/// </summary>
public static class ZSyncAnimacionParametros
{
    /// <summary>
    /// Parameters match on name hash and type together, so a trigger and a bool with the same name
    /// count as different. Returns false on a null view, an empty name or no Animator in the
    /// children.
    /// </summary>
    public static bool HasParameter(this ZSyncAnimation anim, string nombre, AnimatorControllerParameterType tipo)
    {
        if (anim == null || string.IsNullOrEmpty(nombre)) return false;
        Animator a = anim.GetComponentInChildren<Animator>();
        if (a == null) return false;
        int hash = Animator.StringToHash(nombre);
        foreach (AnimatorControllerParameter p in a.parameters)
            if (p != null && p.nameHash == hash && p.type == tipo) return true;
        return false;
    }
}
