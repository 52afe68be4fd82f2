/*
 * Routes HLLAPI calls to a managed function table instead of an unmanaged library. Two entry
 * points, WinHLLAPI and hllapi, and a set of WD_ helpers all end in the private dispatcher
 * hllapi_entry. Each helper fills in three words (a function code, a length and a position/return
 * word), dispatches, and returns the final position/return word. Some helpers also store the
 * returned length word at a caller pointer. The dispatcher copies the caller's unmanaged buffer
 * into a byte array, calls the matching method on one static Functions instance, and copies the
 * array back for functions that produce output. WD_SetSessionParameters, WD_QuerySessions,
 * WD_Convert, WD_GetKey and WD_Pause never dispatch.
 */
using System;
using System.Runtime.InteropServices;
using Flex.Hllapi;

namespace Flex.HllapiC
{
    public static class HllapiCPP
    {
        //Here we'll  add hllapi function to work with the hllapi.dll managed
        //dll , rather than the hllapi.dll unmanaged library.
        
        public static void WinHLLAPI(ref ushort HllFunc, IntPtr HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            // All four words go by reference, so any change the dispatcher makes to the length or
            // return word reaches the caller; the data pointer is read or written according to the
            // function code.
            hllapi_entry(ref HllFunc,  HllDataStr, ref HllDataLen, ref PsPosRetCode);
        }
        
        /// <summary>
        /// Identical to WinHLLAPI; either name can be used.
        /// </summary>
        public static void hllapi(ref ushort HllFunc, IntPtr HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            hllapi_entry(ref HllFunc,  HllDataStr, ref HllDataLen, ref PsPosRetCode);
        }
        
        public static ushort WD_ConnectPS (ushort hInstance, IntPtr pStr)
        {
            // hInstance is not read here or by any other WD_ helper in this class.
            ushort Func = (ushort)FunctionCode.CONNECTPS;
            // A length of 1 makes the dispatcher copy only the first byte at pStr into the
            // function table.
            ushort Len = 1;
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            // Result starts at 0 and holds whatever return code func1 leaves in the
            // position/return word.
            return Result;
        }
        
        public static ushort WD_DisconnectPS (ushort hInstance)
        {
            ushort Func = (ushort)FunctionCode.DISCONNECTPS;
            ushort Len = 0;
            ushort Result = 0;
            // A null pointer is accepted because the DISCONNECTPS case never reads or writes the
            // buffer.
            hllapi_entry(ref Func, IntPtr.Zero, ref Len, ref Result);
            return Result;
        }
        
