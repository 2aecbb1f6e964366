using System;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;

namespace DPFP.Capture
{
	/// <summary>
	/// Provides methods that convert samples into several data types: 
	/// ANSI 381, RAW and Bitmap data.
	/// </summary>
	public class SampleConversion
	{
        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto)]
        internal static extern int FX_init();

        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto)]
        internal static extern int FX_terminate();

        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto)]
        static extern int FX_createContext(ref IntPtr fxContext);

        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto)]
        static extern int FX_closeContext(IntPtr fxContext);

        [DllImport("dpHFtrEx.dll", CharSet = CharSet.Auto)]
        static extern int FX_getDisplayImage(IntPtr fxContext, IntPtr pImage, ref FT_IMAGE_SIZE pImageSize, int imageRotation, int numIntensityLevels, IntPtr pImageBuffer);

        [DllImport("DPFPApi.dll", CharSet = CharSet.Auto)]
        internal static extern int DPFPInit();

        [DllImport("DPFPApi.dll", CharSet = CharSet.Auto)]
        internal static extern void DPFPTerm();

		[DllImport("DPFPApi.dll", CharSet = CharSet.Auto)]
        internal static extern int DPFPConvertSampleToANSI([In][MarshalAs(UnmanagedType.LPStruct)]DATA_BLOB pSample, 
													[In, Out][MarshalAs(UnmanagedType.LPStruct)]DATA_BLOB pANSI);
        
        /// <summary>
        /// Native return codes: 0 is success and negative values are errors.
        /// </summary>
        private const int RC_OK                     =  0;
        private const int RC_ALREADY_INITIALIZED    =  1;
        private const int RC_NO_INIT                = -1;
        private const int RC_INVALIDPARAM           = -2;
        private const int RC_NOTIMPLEMENTED         = -3;
        private const int RC_IO                     = -4;
        private const int RC_NOMEMORY               = -7;
        private const int RC_INTERNAL               = -8;
        private const int RC_BADINISETTING          = -9;
        private const int RC_UNKNOWNDEVICE          = -10;
        private const int RC_INVALIDBUFFER          = -11;
        private const int RC_FEATLENTOOSHORT        = -16;
        private const int RC_INVALIDCONTEXT         = -17;
        private const int RC_INVALIDFTRSTYPE        = -29;
        private const int RC_FTRSINVALID            = -32;
        private const int RC_UNKNOWNEXCEPT          = -33;

        /// <summary>
        /// Handle filled by FX_createContext in the constructor and closed in the finalizer.
        /// </summary>
        private IntPtr _fxContext;

		
        internal struct FD_IMAGE_FORMAT_VERSION
        {
            public uint uMajor;
            public uint uMinor;
            public uint uBuild;
        } ;

        internal struct FD_IMAGE_FORMAT
        {
            public uint uDataType; // The data type of the image format data. Must be FD_IMAGE_FORMAT_TYPE
            public uint uImageType; // The type of image.
            // Width - in pixels, integer greater than 0
            // Height - in pixels, integer greater than 0
            public int iWidth;
            public int iHeight;

            // XDPI - logical image resolution, or zero if unknown
            // YDPI - logical image resolution, or zero if unknown
            public int iXdpi;
            public int iYdpi;

            // Bits per pixel, or zero if unknown
            public uint uBPP;

            // Identifies the strip padding each horizontal line of the image has, 
            // otherwise FD_IMAGE_PAD_NONE.
            public uint uPadding;

            // Significant bits per pixel, or zero if unknown
            public uint uSignificantBpp;
            // Polarity of grayscale images.  Ignored for FD_IMAGE_BI_LEVEL BMP images.
            public uint uPolarity;

            // RGBColorRepresentation of COLOR images.  Ignored for non-COLOR images.
            public uint uRGBcolorRepresentation;

            // Identifies the image format's planecount.  field to enable forward-
            // compat with TWAIN 
            public uint uPlanes;
        } ;

        internal struct FD_IMAGE_HEADER
        {
            public FD_IMAGE_FORMAT_VERSION version;  // version information about this format
            public FD_IMAGE_FORMAT ImageFormat; // the image data format header
        } ;

        internal struct FD_DATA_HEADER
        {
            // Value indicating the type of biometric data represented by this structure.
            public uint uDataType;  // CD_BIOMETRIC

            // The unique identifier of the acquisition device that captured this data.
            public ulong DeviceId;

            // The type of biometric this data is from.
            public ulong DeviceType;

            // Percent of data acquisition completed on scale 0 - 100
            public Int32 iDataAcqProgress;
            // Variable length custom data may follow depending on what DeviceType is.
        } ;

        internal struct FD_IMAGE
        {
            public uint uSize;                    // The size, in bytes, of the entire structure.
            public FD_DATA_HEADER DataHeader;     // required, describes the data
            public uint uOffsetToImage;           // offset to the FD_IMAGE_HEADER
            public FD_IMAGE_HEADER Header;         // required, describes the image format
            public uint uExtensionSize;           // The size, in bytes, of any       extended image information
            // Variable length image data follows if data has been captured.
            // Variable length data extension may follow to describe extensions
        } ;

        internal struct FT_IMAGE_SIZE
        {
            public int width;
            public int height;
        } ;

        /// <summary>
		/// Initializes an instance of the SampleConversion class.
		/// </summary>
		public SampleConversion()
		{
            _fxContext = new IntPtr();

            // call init, ignore already inited error.
            int result = DPFPInit();
            if ((result != RC_OK) && (result != RC_ALREADY_INITIALIZED))
            {
                GC.SuppressFinalize(this);
                DPFP.Error.ExceptionFactory.Throw((Error.ErrorCodes)RC_NO_INIT, DPFPCaptureResources.DPFPErrorMessage_FailedInit);
            }

            // FX_init must return exactly RC_OK. Unlike DPFPInit, an already-initialized result is
            // not accepted here.
            result = FX_init();
            if (result != RC_OK)
            {
                DPFPTerm();
                GC.SuppressFinalize(this);
                DPFP.Error.ExceptionFactory.Throw((Error.ErrorCodes)RC_NO_INIT, DPFPCaptureResources.DPFPErrorMessage_FailedInit);
            }
            // The context is created only after FX_init. If creation fails, FX_terminate undoes
            // FX_init before the error is raised. Each failure undoes DPFPInit too and keeps the
            // finalizer from running.
            result = FX_createContext(ref _fxContext);
            if (result != RC_OK)
            {
                FX_terminate();                
                DPFPTerm();
                GC.SuppressFinalize(this);
                DPFP.Error.ExceptionFactory.Throw((Error.ErrorCodes)RC_INVALIDCONTEXT, DPFPCaptureResources.DPFPErrorMessage_FailedInit);
            }
		}
        
        /// <summary>
        /// Releases the DPFP library first, then the context, and then the FX library.
        /// </summary>
        ~SampleConversion ()
        {
            DPFPTerm ();
            FX_closeContext(_fxContext);
            FX_terminate(); 
        }


		/// <summary>
		/// Converts a sample into binary content in ANSI 381 format that can be stored
		/// into template or verification templates.
		/// </summary>
		/// <param name="Sample">Sample containing fingerprint data</param>
		/// <param name="ANSI">ANSI 381-compliant fingerprint image data</param>
		/// <returns>ANSI 381-compliant fingerprint image data</returns>
		public byte[] ConvertToANSI381(DPFP.Sample Sample, ref Byte[] ANSI)
		{
			if(Sample == null)
				DPFP.Error.ExceptionFactory.Throw(DPFP.Error.ErrorCodes.INVALID_PARAMETER, DPFP.Error.ErrorCodes.INVALID_PARAMETER.ToString());

            if (Sample.Size == 0 || Sample.Bytes == null)
                DPFP.Error.ExceptionFactory.Throw(DPFP.Error.ErrorCodes.INVALID_PARAMETER, DPFP.Error.ErrorCodes.INVALID_PARAMETER.ToString());



			int result = 0;

            // see how much memory we need to allocate to store the incoming Sample
            DATA_BLOB Raw = new DATA_BLOB();
            DATA_BLOB Ansi = new DATA_BLOB();
			
            try
            {
				// The native converter reads from unmanaged memory, so the sample bytes are copied
				// into an HGlobal block of Sample.Size bytes.
				Raw.cbData = Sample.Size;
                Raw.pbData = Marshal.AllocHGlobal(Raw.cbData);
                Marshal.Copy(Sample.Bytes,0,Raw.pbData, Raw.cbData);
            }
            catch(System.Exception ex)
            {
                DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.INTERNAL_ERROR, DPFPCaptureResources.DPFPErrorMessage_FailedtoExportToAnsi);
            }
			
            try
            {
                // Ansi starts empty. The library fills in its cbData and pbData.
                result = DPFPConvertSampleToANSI(Raw,Ansi);
            }
			catch(System.Exception ex)
            {
                Marshal.FreeHGlobal(Raw.pbData);
                DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.INTERNAL_ERROR, DPFPCaptureResources.DPFPErrorMessage_FailedtoExportToAnsi);
            }
			
            // Success needs RC_OK and also a non-empty buffer with a non-null pointer. Anything
            // else goes to the error branch.
            if ((result == RC_OK) && (Ansi.cbData > 0) && (Ansi.pbData != IntPtr.Zero))
            {
                try
                {
					// ANSI is replaced with a new array. The return value is that same array.
					ANSI = new Byte[Ansi.cbData];
                    Marshal.Copy(Ansi.pbData,ANSI,0,Ansi.cbData);
                }
				catch(System.Exception ex)
                {
                    Marshal.FreeHGlobal(Raw.pbData);
                    DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.INTERNAL_ERROR, DPFPCaptureResources.DPFPErrorMessage_FailedtoExportToAnsi);
                }
			}

			else
            {
                Marshal.FreeHGlobal(Raw.pbData);
                DPFP.Error.ExceptionFactory.Throw(DPFP.Error.ErrorCodes.INTERNAL_ERROR, DPFPCaptureResources.DPFPErrorMessage_FailedtoExportToAnsi);
			}

			// Each error branch frees Raw.pbData itself before calling Throw.
			Marshal.FreeHGlobal(Raw.pbData);
			return ANSI;
		}



		/// <summary>
		/// Converts a sample into a 32-bit bitmap image.
		/// </summary>
		/// <param name="Sample">Sample containing image-based fingerprint data</param>
		/// <param name="Bitmap">32 bpp image</param>
		/// <returns>32 bpp image</returns>
		public Bitmap ConvertToPicture(DPFP.Sample Sample, ref Bitmap Bitmap)
		{

            if (Sample == null)
                DPFP.Error.ExceptionFactory.Throw(DPFP.Error.ErrorCodes.INVALID_PARAMETER, DPFP.Error.ErrorCodes.INVALID_PARAMETER.ToString());

            if (Sample.Size == 0 || Sample.Bytes == null)
                DPFP.Error.ExceptionFactory.Throw(DPFP.Error.ErrorCodes.INVALID_PARAMETER, DPFP.Error.ErrorCodes.INVALID_PARAMETER.ToString());


			int result = 0;
			FT_IMAGE_SIZE image_size = new FT_IMAGE_SIZE();
            Int32 iNumBytes = 0;
            IntPtr iptr = Marshal.AllocHGlobal(Sample.Size);
            Marshal.Copy(Sample.Bytes, 0, iptr, Sample.Size);

            IntPtr iptrOutput = IntPtr.Zero;

            try
            {
                // The sample starts with an FD_IMAGE header. Pixel data runs from uOffsetToImage
                // up to uSize, one byte per pixel. For example, uSize 120000 and offset 100 give
                // iNumBytes 119900.
                FD_IMAGE Image = (FD_IMAGE)Marshal.PtrToStructure(iptr, typeof(FD_IMAGE));
                Int32 offset = (Int32)Image.uOffsetToImage;
                iNumBytes = ((Int32)Image.uSize - offset);
                image_size.width = Image.Header.ImageFormat.iWidth;
                image_size.height = Image.Header.ImageFormat.iHeight;
                iptrOutput = Marshal.AllocHGlobal(iNumBytes);
                Marshal.Copy(Sample.Bytes, offset, iptrOutput, iNumBytes);
            }
            catch(System.Exception ex)
            {
                Marshal.FreeHGlobal(iptr);
                if (iptrOutput != IntPtr.Zero)
                {
                    Marshal.FreeHGlobal(iptrOutput);
                }
                DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.INTERNAL_ERROR, DPFPCaptureResources.DPFPErrorMessage_FailedtoGetImage);
            }

            // result is never assigned after its initial 0, so this block always runs once the
            // header parse has succeeded.
            if (result == RC_OK)
			{
				Bitmap bmpOut = new Bitmap(image_size.width,image_size.height,PixelFormat.Format32bppArgb); 
            byte[] bytesIn = new byte[iNumBytes];
		    Marshal.Copy(iptrOutput, bytesIn, 0, iNumBytes);
            byte[] bytesOut = new byte[iNumBytes * 4];
            int i;
				// Expands each gray byte into four bytes: blue, green and red take the same value
				// and alpha is 255. The 119900 input bytes from the example become 479600.
				for(i =0; i < iNumBytes * 4; i += 4)
				{
					bytesOut[i + 3] = 255;
					bytesOut[i] = bytesOut[i + 1] = bytesOut[i + 2] = bytesIn[i >> 2];
				}
				
				Rectangle r = new Rectangle(0, 0, bmpOut.Width,bmpOut.Height);
				// Create a BitmapData and Lock all pixels to be written 
                System.Drawing.Imaging.BitmapData bitmapData = bmpOut.LockBits(r, ImageLockMode.ReadWrite,bmpOut.PixelFormat);

    			// Copy the pixel data into bitmap
    			// One block copy fits because a 32bpp row is width * 4 bytes, so rows need no
    			// padding between them. Bytes past width * height pixels, such as extension data,
    			// are left out.
    			Marshal.Copy(bytesOut, 0, bitmapData.Scan0, Math.Min(iNumBytes, bmpOut.Width * bmpOut.Height) * 4);
    			    
				// Unlock the pixels
				bmpOut.UnlockBits(bitmapData);
				Size bmpSize;
				// A supplied bitmap sets the output size, and the converted image is scaled to it.
				// The old bitmap is disposed and the ref parameter then points at a new one.
				if (Bitmap != null)
				{
					bmpSize = Bitmap.Size;
					Bitmap.Dispose();
				}
				else
				{
					bmpSize = new Size (bmpOut.Width, bmpOut.Height);
				}
				Bitmap = new Bitmap(bmpOut, bmpSize);
				// The image is turned 180 degrees before it is returned.
				Bitmap.RotateFlip(System.Drawing.RotateFlipType.Rotate180FlipNone);
				// Release image resources
				bmpOut.Dispose();
			}

			Marshal.FreeHGlobal(iptr);
			Marshal.FreeHGlobal(iptrOutput);
			return Bitmap;
		}
	}
}
