/*
 * Enrolls a finger from reader touches at the command line. Main lists the readers, makes this
 * object the event handler of a Capture, then blocks on _Done for up to 30 seconds. Each delivered
 * sample reaches OnComplete, which saves its picture and ANSI 381 record, extracts an enrollment
 * feature set and feeds it to the shared Enrollment. Once the template is ready, OnComplete saves
 * it and sets _Done, which releases Main to stop the capture; the other handlers only log.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Threading;
using DPFP;
using DPFP.Capture;
using DPFP.Error;
using DPFP.Processing;

namespace Example
{
	/// <summary>
	/// Lists the readers, then enrolls a finger from the samples that a capture delivers, writing
	/// each sample's picture and ANSI 381 record, and the template, into the output folder.
	/// </summary>
	class Program : DPFP.Capture.EventHandler
	{
		/// <summary>
		/// Folder for the per-sample files and the template; Main creates it before the capture
		/// starts, so OnComplete writes without checking.
		/// </summary>
		readonly string _Output;
		readonly SampleConversion _Conversion = new SampleConversion();
		readonly FeatureExtraction _Extraction = new FeatureExtraction();
		readonly Enrollment _Enrollment = new Enrollment();
		/// <summary>
		/// Starts unset; OnComplete sets it once the template is written, and Main's WaitOne
		/// returns true only if that happens within the timeout.
		/// </summary>
		readonly ManualResetEvent _Done = new ManualResetEvent( false );
		/// <summary>
		/// Counts every delivered sample, even one whose processing later throws, and numbers the
		/// file names, so sample1, sample2 and so on are never overwritten within a run.
		/// </summary>
		int _Samples;

		Program( string Output )
		{
			_Output = Output;
		}

		static int Main( string[] args )
		{
			// With no arguments the folder is "output", relative to the working directory.
			string output = args.Length > 0 ? args[0] : "output";
			Directory.CreateDirectory( output );
			try
			{
				ReadersCollection readers = new ReadersCollection();
				Console.WriteLine( "Readers: " + readers.Count );
				for ( int i = 0; i < readers.Count; i++ )
					Console.WriteLine( "  " + readers[i].SerialNumber );

				Program program = new Program( output );
				Capture capture = new Capture();
				capture.EventHandler = program;
				capture.StartCapture();
				// False means 30 seconds passed without a ready template; StopCapture runs in both
				// cases.
				bool ready = program._Done.WaitOne( TimeSpan.FromSeconds( 30 ) );
				capture.StopCapture();
				if ( !ready )
					Console.WriteLine( "No template: the reader gave too few good touches." );
				// Exit code 0 only when a template was written; a timeout or a library error
				// thrown here gives 1.
				return ready ? 0 : 1;
			}
			catch ( DPFPObjectException e )
			{
				Print( e );
				return 1;
			}
		}

		static void Print( DPFPObjectException e )
		{
			Console.WriteLine( "Error " + e.ErrorCode + " (" + ( int )e.ErrorCode + "): " + e.Message );
		}

		public void OnComplete( object Capture, string ReaderSerialNumber, Sample Sample )
		{
			// Pre-increment, so the first sample is number 1.
			int number = ++_Samples;
			Console.WriteLine( "Sample " + number + " from " + ReaderSerialNumber );
			try
			{
				Bitmap picture = null;
				// Passing a null bitmap lets ConvertToPicture create one sized to the sample and
				// return it, so the result is saved directly.
				_Conversion.ConvertToPicture( Sample, ref picture ).Save( Path.Combine( _Output, "sample" + number + ".png" ), ImageFormat.Png );
				byte[] ansi = null;
				File.WriteAllBytes( Path.Combine( _Output, "sample" + number + ".ansi381" ), _Conversion.ConvertToANSI381( Sample, ref ansi ) );

				CaptureFeedback feedback = CaptureFeedback.None;
				FeatureSet features = new FeatureSet();
				// The purpose must be Enrollment for these sets to count toward the template; the
				// feedback comes back through the ref argument.
				_Extraction.CreateFeatureSet( Sample, DataPurpose.Enrollment, ref feedback, ref features );
				Console.WriteLine( "  feature set: " + feedback );
				_Enrollment.AddFeatures( features );
				Console.WriteLine( "  features needed: " + _Enrollment.FeaturesNeeded );
				if ( _Enrollment.TemplateStatus == Enrollment.Status.Ready )
				{
					File.WriteAllBytes( Path.Combine( _Output, "template.bin" ), _Enrollment.Template.Bytes );
					Console.WriteLine( "Template ready: " + _Enrollment.Template.Size + " bytes in " + _Output );
					_Done.Set();
				}
			}
			catch ( DPFPObjectException e )
			{
				Print( e );
				// A failure on one sample lets enrollment go on, unless the Enrollment reports
				// Failed, as when sets from two fingers are mixed; it is then cleared so the next
				// touches build a fresh template.
				if ( _Enrollment.TemplateStatus == Enrollment.Status.Failed )
				{
					Console.WriteLine( "  enrollment starts over" );
					_Enrollment.Clear();
				}
			}
		}

		public void OnFingerGone( object Capture, string ReaderSerialNumber )
		{
			Console.WriteLine( "Finger gone" );
		}

		public void OnFingerTouch( object Capture, string ReaderSerialNumber )
		{
			Console.WriteLine( "Finger touch" );
		}

		public void OnReaderConnect( object Capture, string ReaderSerialNumber )
		{
			Console.WriteLine( "Reader connected: " + ReaderSerialNumber );
		}

		public void OnReaderDisconnect( object Capture, string ReaderSerialNumber )
		{
			Console.WriteLine( "Reader disconnected: " + ReaderSerialNumber );
		}

		public void OnSampleQuality( object Capture, string ReaderSerialNumber, CaptureFeedback CaptureFeedback )
		{
			Console.WriteLine( "Sample quality: " + CaptureFeedback );
		}
	}
}
