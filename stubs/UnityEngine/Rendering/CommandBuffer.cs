// Stand-in for Unity's Rendering.CommandBuffer: keeps the list of commands recorded (render target, clears, matrices, meshes); nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    public class CommandBuffer
    {
        public string name { get; set; } = "";

        private readonly List<string> m_ordenes = new List<string>();

        public void Clear() { m_ordenes.Clear(); }

        public void SetRenderTarget(RenderTargetIdentifier rt) { m_ordenes.Add("SetRenderTarget " + rt); }

        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor)
        {
            m_ordenes.Add("ClearRenderTarget " + clearDepth + " " + clearColor + " " + backgroundColor);
        }

        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) { m_ordenes.Add("SetViewProjectionMatrices"); }

        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null)
        {
            // A null mesh or material is skipped without being recorded here, whereas Unity's
            // DrawMesh throws ArgumentNullException for a null mesh.
            if (mesh == null || material == null) return;
            m_ordenes.Add("DrawMesh " + mesh.name + " " + material.name + " " + submeshIndex);
        }
    }
}
