// Stand-in for Unity's Rendering.RenderTargetIdentifier: names the texture a command buffer draws into.
namespace UnityEngine.Rendering
{
    public struct RenderTargetIdentifier
    {
        private readonly Texture m_textura;

        public RenderTargetIdentifier(Texture tex) { m_textura = tex; }

        public static implicit operator RenderTargetIdentifier(Texture tex) { return new RenderTargetIdentifier(tex); }

        public override string ToString() { return m_textura != null ? m_textura.name : "<none>"; }
    }
}
