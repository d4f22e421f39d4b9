/*
 * Shows an exception raised on a named thread in an nqExceptionBox with an OK button. Each public
 * method builds a header from the thread name (plus sequence ID and custom message where given)
 * and the exception's ToString(), then passes it with the exception's Data dictionary to
 * InternalHandleMessage.
 */
using System;
using System.Collections;
using System.Text;

namespace TubeBase
{
	public static class nqExceptionHandler
	{
		static void InternalHandleMessage(string aExceptionText, IDictionary aExceptionData)
		{
			// With no Data entries, the text-only Show overload is used; otherwise the entries
			// become a separate second text.
			if (aExceptionData.Count == 0)
			{
				nqExceptionBox.Show(aExceptionText, nqExceptionBox.nqMessageBoxButtons.OK);
			}
			else
			{
				// Append the data of the exception to the exception text
				StringBuilder sb = new StringBuilder();

				foreach (DictionaryEntry de in aExceptionData)
				{
					// The key label is left-aligned in 30 characters, so "Key: 'Id'" (9
					// characters) gets 21 padding spaces before the six-space gap and "Value:
					// ...".
					sb.AppendLine(String.Format("  {0,-30}      Value: {1}",
						"Key: '" + de.Key.ToString() + "'", de.Value));
				}

				nqExceptionBox.Show(aExceptionText, sb.ToString(), nqExceptionBox.nqMessageBoxButtons.OK);
			}
		}

		public static void HandleException(string aThreadName, Exception aException)
		{
			string exceptionText = String.Format(
				"{0} has thrown an exception!\r\n" +
				"{1}",
				aThreadName, aException.ToString());

			InternalHandleMessage(exceptionText, aException.Data);
		}

		public static void HandleExceptionWithID(string aThreadName, Exception aException, int aThreadSequenceID)
		{
			string exceptionText = String.Format(
				"{0} with thread sequence ID {1} has thrown an exception!\r\n" +
				"{2}",
				aThreadName, aThreadSequenceID, aException.ToString());

			InternalHandleMessage(exceptionText, aException.Data);
		}

		public static void HandleMessageWithExceptionWithID(string aThreadName, string aCustomMessage, Exception aException, int aThreadSequenceID)
		{
			// The custom message sits between the header and the exception text, each on its own
			// line.
			string exceptionText = String.Format(
				"{0} with thread sequence ID {1} has thrown an exception!\r\n" +
				"Custom message: {2}\r\n" +
				"Exception: {3}",
				aThreadName, aThreadSequenceID, aCustomMessage, aException.ToString());

			InternalHandleMessage(exceptionText, aException.Data);
		}
	}
}
