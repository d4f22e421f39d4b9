using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace TubeBase
{
  /// <summary>
  /// Since display member path is only calling either properties we need a class that enables us to display localized T entries but write the key.
  /// Did not come up with another solution than to create one that has just the key and the value as a read only property we can use for binding.
  /// Needed for ObservableCollection<nqLocalizedDictionaryEntry<T>>() returned by EnumOps.GetLocalizedDictionary()
  /// </summary>
  /// <typeparam name="T"></typeparam>
  public class nqLocalizedDictionaryEntry<T>
  {
    private KeyValuePair<string, T> mObject;

    public nqLocalizedDictionaryEntry(KeyValuePair<string, T> obj)
    {
      mObject = obj;
    }

    /// <summary>
    /// Bound controls display this text while Key is the value written back. Value must not be
    /// null.
    /// </summary>
    public override string ToString()
    {
      return mObject.Value.ToString();
    }

    public virtual string Key
    {
      get { return mObject.Key; }
    }
  }
}
