using System;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows;
using System.Windows.Forms;
using System.ComponentModel;

namespace DPFP.Capture
{
	/// <summary>
	/// Creates a capture and sets priority to a capture.
	/// </summary>
	/// <remarks>
	/// Priority is an advanced property to solve a race condition between two different software unit running SDK concurrently on same platform.
	/// A higher priority capture overrides to the same device opened by a lower priority capture.
	/// A higher priority capture cannot owned by a lower priority process.
	/// </remarks>
	public class Capture
	{
		internal class MessageEvents
		{
			/// <summary>
			/// A Message window patching on the MessageEvents class
			/// </summary>
			private class MessageWindow : Form
			{
				private Capture _CaptureSample;

				/// <summary>
				/// Read and write lock on the window, don't remove it!
				/// </summary>
				private System.Threading.ReaderWriterLock _lock =
					new System.Threading.ReaderWriterLock();

				/// <summary>
				/// Creates a new MessageWindow
				/// </summary>
				/// <param name="CaptureSample">Pointer to CaptureSample</param>
				public MessageWindow( Capture CaptureSample )
				{// connect the message window with the MessageEvents object
					_CaptureSample = CaptureSample;
				}


				/// <summary>
				/// Overrides the standard windows procedure. This is the message queue of the window.
				/// </summary>
				/// <param name="m">Windows message</param>
				protected override void WndProc( ref Message m )
				{
					// -1 waits indefinitely for the lock.
					_lock.AcquireReaderLock( -1 );
					try
					{
						// Any exception leaving MessageReceived is discarded by the empty catch,
						// so it never reaches the message loop.
						_CaptureSample.MessageReceived( ref m );
					}
					catch ( Exception )
					{
					}
					// Reached whether or not MessageReceived threw, because the catch above takes
					// every exception. base.WndProc then handles the message as usual.
					_lock.ReleaseReaderLock();
					base.WndProc( ref m );
				}
			}

			private MessageWindow _window;
			private IntPtr _windowHandle;
			private SynchronizationContext _context;
			private Capture _CaptureSample = null;
			private ManualResetEvent _ManualResetEvent = null;
			private object _lock = new object();


			/// <summary>
			/// Gets the window handle
			/// </summary>
			public IntPtr WindowHandle
			{
				get
				{
					EnsureInitialized();
					return _windowHandle;
				}
			}

			public MessageEvents( Capture CaptureSample )
			{
				_CaptureSample = CaptureSample;
				EnsureInitialized();
			}

			/// <summary>
			/// The window is created on this thread, so Application.Run here dispatches its
			/// messages. Every capture event is raised on this background thread, not on the
			/// caller's thread.
			/// </summary>
			private void WorkerThread()
			{
				// This runs on worker thread
				_window = new MessageWindow( this._CaptureSample );
				// Reading Handle forces the native window to exist before the waiting constructor
				// is released.
				_windowHandle = _window.Handle;
				// Must follow the Handle read: EnsureInitialized stops waiting on this signal and
				// then disposes the event.
				_ManualResetEvent.Set();
				Application.Run();
			}

			private void EnsureInitialized()
			{
				if ( _window == null )
				{
					lock ( _lock )
					{
						// Blocks until the worker thread has created the window handle, so
						// WindowHandle is valid once this returns.
						using ( _ManualResetEvent = new ManualResetEvent( false ) )
						{
							_context = AsyncOperationManager.SynchronizationContext;
							// Create a thread to run the manager
							Thread thread = new Thread( new ThreadStart( WorkerThread ) );
							thread.Name = "MessageEventsMessageLoop";
							// A background thread, so the message loop never keeps the process
							// alive.
							thread.IsBackground = true;
							thread.Start();

							// Wait for handle to be created
							_ManualResetEvent.WaitOne();
						}
					}
				}
			}

		}

