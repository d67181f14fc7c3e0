/*
 * Captures the local player's silhouette into a pooled 256×256 render texture and shows it on a
 * camera-facing quad as a fading line-scan effect. Capture builds an orthographic view aligned
 * with the main camera and draws every visible mesh of the player with a mask material through one
 * shared command buffer, executed at once. The EvasionScan component attached to the quad then
 * animates the shader over 0.45 s, destroys itself, and hands its texture back to the pool. Trail
 * allows one burst every 0.65 s, of three captures 0.08 s apart. The console command calls Capture
 * directly.
 */
using System.Collections;
using System.Collections.Generic;
using PRIRONOR.Core.Vfx;
using UnityEngine;
using UnityEngine.Rendering;

namespace PRIRONOR.Espada
{
    // Captura la silueta del personaje para el efecto de evasión (escaneo de líneas).
    // Se captura con un CommandBuffer propio sobre un RenderTexture y se dibuja en un quad
    // que se va desvaneciendo. No se usa Shader.SetGlobalTexture.
    public class EvasionScan : MonoBehaviour
    {
        /// <summary>
        /// Textures handed back by finished scans; ReleaseRT keeps at most six here and releases
        /// and destroys any beyond that.
        /// </summary>
        static readonly Stack<RenderTexture> _rtPool = new Stack<RenderTexture>();
        // Mallas para hornear los SkinnedMeshRenderer, reutilizadas entre capturas.
        static readonly List<Mesh> _meshPool = new List<Mesh>();
        /// <summary>
        /// Set by Capture right after AddComponent: the scan material this instance destroys, and
        /// the snapshot it returns to the pool in OnDestroy.
        /// </summary>
        Material _material;
        RenderTexture _source;
        /// <summary>
        /// Seconds since the quad appeared; Update divides it by Lifetime to get progress.
        /// </summary>
        float _age;
        const float Lifetime = 0.45f;

        static RenderTexture GetRT()
        {
            // Pops until it finds a texture that still exists and is created, and drops stale
            // entries on the way; only when the pool runs empty is a new one made.
            while (_rtPool.Count > 0)
            {
                RenderTexture reused = _rtPool.Pop();
                if (reused != null && reused.IsCreated()) return reused;
            }

            // The 16-bit depth buffer is cleared together with colour before each capture.
            var rt = new RenderTexture(256, 256, 16, RenderTextureFormat.ARGB32);
            rt.name = "MT_EvasionSnapshot_Pooled";
            rt.filterMode = FilterMode.Bilinear;
            rt.wrapMode = TextureWrapMode.Clamp;
            rt.Create();
            return rt;
        }

        static void ReleaseRT(RenderTexture rt)
        {
            if (rt == null) return;
            if (_rtPool.Count < 6) { _rtPool.Push(rt); return; }
            rt.Release();
            Object.Destroy(rt);
        }

        /// <summary>
        /// Grows the pool lazily, so a given index always maps to the same mesh; for example, index
        /// 2 on an empty pool creates meshes 0, 1 and 2. Clear removes the geometry from the last
        /// bake.
        /// </summary>
        static Mesh GetBakeMesh(int index)
        {
            while (_meshPool.Count <= index)
            {
                var bakeMesh = new Mesh();
                bakeMesh.name = "MT_EvasionBakeMesh_" + _meshPool.Count;
                _meshPool.Add(bakeMesh);
            }
            Mesh mesh = _meshPool[index];
            mesh.Clear();
            return mesh;
        }

        // Estela: breves capturas repartidas por el recorrido de la esquiva.
        static float _nextTrail;
        public static void Trail(Player p)
        {
            if (!MTEspadaPlugin.EvasionSilueta.Value || p == null || Time.time < _nextTrail) return;
            // The window starts when the call is accepted, so calls within 0.65 s are ignored even
            // while that burst's captures are still running.
            _nextTrail = Time.time + 0.65f;
            p.StartCoroutine(CaptureTrail(p));
        }

        static IEnumerator CaptureTrail(Player p)
        {
            // The loop index goes to Capture, where it changes the shader's step seed for each
            // capture in the burst.
            for (int i = 0; i < 3; i++)
            {
                // Each capture checks again, so the burst stops if the player has been destroyed,
                // is no longer the local player, or has died.
                if (p == null || p != Player.m_localPlayer || p.IsDead()) yield break;
                Capture(p, i);
                yield return new WaitForSeconds(0.08f);
            }
        }

        /// <summary>
        /// These are shared by every capture. The capture material is cached once it loads, and the
        /// buffer and property block are created on first use.
        /// </summary>
        static Material _captureMat;
        static UnityEngine.Rendering.CommandBuffer _cmd;
        static MaterialPropertyBlock _propBlock;