        public static ushort WD_SendKey (ushort hInstance, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.SENDKEY;
            // The length is the ANSI string at pStr up to its terminator, so the dispatcher copies
            // the characters without the terminator; for example a two-character key string gives
            // Len 2 and two bytes copied.
            ushort Len = (ushort)( Marshal.PtrToStringAnsi(pStr).Length );
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        public static ushort WD_Wait (ushort hInstance)
        {
            ushort Func = (ushort)FunctionCode.WAIT;
            // With Len 0 the WAIT case allocates an empty array and copies nothing in or out.
            ushort Len = 0;
            ushort Result = 0;
            hllapi_entry(ref Func, IntPtr.Zero, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_CopyPS (ushort hInstance, IntPtr pStr, ushort nLen)
        {
            ushort Func = (ushort)FunctionCode.COPYPS;
            // nLen is the size of the caller's buffer; when it is 0 the dispatcher substitutes
            // 7129 and writes 7129 bytes to pStr, so the buffer must be at least that large.
            ushort Len = nLen;
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_SearchPS (ushort hInstance, IntPtr pLoc, ushort nPos, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.SEARCHPS;
            ushort Len = (ushort)( Marshal.PtrToStringAnsi(pStr).Length );            
            // The position/return word carries nPos into the search and comes back as the return
            // code.
            ushort Result = nPos;
            hllapi_entry(ref Func,  pStr, ref Len , ref Result);
            // The length word after the call, not the return code, is what gets stored at pLoc as
            // a 16-bit value.
            Marshal.WriteInt16(pLoc, (Int16)Len);
            return Result;
        }
        
        
        public static ushort WD_QueryCursorLocation (ushort hInstance, IntPtr pLoc)
        {
            ushort Func = (ushort)FunctionCode.QUERYCURSORLOC;
            ushort Len = 0;
            ushort Result = 0;
            // No buffer is passed; the location comes back only through the length word, which is
            // then written to pLoc.
            hllapi_entry(ref Func,  IntPtr.Zero, ref Len, ref Result);
            Marshal.WriteInt16(pLoc, (Int16)Len);
            return Result;
        }
        
        
        public static ushort WD_CopyOIA (ushort hInstance, IntPtr pStr, ushort nLen)
        {
            ushort Func = (ushort)FunctionCode.COPYOIA;
            // When nLen is 0 the dispatcher uses 103 and writes 103 bytes to pStr.
            ushort Len = nLen;
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_CopyPSToString (ushort hInstance, ushort nPos, IntPtr pStr, ushort nLen)
        {
            ushort Func = (ushort)FunctionCode.COPYPSTOSTR;
            ushort Len = nLen;
            // COPYPSTOSTR copies nLen bytes from pStr before the call and nLen bytes back after
            // it, so pStr must hold at least nLen bytes; nPos is passed as the starting position.
            ushort Result = nPos;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_SetSessionParameters (ushort hInstance, IntPtr pStr)
        {
            // Returns WHLLNOTAVAILABLE without calling the dispatcher; WD_QuerySessions,
            // WD_Convert, WD_GetKey and WD_Pause do the same.
            return RETURNCODE.WHLLNOTAVAILABLE;
        }
        
        public static ushort WD_QuerySessions (ushort hInstance, IntPtr pCount, IntPtr pStr)
        {
             // Neither pCount nor pStr is written.
             return RETURNCODE.WHLLNOTAVAILABLE;
        }

        
        public static ushort WD_StartHostNotification (ushort hInstance, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.STARTHOSTNOTIFICATION;
            // An empty string gives Len 0, which the dispatcher raises to 256; it then copies 256
            // bytes in from pStr and 256 bytes back, so pStr must be that large in this case.
            ushort Len = (ushort)( Marshal.PtrToStringAnsi(pStr).Length );            
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_QueryHostUpdate (ushort hInstance, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.QUERYHOSTUPDATE;
            // With a non-null pStr one byte is read; with a null pStr the dispatcher skips the
            // copy and passes a null array to func24.
            ushort Len = 1;
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_StopHostNotification (ushort hInstance, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.STOPHOSTNOTIFICATION;
            // The same null-pointer handling as QUERYHOSTUPDATE applies, with func25 receiving the
            // array.
            ushort Len = 1;
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_SearchField (ushort hInstance, IntPtr pLoc, ushort nPos, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.SEARCHFIELD;
            ushort Len = (ushort)( Marshal.PtrToStringAnsi(pStr).Length );
            // nPos goes in through the position word. As in WD_SearchPS, the length word after the
            // call is what lands at pLoc.
            ushort Result = nPos;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            Marshal.WriteInt16(pLoc, (Int16)Len);
            return Result;
        }
        
        
        public static ushort WD_FindFieldPosition (ushort hInstance, IntPtr pLoc, ushort nPos, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.FINDFIELDPOSITION;
            // Len 2 makes the dispatcher read exactly two bytes from pStr.
            ushort Len = 2;
            ushort Result = nPos;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            // The position reported by the function table comes back in the length word, which is
            // stored at pLoc.
            Marshal.WriteInt16(pLoc, (Int16)Len);

            return Result;
        }
        
        
        public static ushort WD_FindFieldLength (ushort hInstance, IntPtr pLen, ushort nPos, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.FINDFIELDLENGTH;
            // Two bytes are read from pStr, and the field length returned in the length word is
            // stored at pLen.
            ushort Len = 2;
            ushort Result = nPos;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            Marshal.WriteInt16(pLen, (Int16)Len);
            return Result;
        }
        
        
        public static ushort WD_CopyStringToField (ushort hInstance, ushort nPos, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.COPYSTRINGTOFIELD;
            // The string is copied in only; nothing is written back to pStr.
            ushort Len = (ushort)( Marshal.PtrToStringAnsi(pStr).Length );
            ushort Result = nPos;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_CopyFieldToString (ushort hInstance, ushort nPos, IntPtr pStr, ushort nLen)
        {
            ushort Func = (ushort)FunctionCode.COPYFIELDTOSTRING;
            ushort Len = nLen;
            // COPYFIELDTOSTRING copies nLen bytes in and nLen bytes back, so pStr must hold nLen
            // bytes; nPos travels in the position word.
            ushort Result = nPos;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_SetCursor (ushort hInstance, ushort nPos)
        {
            ushort Func = (ushort)FunctionCode.SETCURSOR;
            ushort Len = 0;
            // The cursor position travels in the position/return word, and no buffer is involved.
            ushort Result = nPos;
            hllapi_entry(ref Func, IntPtr.Zero, ref Len , ref Result);
            return Result;
        }
        
        
        public static ushort WD_SendFile (ushort hInstance, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.SENDFILE;
            // The parameter string is copied in only, with its length taken up to the terminator.
            ushort Len = (ushort)( Marshal.PtrToStringAnsi(pStr).Length );
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_ReceiveFile (ushort hInstance, IntPtr pStr)
        {
            ushort Func = (ushort)FunctionCode.RECEIVEFILE;
            // The same input-only copy as WD_SendFile, dispatched to RECEIVEFILE.
            ushort Len = (ushort)( Marshal.PtrToStringAnsi(pStr).Length );
            ushort Result = 0;
            hllapi_entry(ref Func, pStr, ref Len, ref Result);
            return Result;
        }
        
        
        public static ushort WD_Convert (ushort hInstance, ushort nType, IntPtr pCount, IntPtr pStr)
        {
            // pCount and pStr are not touched.
            return RETURNCODE.WHLLNOTAVAILABLE;
        }
        
        
        public static ushort WD_GetKey (ushort hInstance, IntPtr pStr)
        {
             return RETURNCODE.WHLLNOTAVAILABLE;
       }
        
        
        public static ushort WD_Pause (ushort hInstance, ushort nTime)
        {
            return RETURNCODE.WHLLNOTAVAILABLE;
        }

        /// <summary>
        /// One instance is shared by the two entry points and every WD_ helper, so any state it
        /// keeps persists from call to call.
        /// </summary>
        static Functions m_funcs = new Functions();

        private static void hllapi_entry(ref ushort HllFunc , IntPtr HllDataStr, 
                                         ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            // nLength is a local copy used to size the array and the copies; where a case
            // substitutes a default it sets HllDataLen as well, so the function table sees the
            // same size.
            int nLength = HllDataLen;

            // bArray stays null for cases that pass no buffer (DISCONNECTPS, QUERYCURSORLOC,
            // RESERVE, RELEASE, QUERYFIELDATTRIBUTE, PAUSE, RESETSYSTEM, SETCURSOR), so those
            // methods receive null.
            byte[] bArray = null;
            // Each case follows one of three patterns: copy in before the call (input), copy out
            // after it (output), or both (in/out).
            switch ((Flex.Hllapi.FunctionCode)HllFunc) {
                case FunctionCode.CONNECTPS:
                    // A zero length is raised to 1 so that the single connection byte is still
                    // copied.
                    if (nLength == 0) nLength = HllDataLen = 1;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func1(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.DISCONNECTPS:                    
                    m_funcs.func2(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.SENDKEY:
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func3(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.WAIT: 
                    // WAIT receives a zeroed array of the caller's length, and nothing is copied
                    // either way.
                    bArray = new byte[nLength];
                    m_funcs.func4(ref HllFunc,  bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.COPYPS: 
                    // COPYPS is output-only, so nothing is read from the caller before the call.
                    if (nLength == 0) nLength = HllDataLen = 7129;
                    bArray = new byte[nLength];
                    m_funcs.func5(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode );
                    // The copy back uses nLength as it was before the call, whatever func5 does to
                    // HllDataLen, so the caller's buffer must hold that many bytes.
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    return;
                case FunctionCode.SEARCHPS: 
                    // Input-only; results come back only through HllDataLen and PsPosRetCode.
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func6(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode );
                    return;
                case FunctionCode.QUERYCURSORLOC: 
                    m_funcs.func7(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.COPYPSTOSTR:
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func8(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    return;
                case FunctionCode.SETSESSIONPARAMETERS:
                    // Only WinHLLAPI and hllapi reach this case, because WD_SetSessionParameters
                    // returns without dispatching.
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func9(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.QUERYSESSIONS: 
                    // Output-only with a default size of 312 bytes when the caller passes 0.
                    if (nLength == 0) nLength = HllDataLen = 312;
                    bArray = new byte[nLength];
                    m_funcs.func10(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    return;
                case FunctionCode.RESERVE: 
                    m_funcs.func11(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.RELEASE: 
                    m_funcs.func12(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.COPYOIA: 
                    // Output-only with a default size of 103 bytes.
                    if (nLength == 0) nLength = HllDataLen = 103;
                    bArray = new byte[nLength];
                    m_funcs.func13(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    return;
                case FunctionCode.QUERYFIELDATTRIBUTE: 
                    m_funcs.func14(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.COPYSTRTOPS: 
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func15(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.PAUSE: 
                    m_funcs.func18(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.QUERYSYSTEM: 
                    // QUERYSYSTEM accepts a null pointer. Both copies are skipped, but func20
                    // still gets a zeroed 35-byte array when the length was 0.
                    if (nLength == 0) nLength = HllDataLen = 35;
                    bArray = new byte[nLength];
                    
                    if (HllDataStr != IntPtr.Zero) {
                        Marshal.Copy(HllDataStr, bArray, 0, nLength);
                    }
                        
                    m_funcs.func20(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    if (HllDataStr != IntPtr.Zero) {
                        Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    }

                    return;
                case FunctionCode.RESETSYSTEM: 
                    m_funcs.func21(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.QUERYSESSIONSTATUS: 
                    // In/out with a default size of 18 bytes.
                    if (nLength == 0) nLength = HllDataLen = 18;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func22(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    return;
                case FunctionCode.STARTHOSTNOTIFICATION: 
                    // In/out with a default size of 256 bytes.
                    if (nLength == 0) nLength = HllDataLen = 256;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func23(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    return;
                case FunctionCode.QUERYHOSTUPDATE: 
                    // With a non-null pointer at least one byte is copied in; nothing is copied
                    // back in either case.
                    if (!(HllDataStr.Equals(IntPtr.Zero))){
                        if (nLength == 0) nLength = HllDataLen = 1;
                        bArray = new byte[nLength];
                        Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    }
                    m_funcs.func24(ref HllFunc,bArray, ref HllDataLen, ref PsPosRetCode);

                    return;
                case FunctionCode.STOPHOSTNOTIFICATION: 
                    if (!(HllDataStr.Equals(IntPtr.Zero))){
                        if (nLength == 0) nLength = HllDataLen = 1;
                        bArray = new byte[nLength];
                        Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    }
                    m_funcs.func25(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);

                    return;
                case FunctionCode.SEARCHFIELD: 
                    // Input-only; a zero length allocates an empty array and copies nothing.
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func30(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.FINDFIELDPOSITION: 
                    // A zero length is raised to 2, the size used by WD_FindFieldPosition.
                    if (nLength == 0) nLength = HllDataLen = 2;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func31(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.FINDFIELDLENGTH: 
                    // The same two-byte default as FINDFIELDPOSITION.
                    if (nLength == 0) nLength = HllDataLen = 2;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func32(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.COPYSTRINGTOFIELD: 
                    // Input-only; nothing is written back to the caller.
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func33(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);

                    return;
                case FunctionCode.COPYFIELDTOSTRING:
                    // In/out with no default, so a zero length copies nothing either way.
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func34(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );

                    return;
                case FunctionCode.SETCURSOR: 
                    m_funcs.func40(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.CONVERT: 
                    // CONVERT always reads exactly 2 bytes, whatever HllDataLen says, and leaves
                    // HllDataLen unchanged; only the entry points reach it, because WD_Convert
                    // does not dispatch.
                    nLength = 2;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func99(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.CONNECTWINDOWSERVICES: 
                    // A zero length is raised to 1 before the copy.
                    if (nLength == 0) nLength = HllDataLen = 1;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func101(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.DISCONNECTWINDOWSERVICES: 
                    // The same one-byte default as CONNECTWINDOWSERVICES.
                    if (nLength == 0) nLength = HllDataLen = 1;
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func102(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    return;
                case FunctionCode.WINDOWSTATUS: 
                    // In/out with no default, so a zero length passes an empty array and copies
                    // nothing.
                    bArray = new byte[nLength];
                    Marshal.Copy(HllDataStr, bArray , 0, nLength );
                    m_funcs.func104(ref HllFunc, bArray, ref HllDataLen, ref PsPosRetCode);
                    Marshal.Copy(bArray, 0, HllDataStr, nLength );
                    return;
                default:
                    // Any function code without a case returns WHLLNOTSUPPORTED and touches no
                    // buffer.
                    PsPosRetCode = RETURNCODE.WHLLNOTSUPPORTED;
                    return;
            }
        }
    }
}
