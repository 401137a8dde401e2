// Stand-in for the host application (Perseus): the host's FovRectangle is what IFovRectangle describes.
namespace Rendario.Applications.Perseus.Base.Types
{
    public partial class FovRectangle : Rendario.Applications.Perseus.Common.Types.IFovRectangle
    {
    }
}