        // Dibuja el personaje desde la cámara en un RenderTexture con proyección ortográfica
        // y crea el quad que muestra el escaneo.
        public static bool Capture(Player p, int index = 0)
        {
            Camera camera = Camera.main;
            if (camera == null || p == null) return false;

            // Material del escaneo y máscara de captura; sin ellos no hay efecto.
            var material = MTBundle.Material("MT_EvasionScan");
            // Each call loads its own scan material, because every quad destroys its own on
            // failure or in OnDestroy.
            if (_captureMat == null) _captureMat = MTBundle.Material("MT_EvasionCapture");
            if (material == null || _captureMat == null)
            {
                if (material != null) Object.Destroy(material);
                return false;
            }

            RenderTexture snapshot = GetRT();

            // The same buffer serves every capture. It is cleared before the draws are recorded
            // and again in finally.
            _cmd ??= new UnityEngine.Rendering.CommandBuffer { name = "PRIRONOR captura evasión" };
            _cmd.Clear();
            var buffer = _cmd;
            _propBlock ??= new MaterialPropertyBlock();

            // Vista de la cámara situada a 8 m detrás del centro del personaje.
            Vector3 center = p.GetCenterPoint();
            Quaternion camRot = camera.transform.rotation;
            // The capture square is 3.8 m, scaled up with the player's height scale but never
            // below 3.8 m; lossyScale.y 1.5 gives 5.7 m. The quad uses the same size, so the
            // silhouette matches the character's world size.
            float snapshotSize = 3.8f * Mathf.Max(1f, p.transform.lossyScale.y);
            Matrix4x4 projection = Matrix4x4.Ortho(
                -snapshotSize / 2f,
                snapshotSize / 2f,
                -snapshotSize / 2f,
                snapshotSize / 2f,
                0.1f,
                20f);
            // The virtual eye sits 8 m behind the centre, along the camera's forward, with the
            // camera's rotation. Scaling Z by -1 follows Unity's view-space convention, where the
            // camera looks down -Z. The centre therefore lies at depth 8, inside the 0.1–20 range.
            Matrix4x4 view = Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) *
                Matrix4x4.TRS(center - camera.transform.forward * 8f, camRot, Vector3.one).inverse;
            try
            {
                buffer.SetRenderTarget(snapshot);
                buffer.ClearRenderTarget(true, true, Color.clear);
                buffer.SetViewProjectionMatrices(view, GL.GetGPUProjectionMatrix(projection, false));

                // Cada submalla visible del personaje se dibuja con el material de captura.
                int bakeIndex = 0;
                foreach (Renderer rendererRaw in p.GetComponentsInChildren<Renderer>())
                {
                    if (!rendererRaw.enabled || !rendererRaw.gameObject.activeInHierarchy) continue;
                    Mesh targetMesh = null;
                    // A skinned renderer is baked into its own pooled mesh, which holds its
                    // current pose. bakeIndex advances per skinned renderer, so none of them
                    // overwrites another within a capture.
                    if (rendererRaw is SkinnedMeshRenderer skinned && skinned.sharedMesh != null)
                    {
                        targetMesh = GetBakeMesh(bakeIndex++);
                        skinned.BakeMesh(targetMesh);
                    }
                    else if (rendererRaw is MeshRenderer)
                    {
                        // Renderers that are neither skinned nor mesh renderers leave targetMesh
                        // null and are skipped.
                        targetMesh = rendererRaw.GetComponent<MeshFilter>()?.sharedMesh;
                    }
                    if (targetMesh == null) continue;
                    Material[] sharedMaterials = rendererRaw.sharedMaterials;
                    // Submesh i is paired with material i, and the loop stops at the shorter of
                    // the two lists.
                    for (int subMesh = 0;
                        subMesh < targetMesh.subMeshCount && subMesh < sharedMaterials.Length;
                        subMesh++)
                    {
                        Material sourceMaterial = sharedMaterials[subMesh];
                        if (sourceMaterial == null) continue;
                        // The block is cleared for each submesh, so a texture from the previous
                        // submesh never carries over to one without _MainTex.
                        _propBlock.Clear();
                        if (sourceMaterial.HasProperty("_MainTex"))
                        {
                            Texture tex = sourceMaterial.GetTexture("_MainTex");
                            if (tex != null) _propBlock.SetTexture("_MainTex", tex);
                            // Packed the Unity way: tiling in xy and offset in zw.
                            _propBlock.SetVector("_MainTex_ST", new Vector4(
                                sourceMaterial.GetTextureScale("_MainTex").x,
                                sourceMaterial.GetTextureScale("_MainTex").y,
                                sourceMaterial.GetTextureOffset("_MainTex").x,
                                sourceMaterial.GetTextureOffset("_MainTex").y));
                        }
                        // El color del material original pasa a la máscara.
                        _propBlock.SetColor("_Color", sourceMaterial.HasProperty("_Color")
                            ? sourceMaterial.GetColor("_Color") : UnityEngine.Color.white);
                        buffer.DrawMesh(targetMesh, rendererRaw.localToWorldMatrix, _captureMat, subMesh, 0, _propBlock);
                    }
                }

                // The buffer runs here, so the snapshot is filled and the bake meshes are free
                // again before Capture returns.
                Graphics.ExecuteCommandBuffer(buffer);

                // La silueta se muestra en un quad en el centro del personaje, orientado como la cámara.
                var quad = GameObject.CreatePrimitive(PrimitiveType.Quad);
                quad.name = "MT_EvasionScan";
                // The collider is removed so the effect quad plays no part in physics.
                Object.Destroy(quad.GetComponent<Collider>());
                // Position, rotation and size match the orthographic view, so the texture overlays
                // the character exactly.
                quad.transform.SetPositionAndRotation(center, camRot);
                quad.transform.localScale = Vector3.one * snapshotSize;
                var mr = quad.GetComponent<MeshRenderer>();
                mr.enabled = false;
                mr.shadowCastingMode = ShadowCastingMode.Off;
                mr.receiveShadows = false;
                mr.sharedMaterial = material;
                mr.enabled = true;

                material.mainTexture = snapshot;
                // For example, frame 1000 with index 2 gives seed 1034.
                material.SetFloat("_StepSeed", Time.frameCount + index * 17);
                // Las líneas se desplazan según el movimiento del personaje en pantalla.
                Vector3 localVelocity = camera.transform.InverseTransformDirection(p.GetVelocity());
                // The velocity in camera space; its x and y give the direction on screen. Below
                // 0.1 m/s (sqrMagnitude 0.01) it falls back to screen right.
                var scanDir = new Vector2(localVelocity.x, localVelocity.y);
                if (scanDir.sqrMagnitude < 0.01f) scanDir = Vector2.right;
                scanDir.Normalize();
                material.SetVector("_ScanDir", new Vector4(scanDir.x, scanDir.y, 0, 0));

                // From here on the component owns the material and the snapshot.
                EvasionScan scan = quad.AddComponent<EvasionScan>();
                scan._material = material;
                scan._source = snapshot;
                return true;
            }
            catch (System.Exception ex)
            {
                // On failure the material is destroyed and the snapshot goes back to the pool.
                Object.Destroy(material);
                ReleaseRT(snapshot);
                PRIRONOR.Core.MTCorePlugin.Log.LogWarning("Captura de evasión: " + ex.Message);
                return false;
            }
            finally
            {
                // Limpia lo que dibujó para que un DrawMesh nunca se repita en el siguiente uso.
                buffer.Clear();
            }
        }

