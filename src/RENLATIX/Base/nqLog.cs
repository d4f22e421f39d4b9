/*
 * Writes timestamped lines to one log file, which the static constructor opens under the log
 * directory. Every write locks on the shared StreamWriter and flushes, so entries from several
 * threads do not interleave. Error, warning and info entries are always written, while each trace
 * variant is written only when its flag is on. The flags are set through properties, which also
 * log the change, or from command-line arguments. Some overloads also show a message box.
 */
using System;
using System.IO;
using System.Windows.Forms;
using System.Threading;

namespace TubeBase
{
	/// <summary>
	/// nqLog class for TubeScanDLL
	/// </summary>
	public static class nqLog
	{
		public static bool LogTraceWarnings
		{
			get { return logTraceWarnings; }
			set
			{
				// Turning a flag on while none of the warning, info or timing flags is on shows a
				// notice box. The change is then logged as a warning when switched on and as info
				// when switched off; the other three setters follow the same pattern.
				if (!logTrace)
				{
					if (value == true) { ShowLogTraceEnabledMessage(); }
				}
				logTraceWarnings = value;
				if (logTraceWarnings == true) { LogWarning("nqLog.LogTraceWarningsSet: LogTraceWarnings == true."); }
				else { LogInfo("nqLog.LogTraceWarningsSet: LogTraceWarnings == false."); }
			}
		}
		public static bool LogTraceInfos
		{
			get { return logTraceInfos; }
			set
			{
				if (!logTrace)
				{
					if (value == true) { ShowLogTraceEnabledMessage(); }
				}
				logTraceInfos = value;
				if (logTraceInfos == true) { LogWarning("nqLog.LogTraceInfosSet: LogTraceInfos == true."); }
				else { LogInfo("nqLog.LogTraceInfosSet: LogTraceInfos == false."); }
			}
		}

		public static bool LogTraceDebugs
		{
			get { return logTraceDebugs; }
			set
			{
				if (!logTrace)
				{
					if (value == true) { ShowLogTraceEnabledMessage(); }
				}
				logTraceDebugs = value;
				if (logTraceDebugs == true) { LogWarning("nqLog.LogTraceDebugSet: LogTraceDebug == true."); }
				else { LogInfo("nqLog.LogTraceDebugSet: LogTraceDebug == false."); }
			}
		}

		public static bool LogTraceTimings
		{
			get { return logTraceTimings; }
			set
			{
				if (!logTrace)
				{
					if (value == true) { ShowLogTraceEnabledMessage(); }
				}
				logTraceTimings = value;
				if (logTraceTimings == true) { LogWarning("nqLog.LogTraceTimingsSet: LogTraceTimings == true."); }
				else { LogInfo("nqLog.LogTraceTimingsSet: LogTraceTimings == false."); }
			}
		}

		static private bool logTraceWarnings = false;
		static private bool logTraceInfos = false;
		static private bool logTraceDebugs = false;
		static private bool logTraceTimings = false;
		/// <summary>
		/// Debug tracing is not part of this check, so with only LogTraceDebugs on, a later setter
		/// still shows the notice.
		/// </summary>
		static private bool logTrace
		{
			get { return logTraceWarnings || logTraceInfos || logTraceTimings; }
		}

		static private StreamWriter logFileStreamWriter = null;  // StreamWriter is not thread safe, therefore locking necessary.

		static nqLog()
		{
			// Runs on first use of any nqLog member, so from then on the log path, and with it the
			// base directory, stays fixed in nqDirectory's cache.
			string fileName = Path.Combine(nqDirectory.pathLog, nqFile.LogFileName);
			nqFile.CheckAndArchive(fileName, nqDirectory.LogFileArchive);

			logFileStreamWriter = nqFile.CreateText(fileName);
		}

		static public void ParseCommandLineArguments(string[] args)
		{
			// Each setter reached below may show its own notice; this flag adds one more box after
			// the loop.
			Boolean foundLogTraceCommandLineArgument = false;
			foreach (string arg in args)
			{
				// Case-insensitive exact match. It enables warnings, infos and timings but not
				// debugs.
				if (arg.Equals("/EnableLogTraceAll", StringComparison.InvariantCultureIgnoreCase))
				{
					LogInfo("nqLog.ParseCommandLineArguments: Found argument \"/EnableLogTraceAll\".");
					LogTraceWarnings = true;
					LogTraceInfos = true;
					LogTraceTimings = true;
					foundLogTraceCommandLineArgument = true;
				}
				else if (arg.Equals("/EnableLogTraceWarnings", StringComparison.InvariantCultureIgnoreCase))
				{
					LogInfo("nqLog.ParseCommandLineArguments: Found argument \"/EnableLogTraceWarnings\".");
					LogTraceWarnings = true;
					foundLogTraceCommandLineArgument = true;
				}
				else if (arg.Equals("/LogTraceInfos", StringComparison.InvariantCultureIgnoreCase))
				{
					LogInfo("nqLog.ParseCommandLineArguments: Found argument \"/LogTraceInfos\".");
					LogTraceInfos = true;
					foundLogTraceCommandLineArgument = true;
				}
				else if (arg.Equals("/LogTraceDebugs", StringComparison.InvariantCultureIgnoreCase))
				{
					LogInfo("nqLog.ParseCommandLineArguments: Found argument \"/LogTraceDebugs\".");
					LogTraceDebugs = true;
					foundLogTraceCommandLineArgument = true;
				}
				else if (arg.Equals("/LogTraceTimings", StringComparison.InvariantCultureIgnoreCase))
				{
					LogInfo("nqLog.ParseCommandLineArguments: Found argument \"/LogTraceTimings\".");
					LogTraceTimings = true;
					foundLogTraceCommandLineArgument = true;
				}
			}
			if (foundLogTraceCommandLineArgument)
			{
				nqMessageBox.Show("nqLog.LogTrace has been enabled via command line arguments.", nqMessageBox.nqMessageBoxButtons.OK);
			}
		}

