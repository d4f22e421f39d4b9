/*
 * Shows a fixed-size, topmost modal form titled TubeScan with the message, an optional read-only
 * details box and the buttons of a MessageBoxButtons set, then returns the DialogResult of the
 * button clicked. The public Show overloads cast the local enum to MessageBoxButtons and pass no
 * details. ShowDialog turns the set into an ordered DialogResult array with ButtonResults and adds
 * one button per entry.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TubeBase
{
	/// <summary>
	/// Modal TubeScan message box: shows a text with the buttons asked for and returns the button pressed.
	/// </summary>
	public abstract class nqMessageBox
	{
		protected nqMessageBox() { }

		/// <summary>
		/// The button sets of the box (same values as MessageBoxButtons).
		/// </summary>
		public enum nqMessageBoxButtons
		{
			/// <summary>
			/// Each member equals its MessageBoxButtons value, so the cast in Show keeps the set. A
			/// set without a case in ButtonResults falls back to a single OK button.
			/// </summary>
			OK = MessageBoxButtons.OK,
			OKCancel = MessageBoxButtons.OKCancel,
			AbortRetryIgnore = MessageBoxButtons.AbortRetryIgnore,
			YesNoCancel = MessageBoxButtons.YesNoCancel,
			YesNo = MessageBoxButtons.YesNo,
			RetryCancel = MessageBoxButtons.RetryCancel
		}

		public static DialogResult Show(string aText, nqMessageBoxButtons aButtons)
		{
			return ShowDialog(aText, null, (MessageBoxButtons)aButtons);
		}

		public static DialogResult Show(string aText)
		{
			return Show(aText, nqMessageBoxButtons.OK);
		}

		/// <summary>
		/// Builds and shows the modal dialog: the text, optionally a read-only details box, and one button per result.
		/// </summary>
		internal static DialogResult ShowDialog(string aText, string aDetails, MessageBoxButtons aButtons)
		{
			using (Form form = new Form())
			{
				form.Text = "TubeScan";
				form.FormBorderStyle = FormBorderStyle.FixedDialog;
				form.StartPosition = FormStartPosition.CenterScreen;
				form.MinimizeBox = false;
				form.MaximizeBox = false;
				form.ShowInTaskbar = false;
				form.TopMost = true;
				// The form grows from 160 to 360 pixels high to make room for the details box.
				form.ClientSize = new Size(480, aDetails == null ? 160 : 360);

				FlowLayoutPanel buttonPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, FlowDirection = FlowDirection.RightToLeft, Height = 40, Padding = new Padding(6) };
				DialogResult[] results = ButtonResults(aButtons);
				// The panel flows right to left, so adding the buttons in reverse puts results[0]
				// leftmost. For YesNoCancel the buttons read Yes, No, Cancel, and Yes becomes the
				// Enter button.
				for (int i = results.Length - 1; i >= 0; i--)
				{
					Button button = new Button { Text = results[i].ToString(), DialogResult = results[i], Name = results[i].ToString() };
					buttonPanel.Controls.Add(button);
					if (i == 0)
					{
						form.AcceptButton = button;
					}
					// Escape goes to Cancel, or to the only button of a one-button set. YesNo and
					// AbortRetryIgnore get no cancel button.
					if (results[i] == DialogResult.Cancel || results.Length == 1)
					{
						form.CancelButton = button;
					}
				}

				Label label = new Label { Text = aText ?? string.Empty, Dock = DockStyle.Top, Height = 110, Padding = new Padding(10), Name = "Text" };
				if (aDetails != null)
				{
					TextBox details = new TextBox { Text = aDetails, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false, Dock = DockStyle.Fill, Name = "Details" };
					form.Controls.Add(details);
				}
				// Details is added before the label and panel because WinForms docks the last
				// added control first, so the label and panel claim their edges and the fill box
				// takes the rest.
				form.Controls.Add(label);
				form.Controls.Add(buttonPanel);

				// The using disposes the form because a form shown with ShowDialog is not disposed
				// when it closes.
				return form.ShowDialog();
			}
		}

		private static DialogResult[] ButtonResults(MessageBoxButtons aButtons)
		{
			switch (aButtons)
			{
				case MessageBoxButtons.OKCancel: return new[] { DialogResult.OK, DialogResult.Cancel };
				case MessageBoxButtons.AbortRetryIgnore: return new[] { DialogResult.Abort, DialogResult.Retry, DialogResult.Ignore };
				case MessageBoxButtons.YesNoCancel: return new[] { DialogResult.Yes, DialogResult.No, DialogResult.Cancel };
				case MessageBoxButtons.YesNo: return new[] { DialogResult.Yes, DialogResult.No };
				case MessageBoxButtons.RetryCancel: return new[] { DialogResult.Retry, DialogResult.Cancel };
				default: return new[] { DialogResult.OK };
			}
		}
	}
}