		private const int RC_OK = 0;                         // NOERROR;
		private const int RC_ALREADY_INITIALIZED = 1;        // DPFP_ALREADY_INITIALIZED
		private const int RC_INVALIDPARAM = -2;              // DPFP_E_INVALIDPARAM
		private const uint WM_USER = 0x0400;
		/// <summary>
		/// WM_USER + 50 = 0x0432, a private message ID that keeps capture notifications apart from
		/// ordinary window messages.
		/// </summary>
		private const uint WM_USER_CAPTURE_MESSAGE = (WM_USER + 50);
		/// <summary>
		/// Notification codes carried in WParam of WM_USER_CAPTURE_MESSAGE. The values must match
		/// the native ones.
		/// </summary>
		private const uint WN_COMPLETED = 0;
		private const uint WN_ERROR = 1;
		private const uint WN_DISCONNECT = 2;
		private const uint WN_RECONNECT = 3;
		private const uint WN_SAMPLE_QUALITY = 4;
		private const uint WN_FINGER_TOUCHED = 5;
		private const uint WN_FINGER_GONE = 6;
		private const uint WN_IMAGE_READY = 7;
		private const uint WN_FEATURE_SET_ADDED = 8;
		private const uint WN_REGISTRATION_COMPLETED = 9;
		private const uint WN_OPERATION_STOPPED = 10;

		private uint _Operation;
		private String _DeviceID;
		private String _CaptureDeviceID; // this device ID is thrown back at the onevent functions
		private Priority _CapturePriority = Priority.Normal;
		private MessageEvents _MessageEvents;

		// insert handler you want this object to tell
		private delegate void _OnComplete( Object Capture, String ReaderSerialNumber, DPFP.Sample Sample );
		private delegate void _OnFingerGone( Object Capture, String ReaderSerialNumber );
		private delegate void _OnFingerTouch( Object Capture, String ReaderSerialNumber );
		private delegate void _OnReaderConnect( Object Capture, String ReaderSerialNumber );
		private delegate void _OnReaderDisconnect( Object Capture, String ReaderSerialNumber );
		private delegate void _OnSampleQuality( Object Capture, String ReaderSerialNumber,
			CaptureFeedback CaptureFeedback );

		// handlers
		private event _OnComplete OnComplete;
		private event _OnFingerGone OnFingerGone;
		private event _OnFingerTouch OnFingerTouch;
		private event _OnReaderConnect OnReaderConnect;
		private event _OnReaderDisconnect OnReaderDisconnect;
		private event _OnSampleQuality OnSampleQuality;

		#region Dll call

		/// <summary>
		/// The DPFP_Init function initializes the service.
		/// </summary>
		/// <returns>0: NOERROR successfully initialized
		/// 1: DPFP_ALREADY_INITIALIZED. The service has already been initialized 
		/// by another object and should not be initialized again.</returns>
		[DllImport( "DPFPApi.dll", EntryPoint = "DPFPInit", CharSet = CharSet.Auto )]
		internal static extern int DPFPInit();

		/// <summary>
		/// The DPFP_Term_UI function terminates the service and frees all resources.
		/// </summary>
		[DllImport( "DPFPApi.dll", EntryPoint = "DPFPTerm", CharSet = CharSet.Auto )]
		internal static extern void DPFPTerm();

		/// <summary>
		/// The DPFPCreateAcquisition function creates an acquisition which implements 
		/// its own capture thread. 
		/// </summary>
		/// <param name="eAcquisitionPriority">Priority of the capture thread, controls 
		/// which capture instance gets exclusive access to the reader.</param>
		/// <param name="DevId">Device identifier. Passing an empty (zero -) GUID 
		/// (00000000-0000-0000-0000000000000000) as the device identifier opens the 
		/// first available device on any of the physical ports hence, frees the user 
		/// from identifier enumeration.</param>
		/// <param name="uSampleType">Sample type (acquisition) flags. Controls 
		/// the inner processing of the acquire thread.</param>
		/// <param name="hWnd">Handle of the window that receives the notifications.</param>
		/// <param name="Msg">Message identifier sent to the window with every notification.</param>
		/// <param name="phOperation">Pointer to a variable to receive
		/// the acquisition operation handle uint* phOperation</param>
		/// <returns>DPFP_INVALIDPARAM - One of arguments is passed with invalid value.
		/// DPFP_OUT_OF_RESOURCES - Memory cannot be allocated.
		/// NOERROR - The operation has been finished successfully.</returns>
		[DllImport( "DPFPApi.dll", EntryPoint = "DPFPCreateAcquisition", CharSet = CharSet.Auto )]
		internal static extern int DPFPCreateAcquisition( uint eAcquisitionPriority, ref Guid DevId,
			uint uSampleType, System.IntPtr hWnd, uint Msg, ref uint phOperation );

