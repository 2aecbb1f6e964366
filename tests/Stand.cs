using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

namespace DPFP.Tests
{
	/// <summary>
	/// Settings of the stand-in reader (stubs/dpfpapi.c) and its images.
	/// </summary>
	static class Stand
	{
		public const string Reader = "5e1f0000-aaaa-4bbb-8ccc-000000000001";

		public static void Set( string Readers, params string[] Touches )
		{
			Environment.SetEnvironmentVariable( "DPFP_READERS", Readers );
			Environment.SetEnvironmentVariable( "DPFP_TOUCHES", string.Join( ":", Touches ) );
			Environment.SetEnvironmentVariable( "DPFP_TOUCH_INTERVAL_MS", "60" );
		}

		/// <summary>The path of an image of stubs/fingers.</summary>
		public static string Finger( string Name )
		{
			string dir = AppDomain.CurrentDomain.BaseDirectory;
			while ( !Directory.Exists( Path.Combine( dir, "stubs", "fingers" ) ) )
				dir = Path.GetDirectoryName( dir.TrimEnd( '/' ) );
			return Path.Combine( dir, "stubs", "fingers", Name + ".pgm" );
		}

		/// <summary>The samples that the stand-in reader captures from the given images.</summary>
		public static Sample[] Capture( params string[] Images )
		{
			Set( Reader, Images );
			DPFP.Capture.Capture capture = new DPFP.Capture.Capture();
			Recorder recorder = new Recorder();
			capture.EventHandler = recorder;
			capture.StartCapture();
			recorder.WaitFor( 4 * Images.Length );
			capture.StopCapture();
			return recorder.Samples.ToArray();
		}

		/// <summary>The pixels of a PGM (P5) image of the stand-in's kind.</summary>
		public static byte[] Pixels( string Path, out int Width, out int Height )
		{
			byte[] file = File.ReadAllBytes( Path );
			string[] header = Encoding.ASCII.GetString( file, 0, 20 ).Split( new[] { ' ', '\n' }, 5 );
			Width = int.Parse( header[1] );
			Height = int.Parse( header[2] );
			byte[] pixels = new byte[Width * Height];
			Array.Copy( file, file.Length - pixels.Length, pixels, 0, pixels.Length );
			return pixels;
		}

		/// <summary>Writes an image made from a stubs/fingers image, each pixel changed by Change.</summary>
		public static string Odd( string Name, Func<byte, int> Change )
		{
			int width, height;
			byte[] pixels = Pixels( Finger( "a1" ), out width, out height );
			for ( int i = 0; i < pixels.Length; i++ )
				pixels[i] = ( byte )Change( pixels[i] );
			string path = System.IO.Path.Combine( System.IO.Path.GetTempPath(), "dpfp-" + Name + ".pgm" );
			byte[] header = Encoding.ASCII.GetBytes( "P5\n" + width + " " + height + "\n255\n" );
			using ( FileStream f = File.Create( path ) )
			{
				f.Write( header, 0, header.Length );
				f.Write( pixels, 0, pixels.Length );
			}
			return path;
		}
	}

	/// <summary>
	/// A caller's event handler: records each event as a line, and each sample.
	/// </summary>
	class Recorder : DPFP.Capture.EventHandler
	{
		public readonly List<string> Events = new List<string>();
		public readonly List<Sample> Samples = new List<Sample>();

		void Add( string Event )
		{
			lock ( Events )
			{
				Events.Add( Event );
				Monitor.PulseAll( Events );
			}
		}

		/// <summary>Waits until Count events have come, and returns them.</summary>
		public string[] WaitFor( int Count, int Milliseconds = 5000 )
		{
			DateTime end = DateTime.Now.AddMilliseconds( Milliseconds );
			lock ( Events )
			{
				while ( Events.Count < Count && DateTime.Now < end )
					Monitor.Wait( Events, 50 );
				return Events.ToArray();
			}
		}

		public void OnComplete( object Capture, string ReaderSerialNumber, Sample Sample )
		{
			lock ( Events )
				Samples.Add( Sample );
			Add( "Complete " + ReaderSerialNumber );
		}

		public void OnFingerGone( object Capture, string ReaderSerialNumber ) { Add( "Gone" ); }
		public void OnFingerTouch( object Capture, string ReaderSerialNumber ) { Add( "Touch" ); }
		public void OnReaderConnect( object Capture, string ReaderSerialNumber ) { Add( "Connect " + ReaderSerialNumber ); }
		public void OnReaderDisconnect( object Capture, string ReaderSerialNumber ) { Add( "Disconnect " + ReaderSerialNumber ); }

		public void OnSampleQuality( object Capture, string ReaderSerialNumber, DPFP.Capture.CaptureFeedback CaptureFeedback )
		{
			Add( "Quality " + CaptureFeedback );
		}
	}
}
