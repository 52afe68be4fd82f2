using System;
using System.Threading;
using System.Threading.Tasks;

namespace Flex.Hllapi
{
    /// <summary>
    /// The managed HLLAPI. Each function carries its request to an emulator session's service
    /// through PipeClientManager and fills the caller's data buffer, length and position/return
    /// code from the reply.
    ///
    /// Request (one line, as PipeClientManager sends it): ObjectSerializer.ToStr of the function
    /// code, the session's short name, the length, the position and the data buffer as code page
    /// 437 text, in that order; the data comes last, so it may hold tabs.
    /// Reply (one line): "rc=value,data", where rc is the HLLAPI return code in decimal, value the
    /// number the function returns in the length field (empty to leave it) and data the returned
    /// buffer as base64 of its bytes (empty when none). PipeClientManager answers "e1" itself when
    /// no session has the short name, and an empty line when the session's pipe does not answer.
    /// QUERYSESSIONS asks every session with QueryAllPipeServices; each answers "0=" and the base64
    /// of its 12-byte session record, so the joined reply "0=" + records decodes in one piece.
    /// </summary>
    public class Functions
    {
        private const int SessionRecordLength = 12;

        private readonly PipeClientManager m_pipes = new PipeClientManager();

        // The short name of the connected session, 0 when none
        private char m_cConnected;

        public void func1(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            char cShortName = (char)HllDataStr[0];
            Send(HllFunc, cShortName, HllDataStr, ref HllDataLen, ref PsPosRetCode);
            // A busy or inhibited session is connected all the same.
            if (PsPosRetCode == RETURNCODE.WHLLOK || PsPosRetCode == RETURNCODE.WHLLPSBUSY || PsPosRetCode == RETURNCODE.WHLLINHIBITED)
                m_cConnected = cShortName;
        }

        public void func2(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
            m_cConnected = (char)0;
        }

        public void func3(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func4(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func5(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func6(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func7(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func8(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func9(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);

        /// <summary>
        /// QUERYSESSIONS: the records of every session, as many as the buffer holds; the length
        /// comes back as their count.
        /// </summary>
        public void func10(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            var fcode = (FunctionCode)HllFunc;
            string sReply = Task.Run(async () => await m_pipes.QueryAllPipeServices(fcode).ConfigureAwait(false)).Result;
            byte[] abRecords = Convert.FromBase64String(sReply.Substring(2));
            int nCount = Math.Min(abRecords.Length, HllDataStr.Length) / SessionRecordLength;
            Array.Copy(abRecords, HllDataStr, nCount * SessionRecordLength);
            HllDataLen = (ushort)nCount;
            PsPosRetCode = nCount * SessionRecordLength < abRecords.Length ? RETURNCODE.WHLLPARAMETERERROR : RETURNCODE.WHLLOK;
        }

        public void func11(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func12(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func13(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func14(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func15(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);

        /// <summary>
        /// PAUSE: waits the length in half seconds, here in the application.
        /// </summary>
        public void func18(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            Thread.Sleep(HllDataLen * 500);
            PsPosRetCode = RETURNCODE.WHLLOK;
        }

        public void func20(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);

        /// <summary>
        /// RESETSYSTEM: tells the connected session, if any, and drops the connection.
        /// </summary>
        public void func21(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode)
        {
            if (m_cConnected != 0)
                Send(HllFunc, m_cConnected, HllDataStr, ref HllDataLen, ref PsPosRetCode);
            m_cConnected = (char)0;
            PsPosRetCode = RETURNCODE.WHLLOK;
        }

        // These name their session in the first byte of the data.
        public void func22(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func23(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func24(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func25(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);

        public void func30(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func31(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func32(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func33(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func34(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func40(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Connected(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        // CONVERT names its session in the first byte, then 'P' or 'R'.
        public void func99(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func101(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func102(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);
        public void func104(ref ushort HllFunc, byte[] HllDataStr, ref ushort HllDataLen, ref ushort PsPosRetCode) => Named(HllFunc, HllDataStr, ref HllDataLen, ref PsPosRetCode);

        private void Connected(ushort nFunc, byte[] abData, ref ushort nLen, ref ushort nPosRc)
        {
            if (m_cConnected == 0)
                nPosRc = RETURNCODE.WHLLNOTCONNECTED;
            else
                Send(nFunc, m_cConnected, abData, ref nLen, ref nPosRc);
        }

        private void Named(ushort nFunc, byte[] abData, ref ushort nLen, ref ushort nPosRc)
        {
            char cShortName = abData == null ? m_cConnected : (char)abData[0];
            if (cShortName == 0)
                nPosRc = RETURNCODE.WHLLNOTCONNECTED;
            else
                Send(nFunc, cShortName, abData, ref nLen, ref nPosRc);
        }

        private void Send(ushort nFunc, char cShortName, byte[] abData, ref ushort nLen, ref ushort nPosRc)
        {
            int nLength = nLen, nPos = nPosRc;
            string sData = abData == null ? "" : ObjectSerializer.BytesToString(abData);
            string sReply = Task.Run(async () => await m_pipes.InvokePipeFuncAsync((FunctionCode)nFunc, cShortName, nLength, nPos, sData).ConfigureAwait(false)).Result;
            nPosRc = ReadReply(sReply, abData, ref nLen);
        }

        /// <summary>
        /// Reads a reply into the buffer and length and returns its return code.
        /// </summary>
        private static ushort ReadReply(string sReply, byte[] abData, ref ushort nLen)
        {
            if (sReply == "e1")
                return RETURNCODE.WHLLNOTCONNECTED;
            int nEq = string.IsNullOrEmpty(sReply) ? -1 : sReply.IndexOf('=');
            if (nEq < 0 || !ushort.TryParse(sReply.Substring(0, nEq), out ushort nRc))
                return RETURNCODE.WHLLSYSERROR;

            string[] asBody = sReply.Substring(nEq + 1).Split(new[] { ',' }, 2);
            if (asBody[0].Length > 0)
                nLen = ushort.Parse(asBody[0]);
            if (asBody.Length > 1 && asBody[1].Length > 0 && abData != null) {
                byte[] abReply = Convert.FromBase64String(asBody[1]);
                Array.Copy(abReply, abData, Math.Min(abReply.Length, abData.Length));
            }
            return nRc;
        }
    }
}