        // El escaneo se va atenuando a lo largo de su vida.
        void Update()
        {
            _age += Time.deltaTime;
            // All parameters are linear in t. Age 0.225 s gives t 0.5, stretch 1.175, line width
            // 0.6 and alpha gain 0.45; at t 1 the alpha gain reaches 0.
            float t = Mathf.Clamp01(_age / Lifetime);

            _material.SetFloat("_Stretch", Mathf.Lerp(0.15f, 2.2f, t));
            _material.SetFloat("_Stagger", 0.02f + 0.2f * t);
            _material.SetFloat("_LineWidth", Mathf.Lerp(0.95f, 0.25f, t));
            _material.SetFloat("_Density", 1f - 0.65f * t);
            _material.SetFloat("_Concentration", 0.4f * t);
            _material.SetFloat("_AlphaGain", (1f - t) * 0.9f);

            // Destroying the object triggers OnDestroy, which releases the resources.
            if (t >= 1f) Destroy(gameObject);
        }

        void OnDestroy()
        {
            // _source is nulled after it is released, so the same texture cannot be pooled twice.
            if (_material != null) Object.Destroy(_material);
            if (_source != null)
            {
                ReleaseRT(_source);
                _source = null;
            }
        }
    }

    // Orden de consola para probar el efecto sin entrar en combate: mt_evasion_preview.
    public class EvasionPreviewCommand : Jotunn.Entities.ConsoleCommand
    {
        public override string Name => "mt_evasion_preview";
        public override string Help => "Show your silhouette with the line-scan dodge effect, without moving or spending stamina";

        public override void Run(string[] args)
        {
            Player p = Player.m_localPlayer;
            if (p == null) return;
            // Prints a localized success or failure message from Capture's result, without the
            // config toggle or the Trail throttle.
            Console.instance.Print(EvasionScan.Capture(p)
                ? PRIRONOR.Core.I18n.Tr.Get("espada_dodge_effect_generated")
                : PRIRONOR.Core.I18n.Tr.Get("espada_effect_unavailable_check_mt_vfx"));
        }
    }
}
