/*
 * Lists attached fingerprint readers through the native DPFPApi library as ReaderDescription
 * entries keyed and sorted by Guid. The constructor initializes the library and calls Refresh,
 * which clears the list, gets a buffer of device Guids, copies them out with MarshalArray and
 * frees the buffer. Three indexers look readers up by Guid, position or serial string and turn
 * lookup failures into library errors.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DPFP.Capture
{
    /// <summary>
    /// SortedList orders entries by key, so positions used by the integer indexer follow Guid sort
    /// order, not the order the library reported devices in.
    /// </summary>
    public sealed class ReadersCollection : SortedList<Guid, ReaderDescription>
    {
        [DllImport("DPFPApi.dll", CharSet = CharSet.Auto)]
        static extern int DPFPInit();

        [DllImport("DPFPApi.dll", CharSet = CharSet.Auto)]
        static extern void DPFPTerm();

        [DllImport("DPFPApi.dll", CharSet = CharSet.Auto)]
        static extern int DPFPEnumerateDevices(ref ulong puDevCount, ref IntPtr ppDevUID);

        [DllImport("DPFPApi.dll", CharSet = CharSet.Auto)]
        static extern void DPFPBufferFree(IntPtr ppDevUID);
        
        const int RC_OK					= 0;
        const int RC_ALREADY_INITIALIZED  = 1;
        const int RC_NO_INIT              = -1;
        const int RC_INVALIDPARAM		= -2;

        /// <summary>
        /// Reads size consecutive T structures, each Marshal.SizeOf bytes after the previous; for
        /// three 16-byte Guids at address p it reads p, p+16 and p+32. size must be at least 1
        /// because element 0 is read unconditionally, and iptr ends pointing at the last element.
        /// </summary>
        static void MarshalArray<T>(ref IntPtr iptr, ulong size, ref T[] array)
        {
            array = new T[size];
            array[0] = (T)Marshal.PtrToStructure(iptr, typeof(T));

            for (uint i = 1; i < size; ++i)
            {
                IntPtr InIptr = (IntPtr)(iptr.ToInt64() + Marshal.SizeOf(array[i - 1]));
                array[i] = (T)Marshal.PtrToStructure(InIptr, typeof(T));
                iptr = InIptr;
            }
        }

        public ReadersCollection()
        {
            // call init, ignore already inited error.
            int result = DPFPInit();
            // RC_ALREADY_INITIALIZED counts as success; any other result is reported with the
            // RC_NO_INIT code, not the native one.
            if ((result != RC_OK) && (result != RC_ALREADY_INITIALIZED))
            {
                DPFP.Error.ExceptionFactory.Throw((Error.ErrorCodes)RC_NO_INIT, DPFPCaptureResources.DPFPErrorMessage_FailedInit);
            }
            Refresh();
        }
       
        /// <summary>
        /// Balances the DPFPInit call made by the constructor.
        /// </summary>
        ~ReadersCollection()
        {
            DPFPTerm();
        }

        public void Refresh()
        {
            // Clearing first means a reader no longer reported drops out on each call.
            Clear();
            Guid[]  array = null;
            ulong   count = 0;
            IntPtr  ptrRef = new IntPtr();
            try
            {
                int result = DPFPEnumerateDevices(ref count, ref ptrRef);

                // On enumeration failure the library is terminated before the error is raised, and
                // the finalizer does not terminate it again.
                if (result != RC_OK)
                {
                    DPFPTerm();
                    GC.SuppressFinalize(this);
                    DPFP.Error.ExceptionFactory.Throw(DPFP.Error.ErrorCodes.INTERNAL_ERROR, DPFPCaptureResources.DPFPErrorMessage_FailedDeviceEnumeration);
                }

                if (count > 0)
                {
                    // MarshalArray advances the pointer it is given; ptrRef stays for DPFPBufferFree.
                    IntPtr cursor = ptrRef;
                    MarshalArray(ref cursor, count, ref array);
                    foreach (Guid guid in array)
                    {
                        // SortedList.Add throws on a duplicate Guid, and that exception lands in
                        // the catch below.
                        this.Add(guid, new ReaderDescription(guid));
                    }
                }

                if (ptrRef != IntPtr.Zero)
                {
                    DPFPBufferFree(ptrRef);
                }
            }
            catch (System.Exception ex)
            {
                // Exceptions raised inside the try block are rethrown through the factory as
                // INTERNAL_ERROR with the enumeration message.
                DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.INTERNAL_ERROR, DPFPCaptureResources.DPFPErrorMessage_FailedDeviceEnumeration);
            }
        }

        /// <summary>
        /// Hides the SortedList indexer so a Guid missing from the collection, which the base
        /// reports with KeyNotFoundException, surfaces as DEVICE_ABORT.
        /// </summary>
        new public ReaderDescription this[Guid ReaderSerialNumber]
        {
            get
            {
                try
                {
                    return base[ReaderSerialNumber];
                }
                catch (System.Exception ex)
                {
                    DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.DEVICE_ABORT, DPFPCaptureResources.DPFPErrorMessage_UnknownDevice);
                }
                return null;
            }
        }

        public ReaderDescription this[int Index]
        {
            get
            {
                try
                {
                    // Index is a position in Guid order; anything outside 0 to Count-1 becomes
                    // INVALID_PARAMETER.
                    return this.Values[Index];
                }
                catch (System.Exception ex)
                {
                    DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.INVALID_PARAMETER, DPFPCaptureResources.DPFPErrorMessage_InvalidReaderIndex);
                }
                return null;
            }
        }

        public ReaderDescription this[string ReaderSerialNumber]
        {
            get
            {
                Guid SerialNumber = Guid.Empty;
                try
                {
                    // Accepts any format the Guid constructor parses, including the string from
                    // ReaderDescription.SerialNumber; a null or malformed string becomes
                    // INVALID_PARAMETER.
                    SerialNumber = new Guid(ReaderSerialNumber);
                }
                catch (System.Exception ex) 
                {
                    DPFP.Error.ExceptionFactory.Throw(ex, DPFP.Error.ErrorCodes.INVALID_PARAMETER, DPFPCaptureResources.DPFPErrorMessage_InvalidReaderIndex);
                }
                // A well-formed serial matching no reader goes through the Guid indexer and
                // becomes DEVICE_ABORT.
                return this[SerialNumber];
            }
        }
    }
}
