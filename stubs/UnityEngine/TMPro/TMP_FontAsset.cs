// Stand-in for TextMesh Pro's TMP_FontAsset: a named font with its material.
using UnityEngine;

namespace TMPro
{
    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }
}
