using System.Windows.Forms;

namespace TubeBase
{
	/// <summary>
	/// Modal exception dialog: the exception text, optionally its details (e.g. Exception.Data), and the buttons asked for.
	/// </summary>
	public static class nqExceptionBox
	{
		/// <summary>
		/// The button sets of the box (same values as MessageBoxButtons).
		/// </summary>
		public enum nqMessageBoxButtons
		{
			OK = MessageBoxButtons.OK,
			OKCancel = MessageBoxButtons.OKCancel,
			AbortRetryIgnore = MessageBoxButtons.AbortRetryIgnore,
			YesNoCancel = MessageBoxButtons.YesNoCancel,
			YesNo = MessageBoxButtons.YesNo,
			RetryCancel = MessageBoxButtons.RetryCancel
		}

		public static DialogResult Show(string aText, nqMessageBoxButtons aButtons)
		{
			return nqMessageBox.ShowDialog(aText, null, (MessageBoxButtons)aButtons);
		}

		public static DialogResult Show(string aText, string aDetails, nqMessageBoxButtons aButtons)
		{
			return nqMessageBox.ShowDialog(aText, aDetails ?? string.Empty, (MessageBoxButtons)aButtons);
		}
	}
}
