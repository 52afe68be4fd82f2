using System;

namespace Flex.Hllapi
{
    /// <summary>
    /// HLLAPI Function  Request Codes
    /// </summary>
    public enum FunctionCode : ushort
    {
        /// <summary>
        /// Values match FUNCTIONCODE one for one. Change both together, or callers using the enum
        /// and callers using the constants will send different codes for the same name.
        /// </summary>
        OEMFUNCTION = 0,
        CONNECTPS = 1,
        DISCONNECTPS = 2,
        SENDKEY = 3,
        WAIT = 4,
        COPYPS = 5,
        SEARCHPS = 6,
        QUERYCURSORLOC = 7,
        COPYPSTOSTR = 8,
        SETSESSIONPARAMETERS = 9,
        QUERYSESSIONS = 10,
        RESERVE = 11,
        RELEASE = 12,
        COPYOIA = 13,
        QUERYFIELDATTRIBUTE = 14,
        COPYSTRTOPS = 15,
        /// <summary>
        /// The numbering has gaps, for example 16, 19 and 26 to 29. A cast from an unlisted number
        /// still gives a FunctionCode, so Enum.IsDefined is needed to reject values that are not
        /// named here.
        /// </summary>
        STORAGEMGR = 17,
        PAUSE = 18,
        QUERYSYSTEM = 20,
        RESETSYSTEM = 21,
        QUERYSESSIONSTATUS = 22,
        STARTHOSTNOTIFICATION = 23,
        QUERYHOSTUPDATE = 24,
        STOPHOSTNOTIFICATION = 25,
        SEARCHFIELD = 30,
        FINDFIELDPOSITION = 31,
        FINDFIELDLENGTH = 32,
        COPYSTRINGTOFIELD = 33,
        COPYFIELDTOSTRING = 34,
        SETCURSOR = 40,
        STARTCLOSEINTERCEPT = 41,
        QUERYCLOSEINTERCEPT = 42,
        STOPCLOSEINTERCEPT = 43,
        STARTKSINTERCEPT = 50,
        GETKEY = 51,
        POSTINTERCEPTSTATUS = 52,
        STOPKSINTERCEPT = 53,
        LOCKWINDOWSERVICES = 61,
        SENDFILE = 90,
        RECEIVEFILE = 91,
        CONVERT = 99,
        CONNECTWINDOWSERVICES = 101,
        DISCONNECTWINDOWSERVICES = 102,
        QUERYWINDOWCOORDINATES = 103,
        WINDOWSTATUS = 104,
        CHANGEPSNAME = 106,
        CONNECTSTRFLDS = 120,
        DISCONSTRFLDS = 121,
        QUERYCOMMBUFSIZ = 122,
        ALLOCCOMMBUFF = 123,
        FREECOMMBUFF = 124,
        GETREQUESTCOMP = 125,
        READSTRFLDS = 126,
        WRITESTRFLDS = 127
    }
    /// <summary>
    /// HLLAPI Function  Request Codes static
    /// </summary>
    public static class FUNCTIONCODE
    {
        /// <summary>
        /// Constant twin of FunctionCode, for places that need a plain ushort or a compile-time
        /// constant such as a case label. Each value must stay equal to its enum member.
        /// </summary>
        public const ushort OEMFUNCTION = 0;
        public const ushort CONNECTPS = 1;
        public const ushort DISCONNECTPS = 2;
        public const ushort SENDKEY = 3;
        public const ushort WAIT = 4;
        public const ushort COPYPS = 5;
        public const ushort SEARCHPS = 6;
        public const ushort QUERYCURSORLOC = 7;
        public const ushort COPYPSTOSTR = 8;
        public const ushort SETSESSIONPARAMETERS = 9;
        public const ushort QUERYSESSIONS = 10;
        public const ushort RESERVE = 11;
        public const ushort RELEASE = 12;
        public const ushort COPYOIA = 13;
        public const ushort QUERYFIELDATTRIBUTE = 14;
        public const ushort COPYSTRTOPS = 15;
        public const ushort STORAGEMGR = 17;
        public const ushort PAUSE = 18;
        public const ushort QUERYSYSTEM = 20;
        public const ushort RESETSYSTEM = 21;
        public const ushort QUERYSESSIONSTATUS = 22;
        public const ushort STARTHOSTNOTIFICATION = 23;
        public const ushort QUERYHOSTUPDATE = 24;
        public const ushort STOPHOSTNOTIFICATION = 25;
        public const ushort SEARCHFIELD = 30;
        public const ushort FINDFIELDPOSITION = 31;
        public const ushort FINDFIELDLENGTH = 32;
        public const ushort COPYSTRINGTOFIELD = 33;
        public const ushort COPYFIELDTOSTRING = 34;
        public const ushort SETCURSOR = 40;
        public const ushort STARTCLOSEINTERCEPT = 41;
        public const ushort QUERYCLOSEINTERCEPT = 42;
        public const ushort STOPCLOSEINTERCEPT = 43;
        public const ushort STARTKSINTERCEPT = 50;
        public const ushort GETKEY = 51;
        public const ushort POSTINTERCEPTSTATUS = 52;
        public const ushort STOPKSINTERCEPT = 53;
        public const ushort LOCKWINDOWSERVICES = 61;
        public const ushort SENDFILE = 90;
        public const ushort RECEIVEFILE = 91;
        public const ushort CONVERT = 99;
        public const ushort CONNECTWINDOWSERVICES = 101;
        public const ushort DISCONNECTWINDOWSERVICES = 102;
        public const ushort QUERYWINDOWCOORDINATES = 103;
        public const ushort WINDOWSTATUS = 104;
        public const ushort CHANGEPSNAME = 106;
        public const ushort CONNECTSTRFLDS = 120;
        public const ushort DISCONSTRFLDS = 121;
        public const ushort QUERYCOMMBUFSIZ = 122;
        public const ushort ALLOCCOMMBUFF = 123;
        public const ushort FREECOMMBUFF = 124;
        public const ushort GETREQUESTCOMP = 125;
        public const ushort READSTRFLDS = 126;
        public const ushort WRITESTRFLDS = 127;
    }

