/*
 * Makes sure no related application runs beside this one. The static constructor first loads
 * button caption strings from User32.dll resources so the prompt names the buttons in the system
 * language. EnsureSingleInstance then finds other processes whose names contain a known part and
 * asks Yes or No. Yes kills them and re-checks, and No or any survivor ends the current process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;

namespace TubeBase
{
  public static class nqSingleInstance
  {
    /// <summary>
    /// Resource string IDs passed to LoadString against the User32.dll handle; each constant feeds
    /// the caption field of the same name.
    /// </summary>
    private const uint OK_CAPTION = 800;
    private const uint CANCEL_CAPTION = 801;
    private const uint ABORT_CAPTION = 802;
    private const uint RETRY_CAPTION = 803;
    private const uint IGNORE_CAPTION = 804;
    private const uint YES_CAPTION = 805;
    private const uint NO_CAPTION = 806;
    private const uint CLOSE_CAPTION = 807;
    private const uint HELP_CAPTION = 808;
    private const uint TRYAGAIN_CAPTION = 809;
    private const uint CONTINUE_CAPTION = 810;

    private static string ok;
    private static string cancel;
    private static string abort;
    private static string retry;
    private static string ignore;
    private static string yes;
    private static string no;
    private static string close;
    private static string help;
    private static string tryAgain;
    private static string cont;

    /// <summary>
    /// Shared buffer for every LoadString call; it is only used from the static constructor, which
    /// runs once, and its capacity bounds each caption.
    /// </summary>
    private static StringBuilder sb = new StringBuilder(256);

    [DllImport("user32.dll", CharSet = CharSet.Ansi)]
    static extern int LoadString(IntPtr hInstance, uint uID, StringBuilder lpBuffer, int nBufferMax);
    [DllImport("kernel32.dll")]
    static extern IntPtr LoadLibrary(string lpFileName);
    /// <summary>
    /// Loaded by full path from the system directory; the handle serves as the module that
    /// LoadString reads resources from.
    /// </summary>
    static IntPtr user32 = LoadLibrary(Environment.SystemDirectory + @"\User32.dll");

    private static string sbToString()
    {
      // Drops a leading '&', the Windows access-key marker, so e.g. "&Yes" becomes "Yes" in the
      // message text.
      if (sb[0] == '&')
      {
        return sb.ToString(1, sb.Length - 1);
      }
      else
      {
        return sb.ToString();
      }
    }

    private static string LoadCaptionString(uint aCAPTION)
    {
      LoadString(user32, aCAPTION, sb, sb.Capacity);

      return sbToString();
    }

    /// <summary>
    /// C# runs the field initializers for sb and user32 before this body, so both are ready when
    /// captions load.
    /// </summary>
    static nqSingleInstance()
    {
      ok = LoadCaptionString(OK_CAPTION);
      cancel = LoadCaptionString(CANCEL_CAPTION);
      abort = LoadCaptionString(ABORT_CAPTION);
      retry = LoadCaptionString(RETRY_CAPTION);
      ignore = LoadCaptionString(IGNORE_CAPTION);
      yes = LoadCaptionString(YES_CAPTION);
      no = LoadCaptionString(NO_CAPTION);
      close = LoadCaptionString(CLOSE_CAPTION);
      help = LoadCaptionString(HELP_CAPTION);
      tryAgain = LoadCaptionString(TRYAGAIN_CAPTION);
      cont = LoadCaptionString(CONTINUE_CAPTION);
    }

    const string knownProcessNamePartTSA = "tubescan";
    const string knownProcessNamePartTSI = "tubeinstaller";
    const string knownProcessNamePartTSC = "tubecalibration";
    const string knownProcessNamePartTSU = "tubeupdate";

    private static string[] knownProcessNames = new string[] { knownProcessNamePartTSI, knownProcessNamePartTSC, knownProcessNamePartTSU };

    private static IEnumerable<Process> getRunningKnownProcesses()
    {
      Process currentProcess = Process.GetCurrentProcess();
      IEnumerable<Process> allProcesses = Process.GetProcesses();
      // Where is lazy, so this filter runs again over the same process snapshot each time the
      // result is enumerated (Count, name list, kill loop). Matching is a case-insensitive
      // substring test, e.g. "TubeScanViewer" matches "tubescan", and the current process is
      // excluded by Id.
      IEnumerable<Process> runningProcess =
        allProcesses.Where(process => process.Id != currentProcess.Id &&
            (
            process.ProcessName.ToLowerInvariant().Contains(knownProcessNamePartTSA) ||
            process.ProcessName.ToLowerInvariant().Contains(knownProcessNamePartTSI) ||
            process.ProcessName.ToLowerInvariant().Contains(knownProcessNamePartTSC) ||
            process.ProcessName.ToLowerInvariant().Contains(knownProcessNamePartTSU)
            )
        );

        return runningProcess;
    }

    private static StringBuilder ConvertProcessNamesToList(IEnumerable<Process> runningProcess)
    {
      string[] names = runningProcess.Select(p => p.ProcessName).ToArray();
      // Requires at least one process, as names[0] is read unguarded; the caller only calls it
      // when Count is above zero. For names "a" and "b" the result is "a," then a line break then
      // "b".
      StringBuilder list = new StringBuilder(names[0]);
      for (int i = 1; i < names.Length; ++i)
      {
        list.AppendLine(",");
        list.Append(names[i]);
      }
      return list;
    }

    const int processKillWaitTimeMs = 5000;
    private static bool KillProcesses(IEnumerable<Process> runningProcess)
    {
      bool result = true;
      foreach (Process process in runningProcess)
      {
        try
        {
          process.Kill();
          // Any process still running after 5000 ms turns the result false; exceptions from Kill
          // or WaitForExit are swallowed and leave the result unchanged.
          result &= process.WaitForExit(processKillWaitTimeMs);
        }
        catch (System.Runtime.CompilerServices.RuntimeWrappedException)
        {
          // it can be normally
        }
        catch (Exception)
        {
          // it can be normally
        }
      }
      return result;
    }

    public static void EnsureSingleInstance()
    {
      Process currentProcess = Process.GetCurrentProcess();
      IEnumerable<Process> runningProcess = getRunningKnownProcesses();

      if (runningProcess.Count() > 0)
      {
        StringBuilder namesList = ConvertProcessNamesToList(runningProcess);
        // Ask the user whether to terminate the other running applications or to quit this one
        string message = string.Format("One of the following applications is running:\r\n\r\n{1}",
          currentProcess.ProcessName,
          namesList);
        // The localized yes and no captions are placed in the text so the instructions match the
        // button labels.
        if (MessageBox.Show(string.Format("{0}\r\n\r\nand must be terminated before continue.\r\n\r\n  - {1} : try to terminate these applications before continue\r\n  - {2} : quit this program", message, yes, no), currentProcess.ProcessName, MessageBoxButtons.YesNo) == DialogResult.No)
        {
          currentProcess.Kill();
        }
        else
        {
          bool killed = KillProcesses(runningProcess);
          // A fresh query takes a new process snapshot; if any kill timed out or a matching
          // process still runs, this process ends.
          runningProcess = getRunningKnownProcesses();
          if (!killed || runningProcess.Count() > 0)
          {
            currentProcess.Kill();
          }
        }
      }
    }
  }

}
