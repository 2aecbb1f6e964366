namespace DPFP
{
	/// <summary>
	/// Serialized fingerprint data: the bytes that the native libraries read and write.
	/// Samples, feature sets and templates all hold their data this way.
	/// </summary>
	public abstract class Data
	{
		private byte[] _Bytes;

		/// <summary>
		/// Gets the serialized data, or null before DeSerialize.
		/// </summary>
		public byte[] Bytes
		{
			get { return _Bytes; }
		}

		/// <summary>
		/// Gets the number of bytes held.
		/// </summary>
		public int Size
		{
			get { return _Bytes == null ? 0 : _Bytes.Length; }
		}

		/// <summary>
		/// Replaces the data with a copy of the given bytes.
		/// </summary>
		public void DeSerialize( byte[] Bytes )
		{
			_Bytes = Bytes == null ? null : ( byte[] )Bytes.Clone();
		}
	}

	/// <summary>
	/// A fingerprint sample captured by a reader: an FD_IMAGE header followed by the image.
	/// </summary>
	public class Sample : Data
	{
	}

	/// <summary>
	/// Features extracted from a sample, for enrollment or verification.
	/// </summary>
	public class FeatureSet : Data
	{
	}

	/// <summary>
	/// An enrollment template combined from several feature sets.
	/// </summary>
	public class Template : Data
	{
	}
}