    /// <summary>
    /// HLLAPI Return Codes
    /// </summary>
    public enum ReturnCode : ushort
    {
        /// <summary>
        /// Several names below share one value, such as 1, 2 and 4. Enum.ToString and Enum.GetName
        /// on such a value may return either alias, so log or compare the numeric value rather than
        /// the name when a code has two meanings.
        /// </summary>
        WHLLOK = 0,
        WHLLBLOCKNOTAVAIL = 1,
        /// <summary>
        /// Same value as WHLLBLOCKNOTAVAIL. A switch over ReturnCode cannot list both names as
        /// separate case labels, because duplicate case values do not compile. The meaning has to
        /// be picked from the request that was made.
        /// </summary>
        WHLLNOTCONNECTED = 1,
        WHLLPARAMETERERROR = 2,
        /// <summary>
        /// Same value as WHLLPARAMETERERROR, so the two names are indistinguishable at run time.
        /// </summary>
        WHLLBLOCKIDINVALID = 2,
        WHLLFTXCOMPLETE = 3,
        WHLLFTXSEGMENTED = 4,
        /// <summary>
        /// Same value as WHLLFTXSEGMENTED. Which name applies depends on the request that produced
        /// it.
        /// </summary>
        WHLLPSBUSY = 4,
        WHLLINHIBITED = 5,
        WHLLTRUNCATED = 6,
        WHLLPOSITIONERROR = 7,
        WHLLNOTAVAILABLE = 8,
        WHLLSYSERROR = 9,
        WHLLWOULDBLOCK = 10,
        WHLLUNAVAILABLE = 11,
        WHLLPSENDED = 12,
        WHLLUNDEFINEDKEY = 20,
        WHLLOIAUPDATE = 21,
        WHLLPSUPDATE = 22,
        WHLLBOTHUPDATE = 23,
        WHLLNOFIELD = 24,
        WHLLNOKEYSTROKES = 25,
        WHLLPSCHANGED = 26,
        WHLLFTXABORTED = 27,
        WHLLZEROLENFIELD = 28,
        WHLLINVALIDTYPE = 30,
        WHLLKEYOVERFLOW = 31,
        WHLLSFACONN = 32,
        WHLLTRANCANCLI = 34,
        WHLLTRANCANCL = 35,
        WHLLHOSTCLOST = 36,
        WHLLOKDISABLED = 37,
        WHLLNOTCOMPLETE = 38,
        WHLLSFDDM = 39,
        WHLLSFDPEND = 40,
        WHLLBUFFINUSE = 41,
        WHLLNOMATCH = 42,
        WHLLLOCKERROR = 43,
        WHLLNOTSUPPORTED = 44,
        WHLLINVALIDFUNCTIONNUM = 301,
        WHLLFILENOTFOUND = 302,
        WHLLACCESSDENIED = 305,
        WHLLMEMORY = 308,
        WHLLINVALIDENVIRONMENT = 310,
        WHLLINVALIDFORMAT = 311,
        WHLLPARAM4RETURNED = 9990,
        WHLLINVALIDPSPOSITION = 9997,
        WHLLINVALIDPSID = 9998,
        WHLLINVALIDRC = 9999,
        /// <summary>
        /// Values from 61440 up need the full unsigned 16-bit range. They would not fit a signed
        /// short, so the ushort base type has to stay.
        /// </summary>
        WHLLALREADY = 61440,
        WHLLINVALID = 61441,
        WHLLCANCEL = 61442,
        WHLLSYSNOTREADY = 61443,
        WHLLVERNOTSUPPORTED = 61444
    }
    /// <summary>
    /// HLLAPI Return Codes.
    /// </summary>
    public static class RETURNCODE
    {
        /// <summary>
        /// Constant twin of ReturnCode with the same aliases. Keep each value equal to its enum
        /// member.
        /// </summary>
        public const ushort WHLLOK = 0;
        public const ushort WHLLBLOCKNOTAVAIL = 1;
        /// <summary>
        /// Shares 1 with WHLLBLOCKNOTAVAIL. As constants both names compile, but only one of them
        /// may appear as a case label in a single switch.
        /// </summary>
        public const ushort WHLLNOTCONNECTED = 1;
        public const ushort WHLLPARAMETERERROR = 2;
        public const ushort WHLLBLOCKIDINVALID = 2;
        public const ushort WHLLFTXCOMPLETE = 3;
        public const ushort WHLLFTXSEGMENTED = 4;
        public const ushort WHLLPSBUSY = 4;
        public const ushort WHLLINHIBITED = 5;
        public const ushort WHLLTRUNCATED = 6;
        public const ushort WHLLPOSITIONERROR = 7;
        public const ushort WHLLNOTAVAILABLE = 8;
        public const ushort WHLLSYSERROR = 9;
        public const ushort WHLLWOULDBLOCK = 10;
        public const ushort WHLLUNAVAILABLE = 11;
        public const ushort WHLLPSENDED = 12;
        public const ushort WHLLUNDEFINEDKEY = 20;
        public const ushort WHLLOIAUPDATE = 21;
        public const ushort WHLLPSUPDATE = 22;
        public const ushort WHLLBOTHUPDATE = 23;
        public const ushort WHLLNOFIELD = 24;
        public const ushort WHLLNOKEYSTROKES = 25;
        public const ushort WHLLPSCHANGED = 26;
        public const ushort WHLLFTXABORTED = 27;
        public const ushort WHLLZEROLENFIELD = 28;
        public const ushort WHLLINVALIDTYPE = 30;
        public const ushort WHLLKEYOVERFLOW = 31;
        public const ushort WHLLSFACONN = 32;
        public const ushort WHLLTRANCANCLI = 34;
        public const ushort WHLLTRANCANCL = 35;
        public const ushort WHLLHOSTCLOST = 36;
        public const ushort WHLLOKDISABLED = 37;
        public const ushort WHLLNOTCOMPLETE = 38;
        public const ushort WHLLSFDDM = 39;
        public const ushort WHLLSFDPEND = 40;
        public const ushort WHLLBUFFINUSE = 41;
        public const ushort WHLLNOMATCH = 42;
        public const ushort WHLLLOCKERROR = 43;
        public const ushort WHLLNOTSUPPORTED = 44;
        public const ushort WHLLINVALIDFUNCTIONNUM = 301;
        public const ushort WHLLFILENOTFOUND = 302;
        public const ushort WHLLACCESSDENIED = 305;
        public const ushort WHLLMEMORY = 308;
        public const ushort WHLLINVALIDENVIRONMENT = 310;
        public const ushort WHLLINVALIDFORMAT = 311;
        public const ushort WHLLPARAM4RETURNED = 9990;
        public const ushort WHLLINVALIDPSPOSITION = 9997;
        public const ushort WHLLINVALIDPSID = 9998;
        public const ushort WHLLINVALIDRC = 9999;
        /// <summary>
        /// These top values are above short.MaxValue (32767). Casting them to short gives negative
        /// numbers.
        /// </summary>
        public const ushort WHLLALREADY = 61440;
        public const ushort WHLLINVALID = 61441;
        public const ushort WHLLCANCEL = 61442;
        public const ushort WHLLSYSNOTREADY = 61443;
        public const ushort WHLLVERNOTSUPPORTED = 61444;
    }


