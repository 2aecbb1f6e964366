namespace DPFP.Capture
{	
	/// <summary>
	/// Describes a fingerprint reader found by ReadersCollection.
	/// </summary>
	public class ReaderDescription
	{
		private System.Guid _SerialNumber;

		/// <summary>
		/// Describes the reader whose serial number is the given Guid.
		/// </summary>
		public ReaderDescription( System.Guid ReaderSerialNumber )
		{
			_SerialNumber = ReaderSerialNumber;
		}

		/// <summary>
		/// Gets the serial number of the reader, in the string form that Capture(String) and
		/// the string indexer of ReadersCollection take.
		/// </summary>
		public string SerialNumber
		{
			get { return _SerialNumber.ToString(); }
		}
	}

	/// <summary>
	/// Transaction priority of the fingerprint reader.
	/// </summary>
	public enum Priority
	{
		/// <summary>
		/// Low priority.
		/// </summary>
		Low,
		/// <summary>
		/// Normal priority.
		/// </summary>
		Normal,
		/// <summary>
		/// High priority.
		/// </summary>
		High
	}

	/// <summary>
	/// Serial number type of the fingerprint reader.
	/// </summary>
	public enum ReaderSerialNumberType
	{
		/// <summary>
		/// Persistent type.
		/// </summary>
		Persistent,
		/// <summary>
		/// Volatile type.
		/// </summary>
		Volatile
	}

	/// <summary>
	/// Fingerprint reader technology.
	/// </summary>
	public enum ReaderTechnology
	{
		/// <summary>
		/// Unknown technology.
		/// </summary>
		Unknown,
		/// <summary>
		/// Optical scanner.
		/// </summary>
		Optical,
		/// <summary>
		/// Capacitive scanner.
		/// </summary>
		Capacitive,
		/// <summary>
		/// Thermal scanner.
		/// </summary>
		Thermal,
		/// <summary>
		/// Pressure scanner.
		/// </summary>
		Pressure
	}

	/// <summary>
	/// Fingerprint reader impression types
	/// </summary>
	public enum ReaderImpressionType
	{
		/// <summary>
		/// This reader type is unknown
		/// </summary>
		Unknown,
		/// <summary>
		/// Fingerprint impression type: swipe.
		/// </summary>
		Swipe,
		/// <summary>
		/// Fingerprint impression type: area.
		/// </summary>
		Area
	}
}
