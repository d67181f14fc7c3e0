using UnityEngine;
using PRIRONOR.Core.Planos;

namespace PRIRONOR.Gremio.Mundo;

/// <summary>
/// La guarnición del estandarte del campamento: la primera vez trae dos guardias a sus
/// lados, y cada vez repone el banco y el buzón si no hay ninguno cerca.
/// </summary>
public class GuarnicionGremio : MonoBehaviour
{
    // Marca en el ZDO: los guardias ya se trajeron.
    private const string ZdoHecha = "mt_guarnicion";

    // Solo el dueño del ZDO; los guardias, una sola vez.
    private void Start()
    {
        ZNetView znv = GetComponent<ZNetView>();
        if (znv == null || !znv.IsValid() || !znv.IsOwner() || ZNetScene.instance == null) return;

        AsegurarServicios();

        ZDO zdo = znv.GetZDO();
        if (zdo.GetBool(ZdoHecha, false)) return;
        zdo.Set(ZdoHecha, true);
        Traer("MT_Guardia_Infanteria", transform.position + transform.right * 2f + transform.forward * 1.5f);
        Traer("MT_Guardia_Arquero", transform.position - transform.right * 2f + transform.forward * 1.5f);
    }

    // Banco y buzón: si no hay ninguno en 28 m, se colocan junto al estandarte.
    private void AsegurarServicios()
    {
        Collider[] cerca = Physics.OverlapSphere(transform.position, 28f);
        bool hayBanco = false, hayBuzon = false;
        for (int i = 0; i < cerca.Length; i++)
        {
            Piece pieza = cerca[i].GetComponentInParent<Piece>();
            if (pieza == null) continue;
            string nombre = pieza.gameObject.name;
            if (nombre.StartsWith("MT_Banco")) hayBanco = true;
            if (nombre.StartsWith("MT_BuzonGremio")) hayBuzon = true;
        }

        if (!hayBanco)
            TraerPieza("MT_Banco", transform.position + transform.right * 4.5f + transform.forward * 1.5f);
        if (!hayBuzon)
            TraerPieza("MT_BuzonGremio", transform.position + transform.right * 3f + transform.forward * 1.5f);
    }

    // Coloca la pieza sobre el suelo, como parte del campamento y sin poder desmontarse.
    private void TraerPieza(string prefab, Vector3 pos)
    {
        GameObject pieza = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (pieza == null) return;

        Vector3 posFinal = Planos.Suelo(pos);
        var nueva = Object.Instantiate(pieza, posFinal, Quaternion.LookRotation(transform.forward));

        Piece p = nueva.GetComponent<Piece>();
        if (p != null)
        {
            p.m_canBeRemoved = false;
            Vector3 clave = PiezaGremio.CentroDe(GetComponent<Piece>(), transform.position);
            PiezaGremio.Marcar(p, clave);
            // El escudo del puesto se ajusta a la pieza nueva.
            EscudoGremio escudo = EscudoGremio.DelPuesto(clave);
            if (escudo != null) escudo.Ajustar();
            try { p.OnPlaced(); } catch { }
        }
        WearNTear nt = nueva.GetComponent<WearNTear>();
        if (nt != null)
        {
            try { nt.OnPlaced(); } catch { }
        }
    }

    private void Traer(string prefab, Vector3 pos)
    {
        GameObject pieza = ZNetScene.instance.GetPrefab(prefab);
        if (pieza == null) return;
        Object.Instantiate(pieza, pos + Vector3.up * 0.3f, transform.rotation);
    }
}
