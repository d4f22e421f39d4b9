// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: IQLinkConnectService, the Q-Link Connect remote calls: orders, positions, rolls, system states and splice.
using System;

namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public interface IQLinkConnectService : IInitializableService
    {
        event Func<string, int, string, string, bool> LoadRollRequest;

        event Action<SystemStates> SystemStateRequest;

        event Action<double, int, double, double[]> RepeatConfigurationChangeRequest;

        event Action SpliceRequest;

        AddOrderResponse AddOrder(AddOrderRequest request);

        AddOrderPositionResponse AddOrderPosition(AddOrderPositionRequest request);

        GetOrderResponse GetOrder(GetOrderRequest request);

        GetOrderResponse GetCurrentOrder();

        bool IsPress();

        bool IsRewinder();

        RollResponse LoadRoll(RollRequest request);

        RollResponse NameRoll(RollRequest request);

        SystemStates ChangeSystemState(SystemStates request);

        SpliceResponse Splice(SpliceRequest request);
    }
}