		/// <summary>
		/// The DPFP_DestroyAcquisition function destroys an existing acquisition 
		/// object and associated acquisition thread if any.
		/// </summary>
		/// <param name="hOperation">Handle to existing acquisition.</param>
		/// <returns>DPFP_INVALIDPARAM - The operation handle is invalid.
		/// NOERROR - The operation has been finished successfully.</returns>
		[DllImport( "DPFPApi.dll", EntryPoint = "DPFPDestroyAcquisition", CharSet = CharSet.Auto )]
		internal static extern int DPFPDestroyAcquisition( uint hOperation );

		/// <summary>
		/// The DPFP_Acquisition_Start function starts the acquisition thread 
		/// top capture fingerprint samples. 
		/// if the acquisition thread is already running NOERROR.
		/// </summary>
		/// <param name="hOperation">Valid acquisition handle.</param>
		/// <returns>DPFP_E_OUT_OF_RESOURCES Out of resources. 
		/// DPFP_E_INCORECT_OPERATION Acquisition operation is already aborted.
		/// DPFP_E_INCORRECT_PARAM The operation handle is invalid.
		/// NOERROR The operation has been finished successfully.</returns>
		[DllImport( "DPFPApi.dll", EntryPoint = "DPFPStartAcquisition", CharSet = CharSet.Auto )]
		internal static extern int DPFPStartAcquisition( uint hOperation );

		/// <summary>
		/// The DPFPStopAcquisition function stops the acquisition thread.
		/// if the acquisition thread is not running NOERROR.
		/// </summary>
		/// <param name="hOperation">Valid acquisition handle.</param>
		/// <returns>NOERROR - The acquisition thread has been successfully stopped.
		/// DPFP_E_WRONG_THREAD - Acquisition can be stopped only from 
		/// the same thread where it has started.
		/// DPFP_INVALIDPARAM - The operation handle is invalid.</returns>
		[DllImport( "DPFPApi.dll", EntryPoint = "DPFPStopAcquisition", CharSet = CharSet.Auto )]
		internal static extern int DPFPStopAcquisition( uint hOperation );

		#endregion

		/// <summary>
		/// Called on the message thread for every window message, but only WM_USER_CAPTURE_MESSAGE
		/// is handled. Events pass this Capture as the sender.
		/// </summary>
		private void MessageReceived( ref Message m )
		{
			// This is CAPTURE_MESSAGE, receive events according to the definition here:
			if ( m.Msg != WM_USER_CAPTURE_MESSAGE )
				return;

			// For disconnect, reconnect and image-ready, LParam points to the reader Guid.
			IntPtr lparam = m.LParam;

			#region switch( (UInt32)m.WParam )
			switch ( ( uint )m.WParam )
			{
				#region   case WN_COMPLETED: // COMPLETED, A fingerprint sample is available
				case WN_COMPLETED: // COMPLETED, A fingerprint sample is available
					// LParam points to a DATA_BLOB whose cbData bytes at pbData hold the
					// serialized sample. They are copied into a managed array before DeSerialize.
					DATA_BLOB data =
						( DATA_BLOB )m.GetLParam( typeof( DATA_BLOB ) );
					DPFP.Sample sample = new DPFP.Sample();
					byte[] samplebytes = null;
					Capture.MarshalArray<byte>( ref data.pbData, data.cbData, ref samplebytes );
					sample.DeSerialize( samplebytes );

					try
					{
						if ( OnComplete != null )
							OnComplete( this, this._CaptureDeviceID, sample );
					}
					catch ( Exception e )
					{
						DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
							DPFP.DPFPCaptureResources.DPFPErrorMessage_BadEventHandling );
					}

					// After the handlers run, the reported ID is reset to the configured reader's
					// Guid string, or to the empty Guid's string when the default reader is used.
					// The handler above sees whatever ID the previous notification left.
					if ( this._DeviceID != null )
						this._CaptureDeviceID = ( new Guid( this._DeviceID ) ).ToString();
					else
						this._CaptureDeviceID = (new Guid()).ToString();

					break;
				#endregion

				#region    case WN_ERROR // error has occurred
				case WN_ERROR:
					// error has occurred, possibly recoverable
					break;
				#endregion

				#region    case WN_DISCONNECT: // reader is disconnected
				case WN_DISCONNECT: // reader is disconnected
					// this is where the reader is disconnected
					this._CaptureDeviceID =
						( ( Guid )Marshal.PtrToStructure( lparam, typeof( Guid ) ) ).ToString();
					try
					{
						if ( OnReaderDisconnect != null )
							OnReaderDisconnect( this, _CaptureDeviceID );
					}
					catch ( Exception e )
					{
						DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC, 
							DPFP.DPFPCaptureResources.DPFPErrorMessage_BadEventHandling );
					}
					// Cleared after the handlers run, so touch, gone and quality events that
					// arrive before a reconnect report a null reader ID.
					this._CaptureDeviceID = null;
					break;
				#endregion