		[Obsolete("This is a total crazy attempt to show WinForm-Object from non GUI Thread! This method is subject to definitively remove in next version!")]
		static public void LogException(Exception ex, string message)
		{
			// The lock keeps this multi-line entry whole against Log and the other exception
			// overloads.
			lock (logFileStreamWriter)
			{
			PrintTimeStamp();

			if (message != null)
			{
				logFileStreamWriter.WriteLine("CUSTOM MESSAGE:");
				logFileStreamWriter.WriteLine(message);
			}
			logFileStreamWriter.WriteLine("EXCEPTION MESSAGE:");
			logFileStreamWriter.WriteLine(ex.Message);
			logFileStreamWriter.WriteLine("EXCEPTION TO STRING:");
			logFileStreamWriter.WriteLine(ex.ToString());
			logFileStreamWriter.WriteLine("EXCEPTION STACK TRACE:");
			logFileStreamWriter.WriteLine(ex.StackTrace);
			logFileStreamWriter.Flush();
			}

			// The box is shown only when a custom message is given, and only after the lock is
			// released.
			if (message != null)
			{
				nqMessageBox.Show(string.Format("Exception:\r\n{0}\r\n\r\n{1}", message, ex.ToString()), nqMessageBox.nqMessageBoxButtons.OK);
			}
		}

		static public void LogException(Exception ex)
		{
			lock (logFileStreamWriter)
			{
			PrintTimeStamp();

			logFileStreamWriter.WriteLine("EXCEPTION MESSAGE:");
			logFileStreamWriter.WriteLine(ex.Message);
			logFileStreamWriter.WriteLine("EXCEPTION TO STRING:");
			logFileStreamWriter.WriteLine(ex.ToString());
			logFileStreamWriter.WriteLine("EXCEPTION STACK TRACE:");
			logFileStreamWriter.WriteLine(ex.StackTrace);
			logFileStreamWriter.Flush();
			}
		}

		static public void LogExceptionWithCustomMessageWithID(Exception ex, string customMessage, int threadID)
		{
			lock (logFileStreamWriter)
			{
			PrintTimeStamp();

			// Thread.CurrentThread.Name is null for an unnamed thread and then prints as empty
			// text.
			logFileStreamWriter.WriteLine("{0} with thread sequence ID {1} has thrown an exception!", Thread.CurrentThread.Name, threadID);

			logFileStreamWriter.WriteLine("Custom message: {0}", customMessage);
			logFileStreamWriter.WriteLine("EXCEPTION MESSAGE:");
			logFileStreamWriter.WriteLine(ex.Message);
			logFileStreamWriter.WriteLine("EXCEPTION TO STRING:");
			logFileStreamWriter.WriteLine(ex.ToString());
			logFileStreamWriter.WriteLine("EXCEPTION STACK TRACE:");
			logFileStreamWriter.WriteLine(ex.StackTrace);
			logFileStreamWriter.Flush();
			}
		}

		[Obsolete("This is a total crazy attempt to show WinForm-Object from non GUI Thread! This method is subject to definitively remove in next version!")]
		static public void LogError(bool alsoShowMessageBox, string format, params object[] arg)
		{
			// Logged before the box is shown, so the entry is written even while the box blocks.
			Log("ERROR", format, arg);

			if (alsoShowMessageBox)
			{
				nqMessageBox.Show("Error:\r\n" + string.Format(format, arg), nqMessageBox.nqMessageBoxButtons.OK);
			}
		}

		static public void LogError(string format, params object[] arg)
		{
			Log("ERROR", format, arg);
		}

		static public void LogWarning(string format, params object[] arg)
		{
			Log("WARNING", format, arg);
		}

		static public void LogInfo(string format, params object[] arg)
		{
			Log("INFO", format, arg);
		}

		static public void LogTraceWarning(string format, params object[] arg)
		{
			// Checked on every call, so a flag changed at run time takes effect on the next entry.
			if (LogTraceWarnings)
			{
				Log("TRACE WARNING", format, arg);
			}
		}

		static public void LogTraceInfo(string format, params object[] arg)
		{
			if (LogTraceInfos)
			{
				Log("TRACE INFO", format, arg);
			}
		}

		static public void LogTraceDebug(string format, params object[] arg)
		{
			if (LogTraceDebugs)
			{
				Log("TRACE DEBUG", format, arg);
			}
		}

		static public void LogTraceTiming(string format, params object[] arg)
		{
			if (LogTraceTimings)
			{
				Log("TRACE TIMING", format, arg);
			}
		}

		static private void ShowLogTraceEnabledMessage()
		{
			nqMessageBox.Show("nqLog.LogTrace is enabled. This will slow down your system and must be used only for debugging.", nqMessageBox.nqMessageBoxButtons.OK);
		}

		static private void Log(string logType, string format, params object[] arg)
		{
			lock (logFileStreamWriter)
			{
				PrintTimeStamp();
				logFileStreamWriter.Write(logType + ": ");
				// format follows string.Format rules even with no arguments, so literal braces
				// must be doubled.
				logFileStreamWriter.WriteLine(format, arg);
				logFileStreamWriter.Flush();
			}
		}

		static private void PrintTimeStamp()
		{
			// Local time with milliseconds. This writes without taking the lock, so callers must
			// already hold it.
			logFileStreamWriter.Write(DateTime.Now.ToString("HH:mm:ss.fff "));
		}
	}
}
