/*
 * Parses user text to double, accepting either comma or dot as decimal mark and falling back to a
 * given default.
 */
using System;


namespace TubeBase
{
  public static class nqTextToNumericConverters
  {
    public static double ToDouble(string aTextValue, double aInitialValue)
    {
      double myDouble = aInitialValue;

      // Example: "3,5" becomes 3.5, while "1.000,5" becomes "1.000.5", fails to parse and yields
      // aInitialValue.
      if (!double.TryParse(aTextValue.Replace(',', '.'), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out myDouble))
      {
        myDouble = aInitialValue;
      }

      return myDouble;
    }

  }
}