    /// <summary>
    /// Service code names
    /// </summary>
    enum FlexService
    {
        /// <summary>
        /// The class has no public modifier, so it is internal and can be used only inside this
        /// assembly, unlike the public types around it.
        /// </summary>
        None = 0,
        FLEX_PS = 190,
        FLEX_WS = 191,
        FLEX_OBJ = 192
    }
    /// <summary>
    /// Session Parameter bit values.
    /// </summary>
    public static class SSP
    {
        /// <summary>
        /// (New Return Codes) The nn.NNN. Extended (new) format HLLAPI return codes are used.
        /// </summary>
        public const UInt32 WHLL_SSP_NEWRET = 0x00000001;

        /// <summary>
        /// (Old Return Codes) The NNNN.NN Standard (old) format HLLAPI return codes are used.
        /// </summary>
        public const UInt32 WHLL_SSP_OLDRET = 0x00000002;

        /// <summary>
        /// (Attribute Considered) Attributes is considered during operations involving host presentation space.
        /// </summary>
        public const UInt32 WHLL_SSP_ATTRB = 0x00000004;

        /// <summary>
        /// (Attribute Ignored) Returned attributes are ignored during operations involving host presentation space.
        /// </summary>
        public const UInt32 WHLL_SSP_NOATTRB = 0x00000008;

