/*
 * A WinForms timer that can stop itself after one grace tick. ShouldStop arms a countdown, and
 * OnTick stops the timer on the second tick after that call.
 */
using System;
using System.Windows.Forms;

namespace TubeBase
{

	///////////////////////////////////////////////////////////////////////////
	// nqGUITimer

	public class nqGUITimer : Timer
	{
		protected new Boolean Enabled
		{
			get { return base.Enabled; }
			set { base.Enabled = value; }
		}

		public void ShouldStop()
		{
			mTicksToStop = 1;
		}

		protected override void OnTick( EventArgs e )
		{
			base.OnTick( e );

			if (mTicksToStop > 0)
				mTicksToStop--;
			else if (mTicksToStop == 0)
			{
				mTicksToStop = -1;
				Stop();
			}

		}

		private volatile Int32 mTicksToStop = -1;

	}// nqGUITimer

}
