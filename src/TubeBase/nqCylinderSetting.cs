/*
 * Stores named cylinder length settings in millimetres and keeps them in a list that can be
 * searched and removed by name and returned sorted by entered length. Names act as lookup keys, so
 * if names repeat, only the first match is found or removed.
 */
using System;
using System.Linq;
using System.Collections.Generic;



namespace TubeBase
{
  #region nqCylinderSetting
  public class nqCylinderSetting
  {
    public string Name ;

    public double UserEnteredLength_mm;

    public double LengthOffset_mm;

    /// <summary>
    /// Recomputed on every read, e.g. entered 250.0 and offset -1.5 give 248.5.
    /// </summary>
    public double RealLength_mm => UserEnteredLength_mm + LengthOffset_mm;


    public nqCylinderSetting()
    {

      // The timestamp has one-second resolution, so settings created within the same second get
      // the same name.
      Name = System.DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss");
    }

    public nqCylinderSetting(string aName )
    {

      Name = aName;
    }

    public override string ToString()
    {
      return Name;
    }

  }


  #endregion



  public class nqCylinderSettings
  {

    private List<nqCylinderSetting> _cylinderList = new List<nqCylinderSetting>();

    /// <summary>
    /// The getter hands out the live list, and the setter replaces it wholesale, so Add, Insert and
    /// the lookups then work on the assigned list.
    /// </summary>
    public List<nqCylinderSetting> CylinderList
    {
      get
      {
        return _cylinderList;
      }
      set
      {
        _cylinderList = value;
      }
    }

    public void Add(nqCylinderSetting aSystemSettingCylinder)
    {
      _cylinderList.Add(aSystemSettingCylinder);
    }

    public nqCylinderSetting ElementFromName(string name)
    {
      return _cylinderList.FirstOrDefault(p => p.Name == name);
    }

    public void Insert(int aIndex, string aName)
    {
      // The new entry starts with both lengths at zero, and an index outside 0..Count makes
      // List.Insert throw.
      _cylinderList.Insert(aIndex, new nqCylinderSetting(aName));
    }

    public int Count
    {
      get { return _cylinderList.Count; }
    }

    public void RemoveByName(string name)
    {
      nqCylinderSetting found = _cylinderList.Where(x => x.Name == name).FirstOrDefault();

      if (found == null)
      {
        return;
      }

      _cylinderList.Remove(found);

    }

    public nqCylinderSetting[] ToArray()
    {
      return _cylinderList.ToArray();
    }

    public nqCylinderSetting[] ToSortedArray()
    {
      // Sorting uses UserEnteredLength_mm, not RealLength_mm, and builds a new array, so the
      // stored order stays unchanged.
      return _cylinderList.OrderBy(x => x.UserEnteredLength_mm).ToArray();
    }

    public List<nqCylinderSetting> ToSortedList()
    {
      return _cylinderList.OrderBy(x => x.UserEnteredLength_mm).ToList();
    }
  }
}
