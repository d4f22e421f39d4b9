// Stand-in for the maker's TubeStorage assembly: ICustomDeserializable, told by the deserializer while it fills an object.
namespace TubeStorage.Xml
{
    public interface ICustomDeserializable
    {
        bool IsDeserializing { get; set; }
    }
}