        /// <summary>
        /// (Short Wait) HLLAPI Wait() function returns after one second.
        /// </summary>
        public const UInt32 WHLL_SSP_NWAIT = 0x00000010;

        /// <summary>
        /// (Long Wait) HLLAPI Wait() function returns after five seconds.
        /// </summary>
        public const UInt32 WHLL_SSP_LWAIT = 0x00000020;

        /// <summary>
        /// (Timed Wait) HLLAPI Wait() function returns after the timeout period
        /// specified in the input buffer has expired.
        /// </summary>
        public const UInt32 WHLL_SSP_TWAIT = 0x00000040;

        /// <summary>
        /// (Enable Autofocus) Focus is set to session before each request
        /// </summary>
        public const UInt32 WHLL_SSP_EAB = 0x00000080;

        /// <summary>
        /// (Disable Autofocus) Focus is never set to session before each request.
        /// </summary>
        public const UInt32 WHLL_SSP_NOEAB = 0x00000100;

        /// <summary>
        /// (Autoreset Function Blocks) HLLAPI is reset following request completion.-
        /// 1. Message blocks become available
        /// 2. NotePad presentation space scrolls back to its oldest line.
        /// </summary>
        public const UInt32 WHLL_SSP_AUTORESET = 0x00000200;

        /// <summary>
        /// (No Function Blocks Reset) HLLAPI is not reset following request completion.
        /// </summary>
        public const UInt32 WHLL_SSP_NORESET = 0x00000400;

        /// <summary>
        /// (Search Entire Presentation Space) The Search() request operates
        /// on an entire presentation space.
        /// </summary>
        public const UInt32 WHLL_SSP_SRCHALL = 0x00001000;

