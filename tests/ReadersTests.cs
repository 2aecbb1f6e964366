/*
 * Checks ReadersCollection against reader lists placed in the DPFP_READERS environment variable, a
 * comma-separated list of GUID serial numbers read when the collection is built or refreshed.
 * Covers ordering, lookups by index, Guid and string, and the errors for missing readers and bad
 * settings.
 */
using System;
using DPFP.Capture;
using DPFP.Error;
using Xunit;

namespace DPFP.Tests
{
	public class ReadersTests
	{
		/// <summary>
		/// Second sorts after First, so listing them in reverse shows that the collection sorts
		/// them.
		/// </summary>
		const string First = "0b1e5a3c-0000-4000-8000-000000000001";
		const string Second = "7f00aa00-1111-4000-8000-000000000002";

		[Fact]
		public void ListsTheReadersOfTheSettingInGuidOrder()
		{
			Environment.SetEnvironmentVariable( "DPFP_READERS", Second + "," + First );
			ReadersCollection readers = new ReadersCollection();

			Assert.Equal( 2, readers.Count );
			Assert.Equal( First, readers[0].SerialNumber );
			Assert.Equal( Second, readers[1].SerialNumber );
			Assert.Equal( Second, readers[new Guid( Second )].SerialNumber );
			// String lookups accept braces and upper case, and return the stored lowercase form.
			Assert.Equal( First, readers["{" + First.ToUpper() + "}"].SerialNumber );

			Environment.SetEnvironmentVariable( "DPFP_READERS", "" );
			// Refresh rereads the setting; an empty value gives no readers.
			readers.Refresh();
			Assert.Empty( readers );
		}

		[Fact]
		public void LookupsOfMissingReadersRaiseTheLibraryError()
		{
			Environment.SetEnvironmentVariable( "DPFP_READERS", First );
			ReadersCollection readers = new ReadersCollection();

			DPFPObjectException e = Assert.Throws<DPFPObjectException>( () => readers[new Guid( Second )] );
			Assert.Equal( ErrorCodes.DEVICE_ABORT, e.ErrorCode );
			Assert.Equal( "The fingerprint reader is unknown.", e.Message );

			// An index past the end gives INVALID_PARAMETER, as does a string that is no GUID; a
			// listed-format GUID that is absent gives DEVICE_ABORT.
			e = Assert.Throws<DPFPObjectException>( () => readers[1] );
			Assert.Equal( ErrorCodes.INVALID_PARAMETER, e.ErrorCode );
			Assert.Equal( "The reader index is not valid.", e.Message );

			e = Assert.Throws<DPFPObjectException>( () => readers["reader 1"] );
			Assert.Equal( ErrorCodes.INVALID_PARAMETER, e.ErrorCode );
			Assert.Equal( "The reader index is not valid.", e.Message );

			e = Assert.Throws<DPFPObjectException>( () => readers[Second] );
			Assert.Equal( ErrorCodes.DEVICE_ABORT, e.ErrorCode );
		}

		[Fact]
		public void AReaderSettingThatIsNoGuidFailsTheEnumeration()
		{
			Environment.SetEnvironmentVariable( "DPFP_READERS", "reader-1" );
			DPFPObjectException e = Assert.Throws<DPFPObjectException>( () => new ReadersCollection() );
			Assert.Equal( ErrorCodes.INTERNAL_ERROR, e.ErrorCode );
			Assert.Equal( "Failed to enumerate the fingerprint readers.", e.Message );
		}
	}
}
