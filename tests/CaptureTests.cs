/*
 * Drives Capture against readers scripted through Stand and checks the events that a Recorder
 * handler receives, each as a string such as "Touch", or "Complete" followed by the serial number.
 * Every test follows the same order: script the reader, build the Capture, set EventHandler,
 * StartCapture, wait for a set number of events, then StopCapture before asserting, so no capture
 * outlives its test. Covers the sample layout, reconnects, handler replacement, stopping, priority
 * between two captures, and failures for unknown readers.
 */
using System;
using System.Linq;
using DPFP.Capture;
using DPFP.Error;
using Xunit;

namespace DPFP.Tests
{
	public class CaptureTests
	{
		/// <summary>
		/// Byte offset of the pixels in a sample's data; a 100 by 80 image gives a sample of 112 +
		/// 8000 = 8112 bytes.
		/// </summary>
		const int ImageOffset = 112;

		static string[] Touch( string Quality )
		{
			// The four events one touch produces, in order; a touch of good quality on the
			// scripted reader yields Touch, Quality Good, Complete with the serial number, Gone.
			return new[] { "Touch", "Quality " + Quality, "Complete " + Stand.Reader, "Gone" };
		}

		[Fact]
		public void TouchesArriveAsEventsWithTheirSamples()
		{
			Stand.Set( Stand.Reader, Stand.Finger( "a1" ), Stand.Finger( "b1" ) );
			DPFP.Capture.Capture capture = new DPFP.Capture.Capture();
			Recorder recorder = new Recorder();
			capture.EventHandler = recorder;
			capture.StartCapture();
			// Two touches at four events each.
			string[] events = recorder.WaitFor( 8 );
			capture.StopCapture();

			Assert.Equal( Touch( "Good" ).Concat( Touch( "Good" ) ), events );
			string[] images = { "a1", "b1" };
			for ( int i = 0; i < 2; i++ )
			{
				int width, height;
				byte[] pixels = Stand.Pixels( Stand.Finger( images[i] ), out width, out height );
				byte[] sample = recorder.Samples[i].Bytes;
				Assert.Equal( ImageOffset + width * height, recorder.Samples[i].Size );
				// Width and height sit in the header as 32-bit integers at bytes 64 and 68.
				Assert.Equal( width, BitConverter.ToInt32( sample, 64 ) );
				Assert.Equal( height, BitConverter.ToInt32( sample, 68 ) );
				Assert.Equal( pixels, sample.Skip( ImageOffset ).ToArray() );
			}
		}

		[Fact]
		public void UnpluggingTheReaderDisconnectsThenReconnectsIt()
		{
			// The "unplug" step yields a Disconnect followed by a Connect for the same reader, and
			// no touch events.
			Stand.Set( Stand.Reader, "unplug" );
			DPFP.Capture.Capture capture = new DPFP.Capture.Capture( Stand.Reader );
			Recorder recorder = new Recorder();
			capture.EventHandler = recorder;
			capture.StartCapture();
			string[] events = recorder.WaitFor( 2 );
			capture.StopCapture();

			Assert.Equal( new[] { "Disconnect " + Stand.Reader, "Connect " + Stand.Reader }, events );
		}

		[Fact]
		public void ANullEventHandlerRemovesTheHandlersSetBefore()
		{
			Stand.Set( Stand.Reader, Stand.Finger( "a1" ) );
			DPFP.Capture.Capture capture = new DPFP.Capture.Capture();
			Recorder removed = new Recorder(), kept = new Recorder();
			capture.EventHandler = removed;
			// Setting null drops the earlier handler, so only kept sees the touch.
			capture.EventHandler = null;
			capture.EventHandler = kept;
			capture.StartCapture();
			string[] events = kept.WaitFor( 4 );
			capture.StopCapture();

			Assert.Equal( Touch( "Good" ), events );
			Assert.Empty( removed.Events );
		}

		[Fact]
		public void StopCaptureEndsTheDelivery()
		{
			string a1 = Stand.Finger( "a1" );
			Stand.Set( Stand.Reader, a1, a1, a1, a1, a1, a1 );
			DPFP.Capture.Capture capture = new DPFP.Capture.Capture( Priority.High );
			Recorder recorder = new Recorder();
			capture.EventHandler = recorder;
			capture.StartCapture();
			recorder.WaitFor( 4 );
			capture.StopCapture();
			// What was posted before StopCapture returned may still be in the window's queue.
			System.Threading.Thread.Sleep( 200 );
			int delivered = recorder.WaitFor( 0 ).Length;

			// A second wait that still returns the same count shows that nothing arrived after the
			// stop; 24 is all six touches at four events each.
			Assert.True( recorder.WaitFor( 24, 600 ).Length == delivered );
			// Fewer than 24 shows the stop cut the six touches short rather than letting all of
			// them arrive first.
			Assert.True( delivered < 24 );
		}

		[Fact]
		public void TheHigherPriorityCaptureGetsTheTouches()
		{
			Stand.Set( Stand.Reader, Stand.Finger( "a1" ), Stand.Finger( "b1" ) );
			// The variable is process-wide and stays set for the tests that run after this one.
			Environment.SetEnvironmentVariable( "DPFP_TOUCH_INTERVAL_MS", "300" );
			DPFP.Capture.Capture low = new DPFP.Capture.Capture( Stand.Reader, Priority.Low );
			DPFP.Capture.Capture high = new DPFP.Capture.Capture( Stand.Reader, Priority.High );
			Recorder lowRecorder = new Recorder(), highRecorder = new Recorder();
			low.EventHandler = lowRecorder;
			high.EventHandler = highRecorder;
			low.StartCapture();
			high.StartCapture();
			// Both captures watch the same reader; all eight events go to the high one, and the
			// low recorder stays empty.
			string[] events = highRecorder.WaitFor( 8 );
			high.StopCapture();
			low.StopCapture();

			Assert.Equal( Touch( "Good" ).Concat( Touch( "Good" ) ), events );
			Assert.Empty( lowRecorder.Events );
		}

		[Fact]
		public void UnknownReadersFailAtStartCapture()
		{
			Stand.Set( Stand.Reader );
			DPFPObjectException e = Assert.Throws<DPFPObjectException>(
				() => new DPFP.Capture.Capture( "reader 1" ).StartCapture() );
			Assert.Equal( ErrorCodes.DPFPOBJ_E_INVALIDARG, e.ErrorCode );
			Assert.Equal( "The fingerprint reader is unknown.", e.Message );

			e = Assert.Throws<DPFPObjectException>(
				() => new DPFP.Capture.Capture( Guid.NewGuid().ToString() ).StartCapture() );
			Assert.Equal( ErrorCodes.DPFPOBJ_E_GENERIC, e.ErrorCode );
			Assert.Equal( "Failed to create the capture on the fingerprint reader.", e.Message );
		}
	}
}