        /// <summary>
        /// (Search From a Location) The Search() request operates starting
        /// from a specified presentation space location.
        /// </summary>
        public const UInt32 WHLL_SSP_SRCHFROM = 0x00002000;

        /// <summary>
        /// (Searches Forward) Search() operates forward from the specified location.
        /// </summary>
        public const UInt32 WHLL_SSP_SRCHFRWD = 0x00004000;

        /// <summary>
        /// (Searches Backward) Search() operates backward from the specified location.
        /// </summary>
        public const UInt32 WHLL_SSP_SRCHBKWD = 0x00008000;

        /// <summary>
        /// (Force Pause)  Specified Wait() type specified and no host response occurs,
        /// the HLLAPI Wait() function formats a PSAddRestartTerminal message.
        /// </summary>
        public const UInt32 WHLL_SSP_FPAUSE = 0x00010000;

        /// <summary>
        /// (Indefinitely Pause) Specified Wait() type and no host response occurs,
        /// the HLLAPI Wait() function returns only if CtrlReset() is called.
        /// </summary>
        public const UInt32 WHLL_SSP_IPAUSE = 0x00020000;

        /// <summary>
        /// (String Length Required) A trailing space is required for all host
        /// presentation space strings specified in input parameters.
        /// </summary>
        public const UInt32 WHLL_SSP_STRLEN = 0x00040000;

        /// <summary>
        /// (String EOT Optional) End of text (x'03') character may be specified
        /// in place of a SBCS trailing space for input parameter host presentation
        /// space strings under the older HLLAPI return code mode.
        /// </summary>
        public const UInt32 WHLL_SSP_STREOT = 0x00080000;

        /// <summary>
        /// (Normal Keyboard Inhibited Handling) An incoming Attention record
        /// that changes the keyboard inhibited state and positions the cursor
        /// posts an area changed notification record update to any
        /// HLL notification application.
        /// </summary>
        public const UInt32 WHLL_SSP_NOQUIET = 0x00100000;

        /// <summary>
        /// (Quiet Keyboard Inhibited Handling) An incoming Attention record
        /// that changes the keyboard inhibited state and positions the cursor
        /// does not post an area changed notification record update
        /// to any HLL notification application.
        /// </summary>
        public const UInt32 WHLL_SSP_QUIET = 0x00200000;

        /// <summary>
        /// (Convert From IBM) IBM to Host code page translation table during
        /// SendKeys request.
        /// </summary>
        public const UInt32 WHLL_SSP_TROFF = 0x00400000;

        /// <summary>
        /// (Convert From Host) Host to IBM code page translation table during
        /// CopyPSToString(), SearchPS(), QueryCursorLoc(), and
        /// Wait() keyboard inhibited wait functions.
        /// </summary>
        public const UInt32 WHLL_SSP_TRON = 0x00800000;

        /// <summary>
        /// (Normal Console Keystroke Handling) Keystrokes are delivered
        /// to the connected emulator session without modification.
        /// </summary>
        public const UInt32 WHLL_SSP_CONLOG = 0x01000000;

        /// <summary>
        /// (EODFM Console Keystroke Handling) Keystrokes are formatted before
        /// delivery to the connected emulator session.
        /// </summary>
        public const UInt32 WHLL_SSP_CONPHYS = 0x02000000;

        /// <summary>
        /// (No Trailing Space Truncation) All HLLAPI function requests returning
        /// a host presentation space string exclude any translation of
        /// trailing space it contains.
        /// </summary>
        public const UInt32 WHLL_SSP_NOXLATE = 0x04000000;

        /// <summary>
        /// (Trailing Space Truncation) SendKeys, Search, CopyString, Read,
        /// and Retrieve functions exclude any trailing space characters found
        /// in the host presentation space string.
        /// </summary>
        public const UInt32 WHLL_SSP_XLATE = 0x08000000;

        /// <summary>
        /// (No Blank Scan) CopyStrToPS() display raw data input parameter.
        /// </summary>
        public const UInt32 WHLL_SSP_NOBLANK = 0x10000000;

