using System.Windows.Forms;

namespace TubeBase
{
	/// <summary>
	/// Modal exception dialog: the exception text, optionally its details (e.g. Exception.Data), and the buttons asked for.
	/// The button sets and the text-only Show come from <see cref="nqMessageBox"/>.
	/// </summary>
	public abstract class nqExceptionBox : nqMessageBox
	{
		/// <summary>
		/// Null details are shown as an empty string. The button value is cast directly, so
		/// nqMessageBoxButtons values must match MessageBoxButtons.
		/// </summary>
		public static DialogResult Show(string aText, string aDetails, nqMessageBoxButtons aButtons)
		{
			return ShowDialog(aText, aDetails ?? string.Empty, (MessageBoxButtons)aButtons);
		}
	}
}
