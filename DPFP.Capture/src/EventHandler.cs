/*
 * Callback interface for capture events: a finished sample, finger touch and lift, reader connect
 * and disconnect, and quality feedback, each passed the sender and the reader's serial number.
 */
using System;


namespace DPFP.Capture
{
    public interface EventHandler
	{
        void OnComplete(Object Capture, String ReaderSerialNumber, Sample Sample);
        void OnFingerGone(Object Capture, String ReaderSerialNumber);
        void OnFingerTouch(Object Capture, String ReaderSerialNumber);
        void OnReaderConnect(Object Capture, String ReaderSerialNumber);
        void OnReaderDisconnect(Object Capture, String ReaderSerialNumber);
        void OnSampleQuality(Object Capture, String ReaderSerialNumber, CaptureFeedback CaptureFeedback);
	}
}
