// Stand-in for the maker's TubeContracts assembly: ICommand, an undoable editor command run on a drawing target.
namespace TubeContracts.Pattern
{
    public interface ICommand
    {
        void Execute(object parameter);

        void PreliminaryExecute(object parameter);
    }
}
