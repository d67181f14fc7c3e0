// Stand-in for the MagicaCloth2 cloth library: the collider components the project adds, reads and resizes (no cloth is simulated).
using UnityEngine;
namespace MagicaCloth2
{
    public class ColliderComponent : MonoBehaviour
    {
        public Vector3 center = Vector3.zero;
        // x = radio inicial, y = radio final, z = largo.
        protected Vector3 size = new Vector3(0.05f, 0.05f, 0.3f);

        public Vector3 GetSize() { return size; }

        public void SetSize(Vector3 size) { this.size = size; }

        // Escala del objeto (uniforme: la del eje X).
        public float GetScale() { return Mathf.Abs(transform.lossyScale.x); }
    }

    public class MagicaCapsuleCollider : ColliderComponent
    {
        public enum Direction
        {
            X = 0,
            Y = 1,
            Z = 2,
        }

        public Direction direction = Direction.X;
        public bool reverseDirection;
        public bool alignedOnCenter = true;

        public void SetSize(float startRadius, float endRadius, float length)
        {
            size = new Vector3(startRadius, endRadius, length);
        }

        // Eje local de la cápsula (invertido si reverseDirection).
        public Vector3 GetLocalDir()
        {
            Vector3 dir = direction == Direction.X ? Vector3.right : direction == Direction.Y ? Vector3.up : Vector3.forward;
            return reverseDirection ? -dir : dir;
        }
    }
}
