namespace DPFP.Capture
{
	/// <summary>
	/// Quality of a captured sample. The reader library reports these values with its sample
	/// quality notification, so they must match the native ones.
	/// </summary>
	public enum CaptureFeedback
	{
		/// <summary>No feedback is available.</summary>
		None = 0,
		/// <summary>The sample is good.</summary>
		Good = 1,
		/// <summary>The image is too light.</summary>
		TooLight = 2,
		/// <summary>The image is too dark.</summary>
		TooDark = 3,
		/// <summary>The image is too noisy.</summary>
		TooNoisy = 4,
		/// <summary>The image contrast is too low.</summary>
		LowContrast = 5,
		/// <summary>The sample holds too few features.</summary>
		NotEnoughFeatures = 6,
		/// <summary>The central region of the finger is missing.</summary>
		NoCentralRegion = 7,
		/// <summary>The finger covers too small an area.</summary>
		TooSmallArea = 8
	}
}
