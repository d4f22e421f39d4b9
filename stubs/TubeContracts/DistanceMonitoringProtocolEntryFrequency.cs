// Stand-in for the maker's TubeContracts assembly: DistanceMonitoringProtocolEntryFrequency, how often distance errors go to the protocol.
namespace TubeContracts.Enums
{
    public enum DistanceMonitoringProtocolEntryFrequency
    {
        Disabled,
        AllErrors,
        OneOutOfTwo,
        OneOutOfThree,
        OneOutOfFour,
        OneOutOfFive,
        OneOutOfTen
    }
}