				#region    case WN_RECONNECT: // reader is connected
				// The ID stays set after the handlers, so later touch, gone and quality events
				// report this reader.
				case WN_RECONNECT: // reader is connected
					this._CaptureDeviceID =
						( ( Guid )Marshal.PtrToStructure( lparam, typeof( Guid ) ) ).ToString();
					try
					{
						if ( OnReaderConnect != null )
							OnReaderConnect( this, this._CaptureDeviceID );
					}
					catch ( Exception e )
					{
						DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
							DPFP.DPFPCaptureResources.DPFPErrorMessage_BadEventHandling );
					}
					break;
				#endregion

				#region    case WN_SAMPLE_QUALITY: // sample quality
				case WN_SAMPLE_QUALITY:

					try
					{
						// For quality notifications LParam holds the feedback value itself, not a
						// pointer, so it is cast instead of marshalled.
						if ( OnSampleQuality != null )
							OnSampleQuality( this, _CaptureDeviceID, ( CaptureFeedback )(int)m.LParam );
					}
					catch ( Exception e )
					{
						DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
							DPFP.DPFPCaptureResources.DPFPErrorMessage_BadEventHandling );
					}
					break;
				#endregion

				#region    case WN_FINGER_TOUCHED: // someone has touched the reader
				case WN_FINGER_TOUCHED:

					// someone has touched the reader
					try
					{
						if ( OnFingerTouch != null )
							OnFingerTouch( this, _CaptureDeviceID );
					}
					catch ( Exception e )
					{
						DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
							DPFP.DPFPCaptureResources.DPFPErrorMessage_BadEventHandling );
					}
					break;
				#endregion

				#region    case WN_FINGER_GONE: // the finger has left the reader
				case WN_FINGER_GONE:

					// the finger has left the reader
					try
					{
						if ( OnFingerGone != null )
							OnFingerGone( this, _CaptureDeviceID );
					}
					catch ( Exception e )
					{
						DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
							DPFP.DPFPCaptureResources.DPFPErrorMessage_BadEventHandling );
					}
					break;
				#endregion

				#region    case WN_IMAGE_READY: // an image is ready
				// Raises no event. It only records the reader Guid from LParam, which becomes the
				// ID reported with the next completed sample.
				case WN_IMAGE_READY:

					// an image is ready
					this._CaptureDeviceID =
						( ( Guid )Marshal.PtrToStructure( lparam, typeof( Guid ) ) ).ToString();
					break;
				#endregion

				#region    case WN_FEATURE_SET_ADDED
				case WN_FEATURE_SET_ADDED:
					break;
				#endregion

				#region    case WN_REGISTRATION_COMPLETED
				case WN_REGISTRATION_COMPLETED:
					break;
				#endregion

				#region    case WN_OPERATION_STOPPED
				case WN_OPERATION_STOPPED:
					break;
				#endregion
			} // End of Sample
			#endregion

		}

		#region Constructor & finalizer
		/// <summary>
		/// DPFP.Capture initialization
		/// </summary>
		/// <param name="ReaderSerialNumber">Null or zero(empty) Guid defines the default device. A valid Guid defines a device to be opend.</param>
		/// <param name="CapturePriority">Priority to solve a racing condition between two or more instances.</param>
		/// <exception cref="DPFP.Error.DPFPObjectException">Initialization failed.</exception>
		public Capture( String ReaderSerialNumber,Priority CapturePriority )
		{

			int rc = DPFPInit();
			// RC_ALREADY_INITIALIZED is accepted because another object may already have
			// initialized the service. Any other non-zero code fails construction.
			if ( rc != RC_OK && rc != RC_ALREADY_INITIALIZED )
			{
				DPFP.Error.ExceptionFactory.Throw( DPFP.Error.ErrorCodes.DPFPOBJ_E_INVALIDARG,
							DPFP.DPFPCaptureResources.DPFPErrorMessage_FailedInit );
			}

			this._DeviceID = ReaderSerialNumber;
			this._CapturePriority = CapturePriority;

			// Each Capture starts its own message thread and window here, before any capture
			// begins, so the handle is ready for StartCapture.
			_MessageEvents = new MessageEvents( this );

		}

		/// <summary>
		/// DPFP.Capture initialization with a normal-priority. 
		/// </summary>
		/// <param name="ReaderSerialNumber">Null or zero(empty) Guid defines the default device. A valid Guid defines a device to be opend.</param>
		/// <exception cref="DPFP.Error.DPFPObjectException">Initialization failed.</exception>
		public Capture( String ReaderSerialNumber )
			: this( ReaderSerialNumber, Priority.Normal )
		{ }

		/// <summary>
		/// DPFP.Capture initialization
		/// </summary>
		/// <param name="CapturePriority">Priority to solve a racing condition between two or more instances.</param>
		public Capture( Priority CapturePriority )
			: this( null, CapturePriority )
		{ }

		/// <summary>
		/// DPFP.Capture initialization with a normal-priority on the default device.
		/// </summary>
		public Capture()
			: this( null, Priority.Normal )
		{ }

		/// <summary>
		/// Finalizer
		/// </summary>
		~Capture()
		{
			// Any running acquisition is released before the service is terminated.
			StopCapture();
			DPFPTerm();
		}
		#endregion

		/// <summary>
		/// Initialize a capturing operation. Capturing starts if no errors.
		/// </summary>
		public void StartCapture()
		{
			int rc = 0;

			// A second call while an acquisition exists returns without doing anything.
			// StopCapture resets _Operation so a new one can be created.
			if ( this._Operation != 0 )      // Operation already created
				return;

			Guid deviceID = Guid.Empty;
			// Null leaves Guid.Empty, which the native call treats as the first available reader.
			// A string that does not parse as a Guid is reported as an unknown device.
			if ( _DeviceID != null )      // device specified:
			{
				try
				{
					deviceID = new Guid( _DeviceID ); // try to parse an guid string
				}
				catch ( Exception e )
				{
					DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_INVALIDARG,
						DPFP.DPFPCaptureResources.DPFPErrorMessage_UnknownDevice );
				}
			}

			// Native priority codes are High 1, Normal 2 and Low 3. Normal is the fallback for any
			// other enum value.
			DP_ACQUISITION_PRIORITY priority = DP_ACQUISITION_PRIORITY.DP_PRIORITY_NORMAL;
			switch ( this.Priority )
			{
				case Priority.High: priority = DP_ACQUISITION_PRIORITY.DP_PRIORITY_HIGH; break;
				case Priority.Normal: priority = DP_ACQUISITION_PRIORITY.DP_PRIORITY_NORMAL; break;
				case Priority.Low: priority = DP_ACQUISITION_PRIORITY.DP_PRIORITY_LOW; break;
				default: break;
			}

			// Try to create a acquistion
			try
			{
				// Notifications go to the message window as WM_USER_CAPTURE_MESSAGE, with the
				// notification code in WParam, which MessageReceived switches on.
				rc = DPFPCreateAcquisition( ( uint )priority, ref deviceID,
					( uint )DP_SAMPLE_TYPE.DP_SAMPLE_TYPE_IMAGE,
				_MessageEvents.WindowHandle, WM_USER_CAPTURE_MESSAGE, ref _Operation );
			}
			catch ( Exception e )
			{
				DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
						DPFP.DPFPCaptureResources.DPFPErrorMessage_FailedtoCreateAcquisition );
			}

			// Stop if there is no create....
			if ( rc != RC_OK )
			{
				DPFP.Error.ExceptionFactory.Throw( DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
					DPFP.DPFPCaptureResources.DPFPErrorMessage_FailedtoCreateAcquisition );
			}

			// A zero handle is rejected even when rc is RC_OK, because zero is the "no operation"
			// marker that StartCapture and StopCapture test.
			if ( _Operation == 0 )   // No create operation...
			{
				DPFP.Error.ExceptionFactory.Throw( DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
					DPFP.DPFPCaptureResources.DPFPErrorMessage_FailedtoCreateAcquisition );
			}

			try
			{
				rc = DPFPStartAcquisition( _Operation );
			}
			catch ( Exception e )
			{
				DPFPDestroyAcquisition( _Operation );
				DPFP.Error.ExceptionFactory.Throw( e, DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
					DPFP.DPFPCaptureResources.DPFPErrorMessage_FailedtoStartAcquisition );
			}

			// A refused start destroys the acquisition, so a later StartCapture creates a new one.
			if ( rc != RC_OK )
			{
				DPFPDestroyAcquisition( _Operation );
				_Operation = 0;
				DPFP.Error.ExceptionFactory.Throw( DPFP.Error.ErrorCodes.DPFPOBJ_E_GENERIC,
					DPFP.DPFPCaptureResources.DPFPErrorMessage_FailedtoStartAcquisition );
			}
		}

		/// <summary>
		/// Stop/abort the current capturing opeartion. No return value.
		/// </summary>
		public void StopCapture()
		{
			if ( _Operation != 0 )
			{
				// Stopped before it is destroyed. Calling StopCapture with no acquisition only
				// resets _Operation, so repeated calls do nothing more.
				DPFPStopAcquisition( _Operation );
				DPFPDestroyAcquisition( _Operation );
			}

			_Operation = 0;
		}

		/// <summary>
		/// Sets event handler. If Null then removes the old events handlers. No return value.
		/// </summary>
		public EventHandler EventHandler
		{
			set
			{
				// Null removes every subscriber, including those added from other handler objects.
				// A non-null value is added on top of existing ones, so assigning the same object
				// twice raises each event twice.
				if ( value == null )
				{
					/* clear previous events */
					OnComplete = null;
					OnFingerGone = null;
					OnFingerTouch = null;
					OnReaderConnect = null;
					OnReaderDisconnect = null;
					OnSampleQuality = null;

				}
				else
				{
					OnComplete += new _OnComplete( value.OnComplete );
					OnFingerGone += new _OnFingerGone( value.OnFingerGone );
					OnFingerTouch += new _OnFingerTouch( value.OnFingerTouch );
					OnReaderConnect += new _OnReaderConnect( value.OnReaderConnect );
					OnReaderDisconnect += new _OnReaderDisconnect( value.OnReaderDisconnect );
					OnSampleQuality += new _OnSampleQuality( value.OnSampleQuality );
				}
			}
		}

		/// <summary>
		/// Gets the serial number of the reader given on the constructor DPFP::Capture::Create.
		/// </summary>
		/// <value>Serial number of the device.</value>
		public string ReaderSerialNumber
		{
			get { return _DeviceID; }
		}

		/// <summary>
		/// Gets the priority of the capture
		/// </summary>
		/// <value>Priority of the capture.</value>
		public Priority Priority
		{
			get { return _CapturePriority; }
		}

		/// <summary>
		/// Copies size elements from unmanaged memory into a new array. size must be at least 1,
		/// since array[0] is read before the loop. iptr is advanced and comes back pointing at the
		/// last element, not the first.
		/// </summary>
		internal static void MarshalArray<T>( ref IntPtr iptr, int size, ref T[] array )
		{
			array = new T[size];
			array[0] = ( T )Marshal.PtrToStructure( iptr, typeof( T ) );
			for ( int i = 1; i < size; i++ )
			{
				// Each element is read at the previous address plus the size of the previous
				// element, so for bytes element i sits at base+i. With size 3 and base p the reads
				// are p, p+1 and p+2, and iptr is left pointing at p+2.
				IntPtr new_iptr = new IntPtr( iptr.ToInt64() + Marshal.SizeOf( array[i - 1] ) );
				array[i] = ( T )Marshal.PtrToStructure( new_iptr, typeof( T ) );
				iptr = new_iptr;
			}
		}
	}
}
