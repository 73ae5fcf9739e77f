/*
 * Runs a request and reply protocol with a device over a serial port. Each public command method
 * builds a payload whose first byte is a command code, sends it through SendPacket and waits in
 * GetAckPacket for a reply starting with that code plus 0x80, trying up to three times. SendPacket
 * scrambles the payload with a 16-bit LFSR keystream, appends an MD5 digest, byte-stuffs the
 * result and wraps it in start and end markers. A background thread started by the constructor
 * reads the port, unstuffs frames and passes them to AnalysisAck, which checks the MD5,
 * unscrambles the payload and stores it in a 20-slot ring that GetAckPacket drains. Dispose stops
 * that thread and closes the port.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Timers;
using System.IO.Ports;
using System.Threading;
using System.Security.Cryptography;
using System.Text;

namespace S10_Factory_Update_Tool
{
    /// <summary>
    /// Owns one open SerialPort and the thread that reads it, so an instance must be disposed to
    /// stop the thread and release the port. Public command methods return 0 on success and -12
    /// when the port is not open. They return -13 when the device sends an error reply, with
    /// DeviceErrorCode set from that reply. After three failed attempts they return a negative
    /// value chosen by each method.
    /// </summary>
    class Protocal : IDisposable
    {
        /// <summary>
        /// Framing bytes. FRAME_START opens a frame on the wire and FRAME_END closes it.
        /// FRAME_TRANSFER escapes the byte after it, so any of these three values inside a frame's
        /// content goes out as FRAME_TRANSFER followed by the value itself. For example, a content
        /// byte 0xFA is sent as 0xFE 0xFA.
        /// </summary>
        private const byte FRAME_START = 0xFA;
        private const byte FRAME_END = 0xFD;
        private const byte FRAME_TRANSFER = 0xFE;
        /// <summary>
        /// A decoded reply whose first byte equals this value is an error reply. GetAckPacket
        /// returns -13 for it whatever command was awaited, and the callers read bytes 1 to 4 of it
        /// as a little-endian error code.
        /// </summary>
        private const byte ACK_ERROR_CODE = 0xFF;

        /// <summary>
        /// Command codes, sent as the first payload byte; the matching reply starts with the same
        /// code plus 0x80, so 0x21 is answered by 0xA1. The FW, FS and FILE groups each use the
        /// same start, block index, data packet, check block and finish sequence. The model export
        /// and import groups each use start, data and finish.
        /// </summary>
        private const byte CMD_GET_SYSTEM_INFO = 0x01;
        private const byte CMD_RESET_DEVICE = 0x02;
        private const byte CMD_GET_SYSTEM_MODE = 0x03;
        private const byte CMD_GET_PRODUCT_INFO_PAGE = 0x04;
        private const byte CMD_UPDATE_START_FW = 0x20;
        private const byte CMD_GET_BLOCK_INDEX_FW = 0x21;
        private const byte CMD_SEND_DATA_PACKET_FW = 0x22;
        private const byte CMD_CHECK_BLOCK_FW = 0x23;
        private const byte CMD_FINISH_UPDATE_FW = 0x24;
        private const byte CMD_UPDATE_START_FS = 0x26;
        private const byte CMD_GET_BLOCK_INDEX_FS = 0x27;
        private const byte CMD_SEND_DATA_PACKET_FS = 0x28;
        private const byte CMD_CHECK_BLOCK_FS = 0x29;
        private const byte CMD_FINISH_UPDATE_FS = 0x2A;
        private const byte CMD_GET_FS_FILE_INFO = 0x30;
        private const byte CMD_GET_SYS_LANGUAGE = 0x31;
        private const byte CMD_GET_CURRENT_MODEL_NAME = 0x32;
        private const byte CMD_UPDATE_START_FILE = 0x40;
        private const byte CMD_GET_BLOCK_INDEX_FILE = 0x41;
        private const byte CMD_SEND_DATA_PACKET_FILE = 0x42;
        private const byte CMD_CHECK_BLOCK_FILE = 0x43;
        private const byte CMD_FINISH_UPDATE_FILE = 0x44;
        private const byte CMD_MODEL_EXPORT_START = 0x45;
        private const byte CMD_MODEL_EXPORT_DATA = 0x46;
        private const byte CMD_MODEL_EXPORT_FINISH = 0x47;
        private const byte CMD_MODEL_IMPORT_START = 0x48;
        private const byte CMD_MODEL_IMPORT_DATA = 0x49;
        private const byte CMD_MODEL_IMPORT_FINISH = 0x4A;
        private const byte CMD_GET_TEST_RESULT = 0x50;
        private const byte CMD_GET_TEST_INFO = 0x51;
        private const byte CMD_WRITE_DEVICE_INFO = 0x52;
        private const byte CMD_JUMP_TO_FACTORY = 0x53;
        private const byte CMD_GET_RF_ID = 0x54;
        private const byte CMD_GET_CORE_MAC = 0x55;
        private const byte CMD_GET_PRODUCT_ID = 0x60;
        private const byte CMD_SEND_AUTHORIZATION_INFO = 0x61;

        /// <summary>
        /// Ring of decoded replies. AnalysisAck, on the reader thread, fills the slot at
        /// AckTailIndex and then advances it. GetAckPacket, on the caller's thread, reads the slot
        /// at AckHeadIndex and advances it. The ring is empty when the two indexes are equal, and
        /// both indexes wrap from 19 back to 0.
        /// </summary>
        private const uint AckObjTotalCnt = 20;
        private uint AckHeadIndex;
        private uint AckTailIndex;
        private ProtocalAck[] AckObj;
        /// <summary>
        /// The open port, shared by SendPacket on the caller's thread for writing and
        /// ComAckReceiveHandler on the reader thread for reading.
        /// </summary>
        private SerialPort com;
        private Thread AckReadThread;
        /// <summary>
        /// Volatile because Dispose sets it on one thread while ComAckReceiveHandler tests it on
        /// every pass of its loop on another thread.
        /// </summary>
        private volatile bool _shouldStop;
        /// <summary>
        /// State of the 16-bit LFSR used by random and srandom. SendPacket on the caller's thread
        /// and AnalysisAck on the reader thread both reseed and advance it.
        /// </summary>
        private ushort lfsr16;

        /// <summary>
        /// Builds an instance with no port, no reply ring and no reader thread.
        /// </summary>
        public Protocal()
        {

        }
        /// <summary>
        /// Opens the named port at 460800 baud with 100 ms read and write timeouts, allocates the
        /// 20 reply slots and starts the background reader. Any failure closes and disposes the
        /// port and is rethrown as InvalidOperationException, whose message is the Lang.Get text
        /// followed by the original exception's message. As a result, the constructor never returns
        /// an instance holding a port that is only half set up.
        /// </summary>
        public Protocal(string ComName)
        {

            // A null, empty or whitespace-only name is rejected before any SerialPort object is
            // created.
            if (string.IsNullOrWhiteSpace(ComName))
            {
                throw new InvalidOperationException(Lang.Get("msg_select_correct _serial_port"));
            }

            // The 100 ms ReadTimeout makes a read with no data throw TimeoutException, so the
            // reader loop checks _shouldStop at least every 100 ms even when the device is silent.
            com = new SerialPort()
            {
                PortName = ComName,
                BaudRate = 460800,
                ReadTimeout = 100,
                WriteTimeout = 100
            };

            try
            {
                com.Open();
            }
            catch (Exception e)
            {
                // The port is disposed here because the caller never receives an instance it could
                // dispose.
                com.Dispose();
                throw new InvalidOperationException(Lang.Get("msg_open_serial_port_failed") + e.Message);
            }

            try
            {
                // Each slot is created up front and reused for every reply, so AnalysisAck only
                // overwrites AckBuff and AckLength and never allocates a slot.
                AckObj = new ProtocalAck[AckObjTotalCnt];
                for (int i = 0; i < AckObjTotalCnt; i++)
                {
                    AckObj[i] = new ProtocalAck();
                }

                // The flag is cleared before the thread starts so that the first test of the loop
                // sees false. The thread is marked as a background thread so it does not keep the
                // process alive if Dispose is never called.
                _shouldStop = false;
                AckReadThread = new Thread(ComAckReceiveHandler);
                AckReadThread.IsBackground = true;
                AckReadThread.Start();
            }
            catch (Exception e)
            {
                // Here the port is already open, so it is closed before it is disposed.
                com.Close();
                com.Dispose();
                throw new InvalidOperationException(Lang.Get("msg_init_protocol_failed") + e.Message);
            }
        }

        /// <summary>
        /// Does the same work as Dispose.
        /// </summary>
        public void ProtocalCloseCom()
        {
            // 实现IDisposable模式
            Dispose();
        }

        // 实现IDisposable接口
        public void Dispose()
        {
            // The finalizer is suppressed because the port and thread are dealt with here.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Sets the stop flag first so the reader loop leaves at its next check. When disposing is
        /// true, it then closes and disposes the port, which makes a read in progress throw and
        /// also ends the loop, and it waits up to 500 ms for the thread to finish. Errors from
        /// closing the port are swallowed, so Dispose itself does not throw for them.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            _shouldStop = true;

            if (disposing)
            {
                // 释放托管资源
                try
                {
                    if (com != null)
                    {
                        if (com.IsOpen)
                            com.Close();
                        com.Dispose();
                    }
                }
                catch { }

                // Join is skipped when the thread was never created or has already exited.
                if (AckReadThread != null && AckReadThread.IsAlive)
                {
                    AckReadThread.Join(500); // 等待最多500ms
                }
            }
        }

        // 析构函数（如果有非托管资源）
        ~Protocal()
        {
            // On the finalizer path only the stop flag is set; the port object is not touched.
            Dispose(false);
        }

        /// <summary>
        /// Body of the reader thread. It reads up to 100 bytes at a time and runs each byte through
        /// a framing state machine. SourceBuffIndex is 0 while looking for FRAME_START and 1 while
        /// collecting a frame. TransferFlg records that the previous byte was FRAME_TRANSFER.
        /// AnalysisBuff holds the unstuffed content of the current frame, up to 1000 bytes, and
        /// each complete frame is handed to AnalysisAck.
        /// </summary>
        private void ComAckReceiveHandler()
        {
            byte[] SourceBuff = new byte[100];
            int SourceBuffIndex = 0;
            int SourceBuffLength;
            byte[] AnalysisBuff = new byte[1000];
            uint AnalysisBuffIndex = 0;
            bool TransferFlg = false;

            while (!_shouldStop) {
                // Reset before each read so that a failed read leaves no count from the previous
                // pass.
                SourceBuffLength = 0;
                try
                {
                    SourceBuffLength = com.Read(SourceBuff, 0, 100);
                }
                catch (TimeoutException)
                {
                    // No data arrived within ReadTimeout, so the loop goes back to check
                    // _shouldStop.
                    continue;
                }
                catch (Exception)
                {
                    // Any other error, such as the port being closed or removed, ends the thread
                    // for good. Only the constructor starts a reader, so a new instance is needed
                    // to receive again.
                    break;
                }

                if (SourceBuffLength > 0)
                {
                    for (int i = 0; i < SourceBuffLength; ++i)
                    {
                        byte b = SourceBuff[i];

                        // Outside a frame, bytes are dropped. An escaped byte is skipped as well,
                        // so an escaped 0xFA seen without its frame start does not open a false
                        // frame.
                        if (SourceBuffIndex == 0)
                        {// 没有遇到透明字节 帧尾
                            if (!TransferFlg)
                            {
                                if (b == FRAME_START)
                                {
                                    // Entering a frame empties the content buffer by resetting its
                                    // write index.
                                    SourceBuffIndex = 1;
                                    AnalysisBuffIndex = 0;
                                }
                                else if (b == FRAME_TRANSFER)
                                {
                                    TransferFlg = true;
                                }
                            }
                            else
                            {
                                // The byte after a FRAME_TRANSFER outside a frame is discarded
                                // whatever its value, and the escape ends.
                                TransferFlg = false;
                            }
                        }
                        else
                        {
                            // 正常状态
                            if (!TransferFlg)
                            {
                                // A second FRAME_START inside a frame restarts collection and
                                // drops the partial content, which lets the reader recover if a
                                // frame end was lost.
                                if (b == FRAME_START)
                                {
                                    AnalysisBuffIndex = 0;
                                }
                                else if (b == FRAME_END)
                                {
                                    // The frame is complete, so it is checked and stored by
                                    // AnalysisAck. Its return value is ignored, so a bad frame is
                                    // simply dropped, and the reader goes back to looking for a
                                    // start.
                                    AnalysisAck(AnalysisBuff, AnalysisBuffIndex);
                                    SourceBuffIndex = 0;
                                }
                                else if (b == FRAME_TRANSFER)
                                {
                                    TransferFlg = true;
                                }
                                else
                                {
                                    // At 1000 content bytes the frame is abandoned and the reader
                                    // goes back to looking for a start, so the write index never
                                    // reaches past the end of AnalysisBuff.
                                    AnalysisBuff[AnalysisBuffIndex++] = b;
                                    if (AnalysisBuffIndex >= 1000)
                                    {
                                        SourceBuffIndex = 0;
                                    }
                                }
                            }
                            else // 透明处理模式
                            {
                                // After FRAME_TRANSFER only the three marker values are valid, and
                                // they are stored as literal data. Any other value means the
                                // stream is damaged, so the frame is abandoned.
                                switch (b)
                                {
                                    case FRAME_START:
                                    case FRAME_END:
                                    case FRAME_TRANSFER:
                                        AnalysisBuff[AnalysisBuffIndex++] = b;
                                        if (AnalysisBuffIndex >= 1000)
                                        {
                                            SourceBuffIndex = 0;
                                        }
                                        break;
                                    default:
                                        SourceBuffIndex = 0;
                                        break;
                                }
                                // The escape covers exactly one byte whichever branch was taken.
                                TransferFlg = false;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Checks and decodes one unstuffed frame into the ring slot at AckTailIndex. The layout is
        /// the seed high byte, the scrambled payload, the seed low byte, and 16 MD5 bytes computed
        /// over everything before them. It returns -1 if the frame is shorter than 19 bytes, -2 on
        /// a digest mismatch, -3 if the payload does not fit the slot, and otherwise 0 after
        /// advancing the tail. For example, a 22-byte frame has crcIndex 6, a digest over bytes 0
        /// to 5, and a 4-byte payload in bytes 1 to 4.
        /// </summary>
        private int AnalysisAck(byte[] AnalysisBuff, uint AnalysisBuffIndex)
        {
            int i;
            uint crcIndex;
            byte[] md5Buf;
            byte[] CrcBuff;
            byte[] CrcSecCode;
            ushort SecLfsr16;
            string dispStr;

            // 至少有3个字节数据和16字节MD5校验数据
            if (AnalysisBuffIndex < (3 + 16))
            {
                return -1;
            }

            // crcIndex is both the offset where the digest starts and the length of the data the
            // digest covers.
            crcIndex = AnalysisBuffIndex - 16;

            CrcBuff = new byte[crcIndex];
            Array.Copy(AnalysisBuff, 0, CrcBuff, 0, crcIndex);

            //md5对象
            MD5 md5 = MD5.Create();
            using (md5)
            {
                md5Buf = md5.ComputeHash(CrcBuff);
            }

            // crc 计算
            for (i = 0; i < 16; i++)
            {
                // All 16 digest bytes must match; a single difference drops the frame with -2
                // before any slot is touched.
                if (md5Buf[i] != AnalysisBuff[crcIndex + i])
                {
                    return -2;
                }
            }

            // The payload length is crcIndex - 2 because the two seed bytes are not part of it. A
            // slot whose AckBuff is too short rejects the frame without advancing the tail.
            if ((int)crcIndex - 2 > AckObj[AckTailIndex].AckBuff.Length)
            {
                return -3;
            }

            AckObj[AckTailIndex].AckLength = (int)crcIndex - 2;
            // The 16-bit seed is rebuilt from the first and last covered bytes, the same places
            // where SendPacket stores its seed's high and low bytes.
            SecLfsr16 = (ushort)((CrcBuff[0] << 8) | CrcBuff[crcIndex - 1]);

            // Seeding with the same value gives the same keystream the sender used, one LFSR step
            // per payload byte.
            srandom(SecLfsr16);
            for (i = 0; i < AckObj[AckTailIndex].AckLength; i++)
            {
                byte ranValue = (byte)random();
                // Each byte is decoded by one of four transforms, chosen by its position modulo 4.
                // Each case undoes the matching case in SendPacket: XOR undoes XOR, subtract
                // undoes add, add undoes subtract, and (y - r) ^ r undoes (x ^ r) + r. The byte
                // casts make the arithmetic wrap modulo 256. For example, 0x10 at position 1 with
                // key 0xF5 goes out as 0x05, and 0x05 - 0xF5 wraps back to 0x10.
                byte index = (byte)(i & 0x03);

                if (index == 0)
                {
                    // The offset i + 1 skips the seed high byte at the front of CrcBuff.
                    AckObj[AckTailIndex].AckBuff[i] = (byte)(CrcBuff[i + 1] ^ ranValue);
                }
                else if (index == 1)
                {
                    AckObj[AckTailIndex].AckBuff[i] = (byte)(CrcBuff[i + 1] - ranValue);

                }
                else if (index == 2)
                {
                    AckObj[AckTailIndex].AckBuff[i] = (byte)(CrcBuff[i + 1] + ranValue);

                }
                else //if (index == 3)
                {
                    AckObj[AckTailIndex].AckBuff[i] = (byte)((CrcBuff[i + 1] - ranValue) ^ ranValue);
                }
            }

            // The copy is cut to this reply's length so the log line shows no leftover bytes from
            // earlier, longer replies held in the same slot.
            CrcSecCode = new byte[AckObj[AckTailIndex].AckLength];
            Array.Copy(AckObj[AckTailIndex].AckBuff, CrcSecCode, AckObj[AckTailIndex].AckLength);

            dispStr = "R: ";
            dispStr += BitConverter.ToString(CrcSecCode).Replace("-", " ");
            // Error replies and replies whose first byte is the escape value are logged through
            // Logger.Error; all other replies go through Logger.Log.
            if (AckObj[AckTailIndex].AckBuff[0] == ACK_ERROR_CODE || AckObj[AckTailIndex].AckBuff[0] == FRAME_TRANSFER)
            {
                Logger.Error(dispStr);
            }
            else
            {
                Logger.Log(dispStr);
            }

            // The tail is advanced with wrap-around after the slot is filled, and this is what
            // lets GetAckPacket see the new entry.
            if (AckTailIndex + 1 >= AckObjTotalCnt)
            {
                AckTailIndex = 0;
            }
            else
            {
                AckTailIndex++;
            }

            return 0;
        }

        /// <summary>
        /// One step of a 16-bit Fibonacci LFSR: the new top bit is the XOR of bits 0, 2, 3 and 5,
        /// and the register shifts right by one. It returns the new register value, whose low byte
        /// callers use as the key byte. For example, from 0x0001 the feedback bit is 1, giving
        /// 0x8000; from 0x8000 the feedback bit is 0, giving 0x4000.
        /// </summary>
        private ushort random()
        {
            ushort r = (ushort)(((lfsr16 ^ (lfsr16 >> 2) ^ (lfsr16 >> 3) ^ (lfsr16 >> 5)) & 1));
            return (lfsr16 = (ushort)((lfsr16 >> 1) | (r << 15)));
        }
        /// <summary>
        /// Sets the LFSR register; the next call to random steps from this value.
        /// </summary>
        void srandom(ushort seed)
        {
            lfsr16 = seed;
        }

        /// <summary>
        /// Sends the first cnt bytes of buff as one frame. A seed is taken from the current time in
        /// milliseconds and stepped once through the LFSR to give CrcSecCode, which then reseeds
        /// the keystream. The content is the seed high byte, the cnt scrambled bytes and the seed
        /// low byte, followed by their MD5, all byte-stuffed between FRAME_START and FRAME_END. In
        /// the worst case every byte is escaped, and the 1024-byte output buffer then holds a cnt
        /// of up to 493.
        /// </summary>
        private void SendPacket(byte[] buff, int cnt)
        {
            byte[] SendBuff = new byte[cnt + 2];
            int SendBuffIndex = 0;
            byte[] SendTempBuff = new byte[1024];
            byte[] CrcBuff;
            DateTime nowDate = DateTime.Now;
            // Ticks are 100 ns units, so dividing by 10000 gives milliseconds; only the low 16
            // bits are kept when the value is cast for seeding.
            long tick = nowDate.Ticks / 10000;
            int SendTempBuffIndex = 0;
            ushort CrcSecCode;

            // Every frame except firmware data packets is logged in clear text before scrambling,
            // which keeps the bulk firmware transfer out of the log.
            if (buff[0] != CMD_SEND_DATA_PACKET_FW)
            {
                byte[] sendBuffClone = new byte[cnt];
                Array.Copy(buff, sendBuffClone, cnt);
                Logger.Log("T: " + BitConverter.ToString(sendBuffClone).Replace("-", " "));
            }

            // The time value is stepped once and the result is used both as the seed sent on the
            // wire and as the keystream seed. This matches what AnalysisAck does: it rebuilds the
            // seed from the frame and reseeds with it.
            srandom((ushort)tick);
            CrcSecCode = random();
            srandom(CrcSecCode);


            //随机码
            SendBuff[0] = (byte)(CrcSecCode >> 8);
            SendBuffIndex = 1;

            //加密数据
            for (int i = 0; i < cnt; i++)
            {
                byte ranValue = (byte)random();
                byte index = (byte)(i & 0x03);

                // This plain copy is overwritten by whichever branch below runs.
                SendBuff[SendBuffIndex] = buff[i];

                // Four transforms rotate by position, and AnalysisAck applies the inverse
                // transform at the same position. For example, at position 3 the byte 0x41 with
                // key 0x0F becomes (0x41 ^ 0x0F) + 0x0F, which is 0x4E + 0x0F = 0x5D.
                if (index == 0)
                {
                    SendBuff[SendBuffIndex] = (byte)(buff[i] ^ ranValue);
                }
                else if (index == 1)
                {
                    SendBuff[SendBuffIndex] = (byte)(buff[i] + ranValue);

                }
                else if (index == 2)
                {
                    SendBuff[SendBuffIndex] = (byte)(buff[i] - ranValue);

                }
                else //if (index == 3)
                {
                    SendBuff[SendBuffIndex] = (byte)((buff[i] ^ ranValue) + ranValue);
                }

                // After the loop SendBuffIndex equals cnt + 1, the last slot of SendBuff, which
                // receives the seed low byte.
                SendBuffIndex++;
            }

            //SendBuffIndex指向最后，放SecLfsr16
            SendBuff[SendBuffIndex] = (byte)CrcSecCode;

            //MD5
            using (MD5 md5 = MD5.Create())
            {
                // The digest covers the cnt + 2 unstuffed content bytes, not the markers or
                // escapes, and AnalysisAck checks it again after unstuffing.
                CrcBuff = md5.ComputeHash(SendBuff);
            }

            SendTempBuff[0] = FRAME_START;
            SendTempBuffIndex = 1;

            //加上MD5的data一起处理
            for (int i = 0; i < (cnt + 2); i++)
            {
                byte b;

                b = SendBuff[i];
                // Byte stuffing: each marker value in the content is preceded by FRAME_TRANSFER,
                // so an unescaped FRAME_END on the wire can only be the real terminator.
                switch (b)
                {
                    case FRAME_START:
                    case FRAME_TRANSFER:
                    case FRAME_END:
                        SendTempBuff[SendTempBuffIndex++] = FRAME_TRANSFER;
                        break;
                    default:
                        break;
                }

                SendTempBuff[SendTempBuffIndex++] = b;
            }

            // The digest bytes can take any value, so they are stuffed the same way.
            for (int i = 0; i < 16; i++)
            {
                byte b;

                b = CrcBuff[i];
                switch (b)
                {
                    case FRAME_START:
                    case FRAME_TRANSFER:
                    case FRAME_END:
                        SendTempBuff[SendTempBuffIndex++] = FRAME_TRANSFER;
                        break;
                    default:
                        break;
                }

                SendTempBuff[SendTempBuffIndex++] = b;
            }

            SendTempBuff[SendTempBuffIndex++] = FRAME_END;

            // Writes the whole frame at once. A write that cannot finish within the 100 ms
            // WriteTimeout throws to the caller of the command method.
            com.Write(SendTempBuff, 0, SendTempBuffIndex);
        }

        /// <summary>
        /// Polls the reply ring until an entry whose first byte is command + 0x80 appears or
        /// TimeOut milliseconds pass. Entries too long for AckBuff and entries for other commands
        /// are removed and discarded. An error entry is copied out and returns -13 at once. On a
        /// match it fills AckBuff and AckLength and returns 0; on timeout it returns -11. The loop
        /// body runs at least once and does not sleep between checks.
        /// </summary>
        private int GetAckPacket(ref byte[] AckBuff, ref int AckLength, int TimeOut, byte command)
        {
            DateTime timeFetchPacket = DateTime.Now;
            bool RcvSuccessFlg = false;
            TimeSpan timeSpan;

            do
            {
                // When the head equals the tail, nothing new has been decoded yet.
                if (AckHeadIndex != AckTailIndex)
                {
                    // A reply longer than the caller's buffer is skipped rather than copied, so
                    // with the usual 100-byte AckBuff no reply over 100 bytes is ever returned.
                    if (AckObj[AckHeadIndex].AckLength > AckBuff.Length)
                    {
                        if (AckHeadIndex + 1 == AckObjTotalCnt)
                        {
                            AckHeadIndex = 0;
                        }
                        else
                        {
                            AckHeadIndex++;
                        }
                    }
                    else if (AckObj[AckHeadIndex].AckBuff[0] == ACK_ERROR_CODE)
                    {
                        Array.Copy(AckObj[AckHeadIndex].AckBuff, AckBuff, AckObj[AckHeadIndex].AckLength);
                        AckLength = AckObj[AckHeadIndex].AckLength;
                        if (AckHeadIndex + 1 == AckObjTotalCnt)
                        {
                            AckHeadIndex = 0;
                        }
                        else
                        {
                            AckHeadIndex++;
                        }

                        return -13;  // 返回错误码
                    }
                    else if (AckObj[AckHeadIndex].AckBuff[0] == (command + 0x80))
                    {
                        Array.Copy(AckObj[AckHeadIndex].AckBuff, AckBuff, AckObj[AckHeadIndex].AckLength);
                        AckLength = AckObj[AckHeadIndex].AckLength;
                        if (AckHeadIndex + 1 == AckObjTotalCnt)
                        {
                            AckHeadIndex = 0;
                        }
                        else
                        {
                            AckHeadIndex++;
                        }
                        RcvSuccessFlg = true;
                        break;
                    }
                    else
                    {
                        // A reply for any other command is removed from the ring and the search
                        // goes on.
                        if (AckHeadIndex + 1 == AckObjTotalCnt)
                        {
                            AckHeadIndex = 0;
                        }
                        else
                        {
                            AckHeadIndex++;
                        }

                    }
                }
                // Elapsed time is measured from entry, so the limit covers the whole wait and not
                // the time since the last reply.
                timeSpan = DateTime.Now.Subtract(timeFetchPacket);
            }
            while (timeSpan.TotalMilliseconds < TimeOut);

            if (RcvSuccessFlg)
            {
                return 0;
            }
            else
            {
                return -11;
            }
        }

        /// <summary>
        /// Sends the system-info command and expects a 5-byte reply whose bytes 1 to 4 give the
        /// version in little-endian order; for example 01 02 00 00 gives 0x00000201. A reply with
        /// the right code but the wrong length counts as a failed attempt, and the command is sent
        /// again. Each attempt waits 200 ms, and -14 is returned after three attempts.
        /// </summary>
        public int GetVersion(ref uint version, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[1];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            // Every public command method begins with this check and returns -12 before building a
            // frame.
            if (!com.IsOpen)
            {
                return -12;
            }

            SendBuff[0] = CMD_GET_SYSTEM_INFO;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 200, CMD_GET_SYSTEM_INFO);
                if (ret == 0 && AckLength == 5)
                {
                    version = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
                else if (ret == -13)
                {
                    // An error reply puts bytes 1 to 4 into DeviceErrorCode in little-endian
                    // order, and every command method does it the same way.
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -14;
        }

        /// <summary>
        /// Sends the single reset byte and counts only a bare 1-byte reply, which is just the reply
        /// code, as success. Each attempt waits up to 2 s, and -24 is returned after three
        /// attempts.
        /// </summary>
        public int ResetDevice(ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[1];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            SendBuff[0] = CMD_RESET_DEVICE;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 2000, CMD_RESET_DEVICE);
                if (ret == 0 && AckLength == 1)
                {
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -24;
        }

        /// <summary>
        /// Sends a 4-byte frame: the command followed by three zero bytes. A 2-byte reply carries
        /// the mode in byte 1. Each attempt waits 200 ms, and -26 is returned after three attempts.
        /// </summary>
        public int GetSystemType(ref byte systemType, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 4);

            SendBuff[0] = CMD_GET_SYSTEM_MODE;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 4);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 200, CMD_GET_SYSTEM_MODE);
                if (ret == 0 && AckLength == 2)
                {
                    systemType = AckBuff[1];
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Requests one 256-byte page by index. The reply must be 258 bytes long, echo the index in
        /// byte 1 and carry the page from byte 2. A 512-byte AckBuff is used because GetAckPacket
        /// drops replies larger than the buffer. data must hold at least 256 bytes, and each
        /// attempt waits up to 2 s.
        /// </summary>
        public int GetProductInfoPage(byte index, ref byte[] data, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[32];
            byte[] AckBuff = new byte[512];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_GET_PRODUCT_INFO_PAGE;
            SendBuff[1] = index;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 2);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 2000, CMD_GET_PRODUCT_INFO_PAGE);
                if (ret == 0 && AckLength == (2 + 256) && AckBuff[1] == index)
                {
                    Array.Copy(AckBuff, 2, data, 0, 256);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Announces a firmware image of size bytes, sent in little-endian order in bytes 1 to 4;
        /// for example 0x00012345 goes out as 45 23 01 00. The device has up to 15 s per attempt to
        /// answer with 7 bytes: the size echoed back and a 16-bit block size. The block size is
        /// returned only if the echo matches and it is a multiple of 256, the packet size of
        /// SendDataPacketFw; a block of 4096 means 16 packets. -16 is returned after three
        /// attempts.
        /// </summary>
        public int UpdateStartFw(int size, ref ushort BlockSize, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_UPDATE_START_FW;
            SendBuff[1] = (byte)size;
            SendBuff[2] = (byte)(size >> 8);
            SendBuff[3] = (byte)(size >> 16);
            SendBuff[4] = (byte)(size >> 24);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 5);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 15000, CMD_UPDATE_START_FW);
                if (ret == 0 && AckLength == 7)
                {
                    int DstSize = (AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    ushort DstBlockSize = (ushort)(AckBuff[6] << 8 | AckBuff[5]);

                    // A wrong echoed size or block size counts as a failed attempt, so the start
                    // command is sent again.
                    if (DstSize == size && DstBlockSize % 256 == 0)
                    {
                        BlockSize = DstBlockSize;
                        return ret;
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -16;
        }

        /// <summary>
        /// Asks which block the device wants next. The 4-byte reply gives a flag in byte 1 and the
        /// block index in little-endian order in bytes 2 and 3. Each attempt waits 500 ms, and -17
        /// is returned after three attempts.
        /// </summary>
        public int GetBlockIndexFw(ref byte FinishAllBlockFlg, ref ushort BlockIndex, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_GET_BLOCK_INDEX_FW;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_GET_BLOCK_INDEX_FW);
                if (ret == 0 && AckLength == 4)
                {
                    FinishAllBlockFlg = AckBuff[1];
                    BlockIndex = (ushort)(AckBuff[3] << 8 | AckBuff[2]);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -17;
        }

        /// <summary>
        /// Sends one packet: the packet index followed by exactly 256 bytes of data, which must be
        /// at least that long. No reply is awaited, so the method returns 0 once the frame is
        /// written, and packets the device missed come back later in the lost-packet list of
        /// CheckBlockFw.
        /// </summary>
        public int SendDataPacketFw(byte PacketIndex, byte[] data)
        {
            byte[] SendBuff = new byte[512];

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 512);

            SendBuff[0] = CMD_SEND_DATA_PACKET_FW;
            SendBuff[1] = PacketIndex;
            Array.Copy(data, 0, SendBuff, 2, 256);

            SendPacket(SendBuff, 2 + 256);

            return 0;
        }

        /// <summary>
        /// Sends the block checksum in little-endian order and reads the device's status from byte
        /// 1. Status 0 or 2 must come in a bare 2-byte reply and is passed back with no lost
        /// packets. Status 1 must be followed by lost packet indexes, which are copied into
        /// LostPacket if they fit. Any other reply shape triggers a retry, and -18 is returned
        /// after three 2 s attempts. For example, the reply A3 01 04 07 gives LostPacketCnt 2, with
        /// packets 4 and 7 to resend.
        /// </summary>
        public int CheckBlockFw(uint BlockCrc, ref byte FinishAllPacketFlg,
            ref byte[] LostPacket, ref int LostPacketCnt, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_CHECK_BLOCK_FW;
            SendBuff[1] = (byte)BlockCrc;
            SendBuff[2] = (byte)(BlockCrc >> 8);
            SendBuff[3] = (byte)(BlockCrc >> 16);
            SendBuff[4] = (byte)(BlockCrc >> 24);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 5);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 2000, CMD_CHECK_BLOCK_FW);
                if (ret == 0 && AckLength >= 2)
                {
                    // Status 0 or 2 with extra bytes does not return here; it falls through to the
                    // status-1 test, fails it, and the attempt is repeated.
                    if (AckBuff[1] == 0 || AckBuff[1] == 2)
                    {
                        if (AckLength == 2)
                        {
                            FinishAllPacketFlg = AckBuff[1];
                            LostPacketCnt = 0;
                            return ret;
                        }

                    }

                    // The lost list is accepted only when it is non-empty and fits in the caller's
                    // LostPacket array; otherwise the check is sent again.
                    if (AckBuff[1] == 1 && AckLength > 2 && AckLength - 2 <= LostPacket.Length)
                    {
                        Array.Copy(AckBuff, 2, LostPacket, 0, AckLength - 2);
                        FinishAllPacketFlg = 1;
                        LostPacketCnt = AckLength - 2;
                        return ret;
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -18;
        }

        /// <summary>
        /// Sends the command followed by the 16-byte MD5, 17 bytes in all; MD5 must hold at least
        /// 16 bytes. The result byte of a 2-byte reply is passed back in CrcResult, and the method
        /// returns 0 whatever that byte holds. Each attempt waits 500 ms, and -26 is returned after
        /// three attempts.
        /// </summary>
        public int FinishUpdateFw(byte[] MD5, ref byte CrcResult, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }
            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_FINISH_UPDATE_FW;
            Array.Copy(MD5, 0, SendBuff, 1, 16);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 16 + 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_FINISH_UPDATE_FW);
                if (ret == 0 && AckLength == 2)
                {
                    CrcResult = AckBuff[1];
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// The same exchange as UpdateStartFw, using the FS command code: the size must be echoed
        /// and the block size must be a multiple of 256, with up to 15 s per attempt and -16 after
        /// three.
        /// </summary>
        public int UpdateStartFs(int size, ref ushort BlockSize, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_UPDATE_START_FS;
            SendBuff[1] = (byte)size;
            SendBuff[2] = (byte)(size >> 8);
            SendBuff[3] = (byte)(size >> 16);
            SendBuff[4] = (byte)(size >> 24);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 5);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 15000, CMD_UPDATE_START_FS);
                if (ret == 0 && AckLength == 7)
                {
                    int DstSize = (AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    ushort DstBlockSize = (ushort)(AckBuff[6] << 8 | AckBuff[5]);

                    if (DstSize == size && DstBlockSize % 256 == 0)
                    {
                        BlockSize = DstBlockSize;
                        return ret;
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -16;
        }

        /// <summary>
        /// The same exchange as GetBlockIndexFw, using the FS command code: a 4-byte reply with a
        /// flag and a little-endian index, 500 ms per attempt.
        /// </summary>
        public int GetBlockIndexFs(ref byte FinishAllBlockFlg, ref ushort BlockIndex, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_GET_BLOCK_INDEX_FS;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_GET_BLOCK_INDEX_FS);
                if (ret == 0 && AckLength == 4)
                {
                    FinishAllBlockFlg = AckBuff[1];
                    BlockIndex = (ushort)(AckBuff[3] << 8 | AckBuff[2]);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -17;
        }

        /// <summary>
        /// The same as SendDataPacketFw, using the FS code, and also without waiting for a reply.
        /// Unlike firmware packets, this frame is written to the transmit log by SendPacket.
        /// </summary>
        public int SendDataPacketFs(byte PacketIndex, byte[] data)
        {
            byte[] SendBuff = new byte[512];

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 512);

            SendBuff[0] = CMD_SEND_DATA_PACKET_FS;
            SendBuff[1] = PacketIndex;
            Array.Copy(data, 0, SendBuff, 2, 256);

            SendPacket(SendBuff, 2 + 256);

            return 0;
        }

        /// <summary>
        /// The same status handling as CheckBlockFw, using the FS code, but each attempt waits only
        /// 1 s.
        /// </summary>
        public int CheckBlockFs(uint BlockCrc, ref byte FinishAllPacketFlg,
            ref byte[] LostPacket, ref int LostPacketCnt, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_CHECK_BLOCK_FS;
            SendBuff[1] = (byte)BlockCrc;
            SendBuff[2] = (byte)(BlockCrc >> 8);
            SendBuff[3] = (byte)(BlockCrc >> 16);
            SendBuff[4] = (byte)(BlockCrc >> 24);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 5);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1000, CMD_CHECK_BLOCK_FS);
                if (ret == 0 && AckLength >= 2)
                {
                    if (AckBuff[1] == 0 || AckBuff[1] == 2)
                    {
                        if (AckLength == 2)
                        {
                            FinishAllPacketFlg = AckBuff[1];
                            LostPacketCnt = 0;
                            return ret;
                        }

                    }

                    if (AckBuff[1] == 1 && AckLength > 2 && AckLength - 2 <= LostPacket.Length)
                    {
                        Array.Copy(AckBuff, 2, LostPacket, 0, AckLength - 2);
                        FinishAllPacketFlg = 1;
                        LostPacketCnt = AckLength - 2;
                        return ret;
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -18;
        }

        /// <summary>
        /// The same exchange as FinishUpdateFw, using the FS code: the 16-byte MD5 is sent and a
        /// 2-byte reply returns the result byte.
        /// </summary>
        public int FinishUpdateFs(byte[] MD5, ref byte CrcResult, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }
            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_FINISH_UPDATE_FS;
            Array.Copy(MD5, 0, SendBuff, 1, 16);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 16 + 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_FINISH_UPDATE_FS);
                if (ret == 0 && AckLength == 2)
                {
                    CrcResult = AckBuff[1];
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Always sends 17 bytes: the command, FsId and 15 zero bytes. The reply must be 47 bytes
        /// long and echo FsId in byte 1. It gives the status in byte 2, the size in little-endian
        /// order in bytes 3 to 6, and a 40-byte name from byte 7. All 40 name bytes are decoded as
        /// UTF-8, so zero padding stays in FileName as NUL characters.
        /// </summary>
        public int GetFsFileInfo(byte FsId, ref byte FileStatus, ref uint FileSize, ref string FileName, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }
            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_GET_FS_FILE_INFO;
            SendBuff[1] = FsId;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 16 + 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 200, CMD_GET_FS_FILE_INFO);
                if (ret == 0 && AckLength == (2 + 4 + 40 + 1) && AckBuff[1] == FsId)
                {
                    FileStatus = AckBuff[2];
                    FileSize = (uint)(AckBuff[6] << 24 | AckBuff[5] << 16 | AckBuff[4] << 8 | AckBuff[3]);
                    FileName = Encoding.UTF8.GetString(AckBuff, 7, 40);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Sends only the command byte and takes the language code from byte 1 of a 2-byte reply.
        /// Each attempt waits 200 ms, and -26 is returned after three attempts.
        /// </summary>
        public int GetSystemLanguage(byte FsId, ref byte SystemLanguage, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_GET_SYS_LANGUAGE;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 200, CMD_GET_SYS_LANGUAGE);
                if (ret == 0 && AckLength == 2)
                {
                    SystemLanguage = AckBuff[1];
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Expects a 17-byte reply and passes the reply buffer, starting at offset 1, to
        /// ExportHelper.GetCString to produce modelName. Each attempt waits 200 ms.
        /// </summary>
        public int GetCurrentModelName(ref string modelName, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_GET_CURRENT_MODEL_NAME;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 200, CMD_GET_CURRENT_MODEL_NAME);
                if (ret == 0 && AckLength == 17)
                {
                    modelName = ExportHelper.GetCString(AckBuff, 1);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Starts a file transfer with a 46-byte request: the command, FileId, the size in
        /// little-endian order in bytes 2 to 5, and the name as UTF-8 in a 40-byte field. The
        /// 8-byte reply must echo FileId and the size and give a block size that is a multiple of
        /// 256. Each attempt waits up to 15 s, and -16 is returned after three attempts.
        /// </summary>
        public int UpdateStartFile(int size, ref ushort BlockSize, ref uint DeviceErrorCode, byte FileId, string FileName)
        {
            byte[] SendBuff = new byte[50];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            byte[] NameBuff = new byte[40];
            byte[] filenameBytes = Encoding.UTF8.GetBytes(FileName);
            // The copy length is the smaller of the encoded name and 40, so a short name is padded
            // with zeros and a long one is cut at 40 bytes.
            Array.Copy(filenameBytes, NameBuff, filenameBytes.Length < NameBuff.Length ? filenameBytes.Length : NameBuff.Length);

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_UPDATE_START_FILE;
            SendBuff[1] = FileId;
            SendBuff[2] = (byte)size;
            SendBuff[3] = (byte)(size >> 8);
            SendBuff[4] = (byte)(size >> 16);
            SendBuff[5] = (byte)(size >> 24);
            Array.Copy(NameBuff, 0, SendBuff, 6, NameBuff.Length);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, NameBuff.Length + 6);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 15000, CMD_UPDATE_START_FILE);
                if (ret == 0 && AckLength == 8)
                {
                    byte ackFileId = AckBuff[1];
                    // The file reply is one byte longer than the firmware and FS replies because
                    // of the echoed FileId, so the size starts at byte 2 and the block size at
                    // byte 6.
                    int ackSize = (AckBuff[5] << 24 | AckBuff[4] << 16 | AckBuff[3] << 8 | AckBuff[2]);
                    ushort ackBlockSize = (ushort)(AckBuff[7] << 8 | AckBuff[6]);
                    if (ackFileId == FileId && ackSize == size && ackBlockSize % 256 == 0)
                    {
                        BlockSize = ackBlockSize;
                        return ret;
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -16;
        }

        /// <summary>
        /// The same exchange as GetBlockIndexFw, using the FILE command code.
        /// </summary>
        public int GetBlockIndexFile(ref byte FinishAllBlockFlg, ref ushort BlockIndex, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_GET_BLOCK_INDEX_FILE;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_GET_BLOCK_INDEX_FILE);
                if (ret == 0 && AckLength == 4)
                {
                    FinishAllBlockFlg = AckBuff[1];
                    BlockIndex = (ushort)(AckBuff[3] << 8 | AckBuff[2]);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -17;
        }

        /// <summary>
        /// The same as SendDataPacketFw, using the FILE code: 256 data bytes and no reply awaited,
        /// and the frame is logged.
        /// </summary>
        public int SendDataPacketFile(byte PacketIndex, byte[] data)
        {
            byte[] SendBuff = new byte[512];

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 512);

            SendBuff[0] = CMD_SEND_DATA_PACKET_FILE;
            SendBuff[1] = PacketIndex;
            Array.Copy(data, 0, SendBuff, 2, 256);

            SendPacket(SendBuff, 2 + 256);

            return 0;
        }

        /// <summary>
        /// The same status handling as CheckBlockFw, using the FILE code, with 1 s per attempt.
        /// </summary>
        public int CheckBlockFile(uint BlockCrc, ref byte FinishAllPacketFlg,
            ref byte[] LostPacket, ref int LostPacketCnt, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_CHECK_BLOCK_FILE;
            SendBuff[1] = (byte)BlockCrc;
            SendBuff[2] = (byte)(BlockCrc >> 8);
            SendBuff[3] = (byte)(BlockCrc >> 16);
            SendBuff[4] = (byte)(BlockCrc >> 24);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 5);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1000, CMD_CHECK_BLOCK_FILE);
                if (ret == 0 && AckLength >= 2)
                {
                    if (AckBuff[1] == 0 || AckBuff[1] == 2)
                    {
                        if (AckLength == 2)
                        {
                            FinishAllPacketFlg = AckBuff[1];
                            LostPacketCnt = 0;
                            return ret;
                        }

                    }

                    if (AckBuff[1] == 1 && AckLength > 2 && AckLength - 2 <= LostPacket.Length)
                    {
                        Array.Copy(AckBuff, 2, LostPacket, 0, AckLength - 2);
                        FinishAllPacketFlg = 1;
                        LostPacketCnt = AckLength - 2;
                        return ret;
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -18;
        }

        /// <summary>
        /// The same exchange as FinishUpdateFw, using the FILE code.
        /// </summary>
        public int FinishUpdateFile(byte[] MD5, ref byte CrcResult, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }
            Array.Clear(SendBuff, 0, 17);

            SendBuff[0] = CMD_FINISH_UPDATE_FILE;
            Array.Copy(MD5, 0, SendBuff, 1, 16);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 16 + 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_FINISH_UPDATE_FILE);
                if (ret == 0 && AckLength == 2)
                {
                    CrcResult = AckBuff[1];
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }


        /// <summary>
        /// Checksum of the first blockSize bytes: they are read as little-endian 32-bit words and
        /// XORed together, with a partial last word padded by zero bytes. For example, bytes 01 02
        /// 03 04 05 give the words 0x04030201 and 0x00000005, and the result 0x04030204. A
        /// blockSize of 0 gives 0, and blockBuf must hold at least blockSize bytes.
        /// </summary>
        public static uint CalculateCRC(byte[] blockBuf, int blockSize)
        {
            // Three spare bytes let the loop read a whole word past a partial tail; a new array
            // starts zeroed, so the padding is zero.
            byte[] readBuf = new byte[blockSize + 3];

            Array.Clear(readBuf, 0, blockSize);
            Array.Copy(blockBuf, 0, readBuf, 0, blockSize);

            uint ret = 0;

            // (blockSize + 3) / 4 rounds up to whole words, so 5 bytes need 2 words and 8 bytes
            // need 2.
            for (int i = 0; i < ((blockSize + 3) / 4); i++) {
                uint value = 0;

                value = readBuf[i * 4 + 0];
                value |= (uint)(readBuf[i * 4 + 1] << 8);
                value |= (uint)(readBuf[i * 4 + 2] << 16);
                value |= (uint)(readBuf[i * 4 + 3] << 24);

                ret = ret ^ value;
            }

            return ret;
        }

        /// <summary>
        /// Requests the model header. The reply must be exactly 5 + HeadSize bytes: the command, a
        /// 4-byte checksum in little-endian order, then the header. HeadInfo is filled only if
        /// CalculateCRC over the header equals that checksum; otherwise the request is sent again.
        /// HeadSize must be at most 95 for the reply to fit the 100-byte AckBuff. Each attempt
        /// waits 1.2 s, and -26 is returned after three attempts.
        /// </summary>
        public int ModelDataExportStart(ref byte[] HeadInfo, int HeadSize, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[100];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            uint srcCrc;

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_MODEL_EXPORT_START;
            
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 0 + 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1200, CMD_MODEL_EXPORT_START);
                if (ret == 0 && AckLength == (4 + 1 + HeadSize))
                {
                    uint dstCrc;
                    byte[] readBuf;

                    dstCrc = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    readBuf = new byte[HeadSize];
                    Array.Copy(AckBuff, 5, readBuf, 0, HeadSize);
                    srcCrc = CalculateCRC(readBuf, HeadSize);
                    if (srcCrc == dstCrc) {
                        Array.Copy(AckBuff, 5, HeadInfo, 0, HeadSize);

                        return ret;
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Requests block blockIndex of the model data. The reply is 6 + blockSize bytes: the
        /// command, the echoed index, a 4-byte checksum in bytes 2 to 5, and the data from byte 6,
        /// so blockSize must be at most 94 to fit AckBuff. blockBuf is filled only when the index
        /// and the checksum both match; a mismatch triggers a retry.
        /// </summary>
        public int ModelDataExportData(byte blockIndex, int blockSize, ref byte[] blockBuf, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[100];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            uint srcCrc;

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_MODEL_EXPORT_DATA;
            SendBuff[1] = blockIndex;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 0 + 2);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1200, CMD_MODEL_EXPORT_DATA);
                if (ret == 0 && AckLength == (4 + 1 + blockSize + 1))
                {
                    uint dstCrc;
                    byte[] readBuf;
                    if (AckBuff[1] == blockIndex)
                    {
                        dstCrc = (uint)(AckBuff[5] << 24 | AckBuff[4] << 16 | AckBuff[3] << 8 | AckBuff[2]);
                        readBuf = new byte[blockSize];
                        Array.Copy(AckBuff, 6, readBuf, 0, blockSize);
                        srcCrc = CalculateCRC(readBuf, blockSize);
                        if (srcCrc == dstCrc)
                        {
                            Array.Copy(AckBuff, 6, blockBuf, 0, blockSize);

                            return ret;
                        }
                    }
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Ends the export and passes back byte 1 of the 2-byte reply in result; the method returns
        /// 0 whatever that byte holds.
        /// </summary>
        public int ModelDataExportFinish(ref byte result, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[100];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }
            
            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_MODEL_EXPORT_FINISH;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 0 + 1);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1200, CMD_MODEL_EXPORT_FINISH);
                if (ret == 0 && AckLength == 2)
                {
                    result = AckBuff[1];
                    
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Sends the command, the CalculateCRC checksum of the header in little-endian order, and
        /// HeadSize header bytes; HeadSize must be at most 95 to fit the 100-byte SendBuff. The
        /// device's status byte is passed back in result, and 0 is returned whatever its value, so
        /// reading that status is left to the caller.
        /// </summary>
        public int ModelDataImportStart(byte[] HeadInfo, int HeadSize, ref byte result, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[100];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            uint srcCrc;
            int ret;

            // The checksum is computed once before the loop, so every retry sends an identical
            // payload.
            srcCrc = CalculateCRC(HeadInfo, HeadSize);

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_MODEL_IMPORT_START;
            SendBuff[1] = (byte)srcCrc;
            SendBuff[2] = (byte)(srcCrc >> 8);
            SendBuff[3] = (byte)(srcCrc >> 16);
            SendBuff[4] = (byte)(srcCrc >> 24);
            Array.Copy(HeadInfo, 0, SendBuff, 5, HeadSize);

            for (int i = 0; i < 3; i++)
            {
                SendPacket(SendBuff, 0 + 1 + 4 + HeadSize);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1200, CMD_MODEL_IMPORT_START);
                if (ret == 0 && AckLength == 2)
                {
                    result = AckBuff[1];

                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Sends the command, blockIndex, the CalculateCRC checksum of the block in little-endian
        /// order, and blockSize data bytes, so blockSize must be at most 94 to fit SendBuff. The
        /// status byte of a 2-byte reply is passed back in result.
        /// </summary>
        public int ModelDataImportData(byte blockIndex, int blockSize, byte[] blockBuf, ref byte result, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[100];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            uint srcCrc;
            int ret;

            srcCrc = CalculateCRC(blockBuf, blockSize);

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_MODEL_IMPORT_DATA;
            SendBuff[1] = blockIndex;
            SendBuff[2] = (byte)(srcCrc);
            SendBuff[3] = (byte)(srcCrc >> 8);
            SendBuff[4] = (byte)(srcCrc >> 16);
            SendBuff[5] = (byte)(srcCrc >> 24);
            Array.Copy(blockBuf, 0, SendBuff, 6, blockSize);

            for (int i = 0; i < 3; i++)
            {
                SendPacket(SendBuff, 0 + 2 + 4 + blockSize);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1200, CMD_MODEL_IMPORT_DATA);
                if (ret == 0 && AckLength == 2)
                {
                    result = AckBuff[1];

                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Ends the import by sending dataCrc, supplied by the caller, in little-endian order; the
        /// status byte of a 2-byte reply is passed back in result.
        /// </summary>
        public int ModelDataImportFinish(uint dataCrc, ref byte result, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[100];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }
            
            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_MODEL_IMPORT_FINISH;
            SendBuff[1] = (byte)dataCrc;
            SendBuff[2] = (byte)(dataCrc >> 8);
            SendBuff[3] = (byte)(dataCrc >> 16);
            SendBuff[4] = (byte)(dataCrc >> 24);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 0 + 1 + 4);
                ret = GetAckPacket(ref AckBuff, ref AckLength, 1200, CMD_MODEL_IMPORT_FINISH);
                if (ret == 0 && AckLength == 2)
                {
                    result = AckBuff[1];

                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /* 获取测试是否合格 */
        public int GetTestResult(ref byte testResult, ref uint DeviceErrorCode)
        {
            // Sends the command padded to 4 bytes and passes back byte 1 of a 2-byte reply in
            // testResult. Each attempt waits 200 ms, and -26 is returned after three attempts.
            byte[] SendBuff = new byte[17];
            byte[] AckBuff1 = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 4);

            SendBuff[0] = CMD_GET_TEST_RESULT;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 4);
                ret = GetAckPacket(ref AckBuff1, ref AckLength, 200, CMD_GET_TEST_RESULT);
                if (ret == 0 && AckLength == 2)
                {
                    testResult = AckBuff1[1];
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff1[4] << 24 | AckBuff1[3] << 16 | AckBuff1[2] << 8 | AckBuff1[1]);
                    return ret;
                }
            }

            return -26;
        }

        /* 获取测试详细信息 */
        public int GetTestInfo(ref byte[] testInfo, ref uint DeviceErrorCode)
        {
            // Copies everything after the reply code into testInfo when it fits. No fixed reply
            // length is required, so any length up to testInfo.Length + 1 is accepted.
            byte[] SendBuff = new byte[17];
            byte[] AckBuff1 = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 4);

            SendBuff[0] = CMD_GET_TEST_INFO;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 4);
                ret = GetAckPacket(ref AckBuff1, ref AckLength, 200, CMD_GET_TEST_INFO);
                if (ret == 0 && AckLength - 1 <= testInfo.Length)
                {
                    Array.Copy(AckBuff1, 1, testInfo, 0, AckLength - 1);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff1[4] << 24 | AckBuff1[3] << 16 | AckBuff1[2] << 8 | AckBuff1[1]);
                    return ret;
                }
            }

            return -26;
        }

        /* 写入设备信息 */
        public int WriteDeviceInfo(in byte[] deviceInfo, ref uint DeviceErrorCode)
        {
            // Sends the command followed by all of deviceInfo, which must be at most 99 bytes to
            // fit SendBuff. Success is a bare 1-byte reply, and each attempt waits 1 s.
            byte[] SendBuff = new byte[100];
            byte[] AckBuff1 = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, deviceInfo.Length + 1);

            SendBuff[0] = CMD_WRITE_DEVICE_INFO;
            Array.Copy(deviceInfo, 0, SendBuff, 1, deviceInfo.Length);
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, deviceInfo.Length + 1);
                ret = GetAckPacket(ref AckBuff1, ref AckLength, 1000, CMD_WRITE_DEVICE_INFO);
                if (ret == 0 && AckLength == 1)
                {
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff1[4] << 24 | AckBuff1[3] << 16 | AckBuff1[2] << 8 | AckBuff1[1]);
                    return ret;
                }
            }

            return -26;
        }
        /// <summary>
        /// Sends the command padded to 4 bytes and expects a bare 1-byte reply, waiting up to 1 s
        /// per attempt, with -26 after three attempts.
        /// </summary>
        public int JunpToFactory(ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff1 = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, 4);

            SendBuff[0] = CMD_JUMP_TO_FACTORY;
            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 4);
                ret = GetAckPacket(ref AckBuff1, ref AckLength, 1000, CMD_JUMP_TO_FACTORY);
                if (ret == 0 && AckLength == 1)
                {
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff1[4] << 24 | AckBuff1[3] << 16 | AckBuff1[2] << 8 | AckBuff1[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Expects a 5-byte reply and puts bytes 1 to 4 into DeviceRfId in little-endian order,
        /// waiting 500 ms per attempt.
        /// </summary>
        public int GetDeviceRfId(ref uint DeviceRfId, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff1 = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_GET_RF_ID;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff1, ref AckLength, 500, CMD_GET_RF_ID);
                if (ret == 0 && AckLength == 5)
                {
                    DeviceRfId = (uint)(AckBuff1[4] << 24 | AckBuff1[3] << 16 | AckBuff1[2] << 8 | AckBuff1[1]);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff1[4] << 24 | AckBuff1[3] << 16 | AckBuff1[2] << 8 | AckBuff1[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Expects a 7-byte reply and copies bytes 1 to 6 in order into DeviceCoreMac, which must
        /// hold at least 6 bytes.
        /// </summary>
        public int GetDeviceCoreMac(ref byte[] DeviceCoreMac, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[17];
            byte[] AckBuff1 = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_GET_CORE_MAC;

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, 1);
                ret = GetAckPacket(ref AckBuff1, ref AckLength, 500, CMD_GET_CORE_MAC);
                if (ret == 0 && AckLength == 7)
                {
                    Array.Copy(AckBuff1, 1, DeviceCoreMac, 0, 6);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff1[4] << 24 | AckBuff1[3] << 16 | AckBuff1[2] << 8 | AckBuff1[1]);
                    return ret;
                }
            }

            return -26;
        }

        /* 获取/设置 产品ID */
        public int GetProductID(ref byte[] info, ref uint DeviceErrorCode)
        {
            // Sends the first 4 bytes of info and, on a 5-byte reply, overwrites those same 4
            // bytes with the device's answer, so info is both input and output and must hold at
            // least 4 bytes.
            byte[] SendBuff = new byte[32];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_GET_PRODUCT_ID;
            Array.Copy(info, 0, SendBuff, 1, 4);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, (1 + 4));
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_GET_PRODUCT_ID);
                if (ret == 0 && AckLength == (1 + 4))
                {
                    Array.Copy(AckBuff, 1, info, 0, 4);
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }

        /// <summary>
        /// Sends the first 4 bytes of info. The status byte from a 2-byte reply overwrites info[0],
        /// and info[1] to info[3] keep the values that were sent.
        /// </summary>
        public int SendAuthorizationInfo(ref byte[] info, ref uint DeviceErrorCode)
        {
            byte[] SendBuff = new byte[32];
            byte[] AckBuff = new byte[100];
            int AckLength = 0;

            if (!com.IsOpen)
            {
                return -12;
            }

            Array.Clear(SendBuff, 0, SendBuff.Length);

            SendBuff[0] = CMD_SEND_AUTHORIZATION_INFO;
            Array.Copy(info, 0, SendBuff, 1, 4);

            for (int i = 0; i < 3; i++)
            {
                int ret;

                SendPacket(SendBuff, (1 + 4));
                ret = GetAckPacket(ref AckBuff, ref AckLength, 500, CMD_SEND_AUTHORIZATION_INFO);
                if (ret == 0 && AckLength == 2)
                {
                    info[0] = AckBuff[1];
                    return ret;
                }
                else if (ret == -13)
                {
                    DeviceErrorCode = (uint)(AckBuff[4] << 24 | AckBuff[3] << 16 | AckBuff[2] << 8 | AckBuff[1]);
                    return ret;
                }
            }

            return -26;
        }
    }
}
