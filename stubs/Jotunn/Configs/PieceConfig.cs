// Stand-in for Jotunn's PieceConfig.
namespace Jotunn.Configs
{
    public class PieceConfig
    {
    }
}
