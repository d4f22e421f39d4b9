using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace TubeBase.PatternMatching
{
    /// <summary>
    /// This class extracts regular expression named groups and
    /// allows to retrieve them easily.
    /// </summary>
  public class NamedGroupsRegExParser
  {
    /// <summary>
    /// Regular expresion
    /// </summary>
    protected Regex expression;

    /// <summary>
    /// Results
    /// </summary>
    Dictionary<string, string> results = new Dictionary<string, string>();

    /// <summary>
    /// Constructor
    /// </summary>
    /// <param name="expression"></param>
    public NamedGroupsRegExParser(string expression)
    {
      this.expression = new Regex(expression);
    }

    /// <summary>
    /// Does parsing of the text
    /// </summary>
    /// <param name="text">Text which is parsed</param>
    /// <returns>true- parsing was successfull</returns>
    public bool Parse(string text)
    {
      try
      {
        // Cleared first, so a failed or throwing parse leaves no results from an earlier call.
        results.Clear();

        Match match = expression.Match(text);

        if (match.Success)
        {
          // loop through group names
          foreach (string groupName in expression.GetGroupNames())
          {
            // get group
            Group group = match.Groups[groupName];
            // add group name, value to results
            results.Add(groupName, group.Value);
          }
          return true;
        }
      }
      catch
      {
      }

      return false;
    }

    /// <summary>
    /// REturns a value from results
    /// </summary>
    /// <param name="key">Key for access</param>
    /// <returns></returns>
    public string this[string key]
    {
      get
      {
        // Throws KeyNotFoundException for an absent key; check ContainsKey first.
        return results[key];
      }
    }

    /// <summary>
    /// Access to keys
    /// </summary>
    public string[] Keys => results.Keys.ToArray();

    /// <summary>
    /// checks if the given key is in the results
    /// </summary>
    /// <param name="key">Key to check</param>
    /// <returns>true- key is contained</returns>
    public bool ContainsKey(string key)
    {
      return results.ContainsKey(key);
    }
  }
}
