// Stand-in for Jotunn's AssetUtils: textures and sprites read from image files (null when the file is missing).
using System.IO;
using UnityEngine;
namespace Jotunn.Utils
{
    public static class AssetUtils
    {
        public static Texture2D LoadTexture(string texturePath, bool relativePath = true)
        {
            string ruta = texturePath;
            if (relativePath)
                ruta = Path.Combine(BepInEx.Paths.PluginPath, texturePath);
            if (!File.Exists(ruta))
                return null;
            if (!ruta.EndsWith(".png") && !ruta.EndsWith(".jpg"))
            {
                Logger.LogError("Unsupported texture format: " + ruta);
                return null;
            }
            var textura = new Texture2D(2, 2);
            if (!textura.LoadImage(File.ReadAllBytes(ruta)))
                return null;
            return textura;
        }

        public static Sprite LoadSpriteFromFile(string spritePath)
        {
            Texture2D textura = LoadTexture(spritePath);
            if (textura == null)
                return null;
            return Sprite.Create(textura, new Rect(0f, 0f, textura.width, textura.height), Vector2.zero);
        }
    }
}
