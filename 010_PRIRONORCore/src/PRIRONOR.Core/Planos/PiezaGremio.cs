using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    // Marca en la ZDO de una pieza plantada desde un plano el centro del núcleo al que pertenece, para que la
    // pertenencia se decida por ese ancla y no por la posición de la pieza.
    public sealed class PiezaGremio : MonoBehaviour
    {
        private const string Marca = "mt_gremio_pieza1";
        private const string Nucleo = "mt_gremio_nucleo1";

        // Desplazamiento del centro del núcleo respecto de la pieza, en el espacio del plano.
        public Vector3 DesplazamientoCentro;

        // Rotación local que tenía la pieza en el plano; se descuenta al girar el desplazamiento.
        public Quaternion RotacionPlano = Quaternion.identity;

        public static void Plantilla(GameObject pieza, Vector3 centroLocal)
        {
            PiezaGremio marca = pieza.AddComponent<PiezaGremio>();
            marca.DesplazamientoCentro = centroLocal - pieza.transform.localPosition;
            marca.RotacionPlano = pieza.transform.localRotation;
        }

        private void Start()
        {
            Quaternion ajuste = transform.rotation * Quaternion.Inverse(RotacionPlano);
            Marcar(GetComponent<Piece>(), transform.position + ajuste * DesplazamientoCentro);
        }

        public static void Marcar(Piece pieza, Vector3 centro)
        {
            ZNetView net = pieza != null ? pieza.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid())
            {
                return;
            }

            // Se reclama la ZDO para poder escribir la marca.
            if (!net.IsOwner())
            {
                net.ClaimOwnership();
            }

            if (!net.IsOwner())
            {
                return;
            }

            ZDO zdo = net.GetZDO();
            zdo.Set(Marca, true);
            zdo.Set(Nucleo, centro);
        }

        public static bool Pertenece(Piece pieza, Vector3 centro)
        {
            ZNetView net = pieza != null ? pieza.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid())
            {
                return false;
            }

            ZDO zdo = net.GetZDO();
            Vector3 dif = zdo.GetVec3(Nucleo, centro) - centro;
            return EscudoRules.Pertenece(zdo.GetBool(Marca, false), dif.x, dif.z);
        }

        public static Vector3 CentroDe(Piece pieza, Vector3 defecto)
        {
            ZNetView net = pieza != null ? pieza.GetComponent<ZNetView>() : null;
            if (net == null || !net.IsValid())
            {
                return defecto;
            }

            return net.GetZDO().GetVec3(Nucleo, defecto);
        }
    }
}
