// Stand-in for Unity's ImageConversion (assembly UnityEngine.ImageConversionModule, looked up by name).
namespace UnityEngine
{
    public static class ImageConversion
    {
    }
}
