/*
 * Checks SampleConversion on samples captured through Stand. It covers the header fields and
 * pixels of the ANSI 381 record, the orientation and size of the picture, the handling of
 * extension data, and the errors for missing or inconsistent samples. Both conversions take their
 * output by ref, and the tests check that the returned object is the one left in the ref argument.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.Linq;
using DPFP.Capture;
using DPFP.Error;
using Xunit;

namespace DPFP.Tests
{
	public class ConversionTests
	{
		/// <summary>
		/// Reads Count bytes from At as one big-endian number, most significant byte first; bytes
		/// 0x01 0x02 give 258. With Count 6, the top two bytes are shifted out of the int, so the
		/// result is right only while they are zero.
		/// </summary>
		static int BigEndian( byte[] Bytes, int At, int Count )
		{
			int value = 0;
			for ( int i = 0; i < Count; i++ )
				value = value << 8 | Bytes[At + i];
			return value;
		}

		[Fact]
		public void ConvertsASampleToAnAnsi381Record()
		{
			int width, height;
			byte[] pixels = Stand.Pixels( Stand.Finger( "a2" ), out width, out height );
			Sample sample = Stand.Capture( Stand.Finger( "a2" ) ).Single();
			byte[] ansi = null;
			byte[] record = new SampleConversion().ConvertToANSI381( sample, ref ansi );

			Assert.Same( ansi, record );
			Assert.Equal( "FIR\0010\0", System.Text.Encoding.ASCII.GetString( record, 0, 8 ) );
			// Total length, in six bytes at offset 8: 36 bytes before the image record, a 14-byte
			// image header, then one byte per pixel; a 100 by 80 image gives 36 + 14 + 8000 =
			// 8050.
			Assert.Equal( 36 + 14 + width * height, BigEndian( record, 8, 6 ) );
			Assert.Equal( record.Length, BigEndian( record, 8, 6 ) );
			Assert.Equal( 1, record[22] );
			// Each of the four 16-bit fields from byte 24 to 31 holds 500.
			for ( int at = 24; at < 32; at += 2 )
				Assert.Equal( 500, BigEndian( record, at, 2 ) );
			Assert.Equal( 8, record[32] );
			Assert.Equal( 0, record[33] );
			// The image record's own length, at byte 36, counts its 14-byte header and the pixels,
			// so it is the total less 36.
			Assert.Equal( 14 + width * height, BigEndian( record, 36, 4 ) );
			Assert.Equal( width, BigEndian( record, 45, 2 ) );
			Assert.Equal( height, BigEndian( record, 47, 2 ) );
			// Pixels start at 50 = 36 + 14 and keep the sample's order, unlike the picture.
			Assert.Equal( pixels, record.Skip( 50 ).ToArray() );
		}

		[Fact]
		public void ConvertsASampleToAPictureTurnedHalfAround()
		{
			int width, height;
			byte[] pixels = Stand.Pixels( Stand.Finger( "b1" ), out width, out height );
			Sample sample = Stand.Capture( Stand.Finger( "b1" ) ).Single();
			SampleConversion conversion = new SampleConversion();
			Bitmap picture = null;
			Bitmap result = conversion.ConvertToPicture( sample, ref picture );

			Assert.Same( picture, result );
			Assert.Equal( new Size( width, height ), picture.Size );
			Assert.Equal( PixelFormat.Format32bppArgb, picture.PixelFormat );
			for ( int y = 0; y < height; y += 7 )
				for ( int x = 0; x < width; x += 5 )
				{
					// Picture pixel (x, y) comes from sample pixel (width-1-x, height-1-y), a half
					// turn; for a 100 by 80 image, (0, 0) reads the last byte, index 7999.
					byte gray = pixels[( height - 1 - y ) * width + width - 1 - x];
					// Each gray byte becomes equal red, green and blue with full alpha.
					Assert.Equal( Color.FromArgb( 255, gray, gray, gray ), picture.GetPixel( x, y ) );
				}

			// Extension data after the image (uSize grows, uExtensionSize at byte 104 tells how
			// much) leaves the picture as it was.
			byte[] extended = sample.Bytes.Concat( new byte[2 * sample.Size] ).ToArray();
			// The size at byte 0 is rewritten to the grown length, so the header still matches the
			// data.
			BitConverter.GetBytes( extended.Length ).CopyTo( extended, 0 );
			BitConverter.GetBytes( 2 * sample.Size ).CopyTo( extended, 104 );
			Sample withExtension = new Sample();
			withExtension.DeSerialize( extended );
			Bitmap extendedPicture = null;
			conversion.ConvertToPicture( withExtension, ref extendedPicture );
			Assert.Equal( picture.Size, extendedPicture.Size );
			// The equal size and equal pixel show that the extension bytes were not read as image.
			Assert.Equal( picture.GetPixel( 30, 40 ), extendedPicture.GetPixel( 30, 40 ) );

			Bitmap supplied = new Bitmap( 64, 50 );
			conversion.ConvertToPicture( sample, ref supplied );
			// A supplied bitmap keeps its own 64 by 50 size rather than the sample's, and comes
			// out as 32-bit ARGB.
			Assert.Equal( new Size( 64, 50 ), supplied.Size );
			Assert.Equal( PixelFormat.Format32bppArgb, supplied.PixelFormat );
		}

		[Fact]
		public void MissingSamplesRaiseInvalidParameter()
		{
			SampleConversion conversion = new SampleConversion();
			byte[] ansi = null;
			Bitmap picture = null;
			// A null sample and an empty Sample both count as missing.
			foreach ( Sample sample in new[] { null, new Sample() } )
			{
				Assert.Equal( ErrorCodes.INVALID_PARAMETER, Assert.Throws<DPFPObjectException>(
					() => conversion.ConvertToANSI381( sample, ref ansi ) ).ErrorCode );
				Assert.Equal( ErrorCodes.INVALID_PARAMETER, Assert.Throws<DPFPObjectException>(
					() => conversion.ConvertToPicture( sample, ref picture ) ).ErrorCode );
			}
		}

		[Fact]
		public void TheReaderRefusesASampleWhoseHeaderDoesNotHoldTogether()
		{
			Sample captured = Stand.Capture( Stand.Finger( "a1" ) ).Single();
			Sample cut = new Sample();
			// Dropping the last byte leaves the header claiming one byte more than the data holds.
			cut.DeSerialize( captured.Bytes.Take( captured.Size - 1 ).ToArray() );
			byte[] ansi = null;

			DPFPObjectException e = Assert.Throws<DPFPObjectException>(
				() => new SampleConversion().ConvertToANSI381( cut, ref ansi ) );
			Assert.Equal( ErrorCodes.INTERNAL_ERROR, e.ErrorCode );
			Assert.Equal( "Failed to convert the sample to ANSI 381.", e.Message );
			// When the conversion fails, the ref argument is left null.
			Assert.Null( ansi );
		}
	}
}
