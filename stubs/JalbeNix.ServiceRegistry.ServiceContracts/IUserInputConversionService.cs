// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IUserInputConversionService, lengths between the units of the user (metric or imperial) and mm/m.
using System;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IUserInputConversionService : IInitializableService
    {
        string UserUnitMM { get; }

        string UserUnitM { get; }

        event Action UserFormatChanged;

        string MMToUser(double value, string format = null);

        string MToUser(double value, string format = null);

        double UserToMM(string textInput, double defaultValue);

        double UserToM(string textInput, double defaultValue);
    }
}