        /// <summary>
        /// (Blank Scan) CopyStrToPS() input parameter to imitate keyboard behavior.
        /// </summary>
        public const UInt32 WHLL_SSP_BLANK = 0x20000000;

        /// <summary>
        /// (Old OIA Status) The conventions of prior HLLAPI levels are used
        /// to report the OIA and its contents.
        /// </summary>
        public const UInt32 WHLL_SSP_OLDOIA = 0x40000000;

        /// <summary>
        /// (New OIA Status) The field level conventions are used to report
        /// the OIA and its contents.
        /// </summary>
        public const UInt32 WHLL_SSP_NEWOIA = 0x80000000;
    }

    /// <summary>
    /// STORAGEMGR static for X_ async field calls
    /// </summary>
    public static class STORAGEMANAGER
    {
        /// <summary>
        /// Allocates a block of storage.
        /// </summary>
        public const byte WHLL_GETSTORAGE = 1;
        /// <summary>
        /// (FreeStorage) Frees the storage block pointed to by stor_head.
        /// </summary>
        public const byte WHLL_FREESTORAGE = 2;
        /// <summary>
        /// (FreeAll)     Frees all outstanding storage blocks.
        /// </summary>
        public const byte WHLL_FREEALLSTORAGE = 3;
        /// <summary>
        /// (FreeQuery)   Checks for outstanding storage blocks.
        /// If one exists, returns its storage
        /// handle in the callers buffer and its length in the data length field
        /// of the PSBufferMessage control structure.  Otherwise, returns a null value
        /// in the callers* buffer and 0L in the data length field of the
        /// PSBufferMessage control structure.
        /// </summary>
        public const byte WHLL_QUERYFREESTORAGE = 4;
    }
    /// <summary>
    /// Ws status.
    /// </summary>
    public static class WINDOWSTATUS
    {
        /// <summary>
        /// No change in window state.
        /// </summary>
        public const UInt16 WHLL_NULL = 0x0000;

        /// <summary>
        /// Window is resized.
        /// </summary>
        public const UInt16 WHLL_SIZE = 0x0001;

        /// <summary>
        /// Window is moved.
        /// </summary>
        public const UInt16 WHLL_MOVE = 0x0002;

        /// <summary>
        /// Window is moved in the z order by moving it to the front or the back.
        /// When the move is to the back, a directed update is sent to the previous
        /// topmost window.  A directed update is sent to the window moved to the
        /// back so that it may re-open itself over the previously topmost window.
        /// </summary>
        public const UInt16 WHLL_ZORDER = 0x0004;

        /// <summary>
        /// Show window.
        /// </summary>
        public const UInt16 WHLL_SHOW = 0x0008;

        /// <summary>
        /// Hide window.
        /// </summary>
        public const UInt16 WHLL_HIDE = 0x0010;

        /// <summary>
        /// Window is made active.
        /// </summary>
        public const UInt16 WHLL_ACTIVATE = 0x0080;

        /// <summary>
        /// Window is deactivated.
        /// </summary>
        public const UInt16 WHLL_DEACTIVATE = 0x0100;

        /// <summary>
        /// Window is minimized.
        /// </summary>
        public const UInt16 WHLL_MINIMIZE = 0x0400;

        /// <summary>
        /// Window is maximized.
        /// </summary>
        public const UInt16 WHLL_MAXIMIZE = 0x0800;

        /// <summary>
        /// Window is restored.
        /// </summary>
        public const UInt16 WHLL_RESTORE = 0x1000;
    }

    /// <summary>
    /// Window status quering values.
    /// </summary>
    public static class WINDOWSTATUSQUERY
    {
        /// <summary>
        /// Change the window status state. Setting the state causes the moving and
        /// z order event bits to be cleared in the service area.
        /// </summary>
        public const byte WHLL_SET = 1;

        /// <summary>
        /// Basic Query of the window status information.
        /// Querying does not change the service area.
        /// </summary>
        public const byte WHLL_QUERY = 2;

        /// <summary>
        /// Extended Query of the window status information.
        /// Querying does not change the service area.
        /// </summary>
        public const byte WHLL_QUERYEXT = 3;

    }

