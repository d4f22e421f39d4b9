using System;


namespace TubeBase
{
  public static class nqTextToNumericConverters
  {
    public static double ToDouble(string aTextValue, double aInitialValue)
    {
      double myDouble = aInitialValue;

      double.TryParse(aTextValue.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out myDouble);

      return myDouble;
    }

  }
}
