/*
 * Member values are the character codes of their letters, so a cast to char yields 'P', 'N', '0',
 * or for MagState also '?'.
 */
namespace Peldetix.Device.TransformerTable.Magnetization
{
    public enum MagAction : int
    {
        Pos = 'P',
        Neg = 'N',
        Zero = '0'
    }
    public enum MagState : int
    {
        Pos = 'P',
        Neg = 'N',
        Zero = '0',
        Unkn = '?'
    }

}