    /// <summary>
    /// Ws zorders.
    /// </summary>
    public static class WINDOWSTATUSZORDER
    {
        /// <summary>
        /// Window is moved to front of the z order of windows.
        /// </summary>
        public const UInt16 WHLL_FRONT = 0x0003;

        /// <summary>
        /// Window is moved to the back of the z order of windows.
        /// </summary>
        public const UInt16 WHLL_BACK = 0x0004;
    }

    /// <summary>
    /// Window service old interface bit mapped status values.
    /// </summary>
    [FlagsAttribute]
    public enum WSSTATUS : ushort
    {
        /// <summary>
        /// No event occurred.
        /// </summary>
        WHLL_NULL = 0x0000,

        /// <summary>
        /// WS The window is resized.
        /// </summary>
        WHLL_SIZE = 0x0001,

        /// <summary>
        /// WS The window is moved.
        /// </summary>
        WHLL_MOVE = 0x0002,

        /// <summary>
        /// WS  The window is moved in the z order by moving it to the front or the back.
        /// When the move is to the back, a directed update is  sent to the previous
        /// top most window. A directed update is sent to the window moved to the
        /// back so that it may re-open itself over the previously topmost window.
        /// </summary>
        WHLL_ZORDER = 0x0004,

        /// <summary>
        /// WS The window is opened (1).
        /// </summary>
        WHLL_VISIBLE = 0x0008,

        /// <summary>
        /// WS The window is closed. 
        /// </summary>
        WHLL_INVISIBLE = 0x0010,

        /// <summary>
        /// Bits 0x0020, 0x0040 and 0x0200 are left unassigned. Combinations are tested by masking,
        /// so a new member must take a free bit or it will overlap an existing flag.
        /// </summary>
        WHLL_ACTIVATED = 0x0080,

        /// <summary>
        /// Can be combined with the other bits through FlagsAttribute. ToString of a combined value
        /// lists every member name whose bits are set.
        /// </summary>
        WHLL_DEACTIVATED = 0x0100,

        /// <summary>
        /// Same bit as WINDOWSTATUS.WHLL_MINIMIZE. The enum and the constant class use one bit
        /// layout, so the two can be converted by a plain cast.
        /// </summary>
        WHLL_MINIMIZED = 0x0400,

        /// <summary>
        /// Same bit as WINDOWSTATUS.WHLL_MAXIMIZE.
        /// </summary>
        WHLL_MAXIMIZED = 0x0800,

        /// <summary>
        /// Same bit as WINDOWSTATUS.WHLL_RESTORE. The trailing comma after the last member is
        /// allowed in C# and changes nothing.
        /// </summary>
        WHLL_RESTORED = 0x1000,
    }

    /// <summary>
    /// Window state requests.
    /// </summary>
    public enum WSREQUEST : byte
    {
        /// <summary>
        /// Change the window status state. Setting the state causes the moving and
        /// z order event bits to be cleared in the service area.
        /// </summary>
        WHLL_SET = 1,
        /// <summary>
        /// Basic Query of the window status information.
        /// Querying does not change the service area.
        /// </summary>
        WHLL_QUERY = 2,
        /// <summary>
        /// Extended Query of the window status information.
        /// Querying does not change the service area.
        /// </summary>
        WHLL_QUERYEXT = 3
    }

    /// <summary>
    /// Window state z orders.
    /// </summary>
    public enum WSZORDER : byte
    {
        /// <summary>
        /// Zero is named so that a default WSZORDER, which is 0, has a name. The other values start
        /// at 3, matching WINDOWSTATUSZORDER.WHLL_FRONT and WHLL_BACK, so a cast from those
        /// constants lands on WHLL_ZFRONT and WHLL_ZBEHIND.
        /// </summary>
        WHLL_NONE = 0,
        /// <summary>
        /// Window is moved to front of the z order of windows.
        /// </summary>
        WHLL_ZFRONT = 0x0003,

        /// <summary>
        /// Window is moved to the back of the z order of windows.
        /// </summary>
        WHLL_ZBEHIND = 0x0004
    }
}
