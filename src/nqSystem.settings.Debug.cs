namespace TubeBase
{
	/// <summary>
	/// debug tools
	/// </summary>
	public class tsDebug
	{																		
		/// <summary>
		/// EmergencySaveImagesEvent
		/// </summary>
		public event EmergencySaveImagesHandler EmergencySaveImages;
		/// <summary>
		/// EmergencyGenerateDefectsEvent
		/// </summary>
		public event EmergencyGenerateDefectsHandler EmergencyGenerateDefects;
		/// <summary>
		/// s.a.
		/// </summary>		
		public void RaiseEmergencySaveImagesEvent(int count)
		{
			// Nothing is raised when no handler is subscribed.
			if (EmergencySaveImages != null)
				EmergencySaveImages(count);
		}
		/// <summary>
		/// s.a.
		/// </summary>		
		public void RaiseEmergencyGenerateDefectsEvent(int count)
		{
			if (EmergencyGenerateDefects != null)
				EmergencyGenerateDefects(count);
		}

	}
}
