// Stand-in for the maker's TubeContracts assembly: IMoveableObjectCommand, an editor command whose drawing can be shifted.
using System.Drawing;

namespace TubeContracts.Pattern
{
    public interface IMoveableObjectCommand : ICommand
    {
        void Move(Point offset);
    }
}
