// Stand-in for Jotunn's extension methods: the ones the project calls.
namespace Jotunn.Extensions
{
    public static class ExtensionesJotunn
    {
    }
}
