/*
 * Plain data for one blueprint piece: three text fields, then the position, four rotation and
 * scale components stored as separate floats.
 */
using UnityEngine;

namespace PRIRONOR.Core.Planos
{
    public struct PiezaPlano
    {
        public string Nombre;
        public string Categoria;
        public string Info;
        public float Px, Py, Pz;
        public float Rx, Ry, Rz, Rw;
        public float Sx, Sy, Sz;
    }
}
