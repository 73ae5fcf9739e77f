/*
 * Sends a firmware image file to a device over a serial port and reports the outcome.
 * UpdateFirmwareTopLevel first runs an authorization exchange. UpdateFirmware then opens a
 * Protocal on the port, reads the device version, loads the whole file into memory, hands it to
 * UpdateFirmwareProcess and resets the device. UpdateFirmwareProcess gets a block size from the
 * device and lets the device pick block indexes one at a time. It sends each block through
 * SendOneBlockData, which splits the block into 256-byte packets and resends until the device
 * accepts the block checksum. An MD5 of the image closes the transfer. Failures travel back as
 * non-zero int codes plus DeviceErrCode, and the top level turns them into exceptions.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Security.Cryptography;
using System.IO;

namespace S10_Factory_Update_Tool
{
    /// <summary>
    /// Callers set the port and file with SetUpdataParameter before calling UpdateFirmwareTopLevel.
    /// Progress and the final result are left in the public fields below.
    /// </summary>
    class FirmwareUpdate
    {
        public string UpdataComName;
        public string UpdataFileName;
        public string ExpectBaudrate;

        private uint DeviceVersion;
        /// <summary>
        /// Filled through ref by each Protocal call and shared across the whole run. After a
        /// failure it holds the code from the last device exchange, and the top level reads its
        /// upper bits.
        /// </summary>
        private uint DeviceErrCode = 0;

        public int DOWNLOAD_SUCCESS = 1;
        public int DOWNLOAD_FAILED = 2;
        public int DownloadStage;
        public int DownloadPercent;
        /// <summary>
        /// Has no initializer, so it stays 0 and differs from the success value 1 and the failed
        /// value 2 that DownloadStage ends with.
        /// </summary>
        public int DOWNLOAD_PROGRESSING;

        public string ResultWord;
        /// <summary>
        /// Packet payload size. A block is sent as size / 256 packets, so a 4096-byte block goes
        /// out as 16 packets.
        /// </summary>
        const int DataCntInOnePacket = 256;
       


        public void SetUpdataParameter(string ComName, string FileName)
        {
            this.UpdataComName = ComName;
            this.UpdataFileName = FileName;
            // Cleared on every call and then passed on unchanged to UpdateFirmware.
            this.ExpectBaudrate = "";
        }

        public bool UpdateFirmwareTopLevel()
        {
            // Starts non-zero, so the status check below fails unless the handler writes 0 into
            // it.
            byte AuthorizationStatus = 1;
            AuthorizationMessage authorizationMessageObject = new AuthorizationMessage();
            // Authorization runs before UpdateFirmware opens the port. A non-zero return means the
            // exchange itself failed, while a non-zero status means a refusal. Both cases throw
            // before any download state is touched.
            int ret = authorizationMessageObject.AuthorizationMessageHandler(UpdataComName, ref AuthorizationStatus);
            if (ret != 0)
            {
                throw new Exception(Lang.Get("msg_authorization_error"));
            }
            if (AuthorizationStatus != 0)
            {
                throw new Exception(Lang.Get("msg_authorization_failed"));
            }
            try
            {
                int ret1;
                DownloadPercent = 0;
                DownloadStage = DOWNLOAD_PROGRESSING;
                ret1 = UpdateFirmware(UpdataComName, UpdataFileName, ExpectBaudrate);
                if (ret1 == 0)
                {
                    ResultWord = "Update successfully";
                    DownloadStage = DOWNLOAD_SUCCESS;

                }
                else
                {
                    ResultWord = "Update failed，error number：" + ret1.ToString();
                    DownloadStage = DOWNLOAD_FAILED;
                    // This throw happens inside the try, so the catch below handles it too.
                    // ResultWord is replaced by the exception text, and the caller sees
                    // msg_download_error or msg_dev_not_authorized rather than
                    // msg_download_failed.
                    throw new Exception(Lang.Get("msg_download_failed"));
                }
                string DeviceStatus = "";
                // Reached only on success, so ret1 here is always 0.
                Logger.DownloadResultShow(ret1, DeviceErrCode, DeviceStatus);
            }
            catch (Exception ex)
            {
                ResultWord = ex.ToString();
                DownloadStage = DOWNLOAD_FAILED;
                Logger.DownloadResultShow(0, 0, ex.ToString());

                // The upper bits of the device error code pick the message. Any code from 25600 to
                // 25855 shifts down to 100 and reports the device as not authorized. Any other
                // value gives the generic download error, including 0 when the failure came from
                // the host side.
                if ((DeviceErrCode >> 8) == 100)
                {
                    throw new Exception(Lang.Get("msg_dev_not_authorized"));
                }
                else
                {
                    throw new Exception(Lang.Get("msg_download_error"));
                }
            }

            // Only a successful run returns here; every failure leaves by an exception.
            return true;
        }


        /// <summary>
        /// Sends one block in 256-byte packets and loops until the device accepts its checksum.
        /// Every packet goes out in the first round. After that, CheckBlockFw decides the next
        /// round: state 0 ends with 0, state 1 resends only the packets the device lists, and state
        /// 2 resends all of them. Any non-zero protocol return is passed straight back.
        /// </summary>
        private int SendOneBlockData(Protocal protocal, byte[] buff, int size, uint BlockCrc, ref uint DeviceErrorCode)
        {
            int ret;
            int RetryCnt = 0;
            int PacketCnt = size / DataCntInOnePacket;
            byte[] NeedToSendPackeIndexArray = new byte[PacketCnt];
            for (int i = 0; i < PacketCnt; i++)
            {
                NeedToSendPackeIndexArray[i] = 1;
            }
            while (true)
            {
                for (int j = 0; j < PacketCnt; j++)
                {
                    if (NeedToSendPackeIndexArray[j] == 1)
                    {
                        byte[] BlockDataPacket = new byte[DataCntInOnePacket];
                        Array.Clear(BlockDataPacket, 0, DataCntInOnePacket);
                        Array.Copy(buff, j * DataCntInOnePacket, BlockDataPacket, 0, DataCntInOnePacket);
                        // The index travels as a byte and numbers the packet within this block,
                        // not within the whole image.
                        ret = protocal.SendDataPacketFw((byte)j, BlockDataPacket);
                        if (ret != 0)
                        {
                            return ret;
                        }
                    }
                }

                byte block_crc_state = 0;
                byte[] pkt_index_arr = new byte[PacketCnt];
                int pkt_index_err_cnt = 0;
                // BlockCrc is the XOR word that UpdateFirmwareProcess computed over the padded
                // block. pkt_index_arr receives pkt_index_err_cnt indexes of packets the device
                // wants again.
                ret = protocal.CheckBlockFw(BlockCrc, ref block_crc_state, ref pkt_index_arr, ref pkt_index_err_cnt, ref DeviceErrorCode);
                if (ret != 0)
                {
                    return ret;
                }
                if (block_crc_state == 0)
                {
                    break;
                }
                else if (block_crc_state == 1)
                {
                    // All marks are cleared first, so the next pass sends only the listed packets.
                    // An index at or beyond PacketCnt aborts with -21 instead of marking outside
                    // the array.
                    Array.Clear(NeedToSendPackeIndexArray, 0, PacketCnt);
                    for (int i = 0; i < pkt_index_err_cnt; i++)
                    {
                        if (pkt_index_arr[i] < PacketCnt)
                        {
                            NeedToSendPackeIndexArray[pkt_index_arr[i]] = 1;
                        }
                        else
                        {
                            return -21;
                        }
                    }
                }
                else if (block_crc_state == 2)
                {
                    // RetryCnt counts only full resends. The first and second state-2 answers
                    // resend every packet, and the third returns -23. Any state other than 0, 1 or
                    // 2 leaves the marks as they were and loops again.
                    RetryCnt += 1;
                    if (RetryCnt >= 3)
                    {
                        return -23;
                    }
                    else
                    {
                        for (int i = 0; i < PacketCnt; i++)
                        {
                            NeedToSendPackeIndexArray[i] = 1;
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Runs the block phase of an update: start, device-driven block requests, then finish. The
        /// device chooses which block comes next through GetBlockIndexFw, and the loop ends only
        /// when the device reports state 0. Blocks may therefore be requested in any order or more
        /// than once.
        /// </summary>
        private int UpdateFirmwareProcess(Protocal protocal, byte[] buff, int size)
        {
            int ret;
            ushort block_size = 0;
            byte[] md5 = new byte[16];
            using (System.Security.Cryptography.MD5 md = System.Security.Cryptography.MD5.Create())
            {
                // The hash covers the whole buff array. It is sent only in FinishUpdateFw, after
                // the block loop ends.
                md5 = md.ComputeHash(buff);
            }

            // The device is told the image size and answers with the block size used for all the
            // slicing below.
            ret = protocal.UpdateStartFw(size, ref block_size, ref DeviceErrCode);
            if (ret != 0)
            {
                return ret;
            }

            // Ceiling division. A 10000-byte image with 4096-byte blocks gives 2 full blocks plus
            // 1, so block_cnt is 3 and the valid indexes are 0 to 2.
            ushort block_cnt = (ushort)(size / block_size);
            if ((size % block_size) != 0)
            {
                block_cnt++;
            }
            ushort block_list_cnt = 0;
            ushort[] block_index = new ushort[block_cnt];
            byte block_state = 0;
            ushort block_index_tmp = 0;
            while (true)
            {
                ret = protocal.GetBlockIndexFw(ref block_state, ref block_index_tmp, ref DeviceErrCode);
                if (ret != 0)
                {
                    return ret;
                }
                // State 0 means no more blocks are needed, and state 1 means block_index_tmp names
                // the next block. Any larger state aborts with -19, and an index past the last
                // block aborts with -20.
                if (block_state > 1)
                {
                    return -19;
                }
                else if (block_state == 0)
                {
                    break;
                }
                else //get the next block index
                {
                    if (block_index_tmp >= block_cnt)
                    {
                        return -20;
                    }
                    else
                    {
                        int block_size_tmp;
                        if (block_index_tmp != (block_cnt - 1))
                        {
                            block_size_tmp = block_size;
                        }
                        else //last block
                        {
                            // The last block copies only the bytes that remain: 10000 % 4096 =
                            // 1808 in the example above. When the size divides evenly, the
                            // remainder is 0 and a full block is copied instead.
                            block_size_tmp = size % block_size;
                            if (block_size_tmp == 0)
                            {
                                block_size_tmp = block_size;
                            }
                        }
                        // Every block is sent at the full block_size. The tail of a short last
                        // block stays zero from the fresh array.
                        byte[] block_buff = new byte[block_size];
                        Array.Clear(block_buff, 0, block_size);
                        Array.Copy(buff, block_size * block_index_tmp, block_buff, 0, block_size_tmp);
                        // The checksum is the XOR of the block read as little-endian 32-bit words.
                        // Zero padding leaves the result unchanged. For example, bytes 01 02 03 04
                        // form the word 0x04030201.
                        uint xor_word = 0;
                        for (int i = 0; i < (block_size / 4); i++)
                        {
                            uint tmp = 0;
                            tmp = block_buff[i * 4];
                            tmp |= (uint)(block_buff[i * 4 + 1]) << 8;
                            tmp |= (uint)(block_buff[i * 4 + 2]) << 16;
                            tmp |= (uint)(block_buff[i * 4 + 3]) << 24;
                            xor_word ^= tmp;
                        }
                       
                        block_index[block_list_cnt] = block_index_tmp;
                        block_list_cnt++;
                        ret = SendOneBlockData(protocal, block_buff, block_size, xor_word, ref DeviceErrCode);
                        if (ret != 0)
                        {
                            return ret;
                        }
                        // Progress comes from the block index, not from how many blocks have been
                        // sent. Index 1 of 3 reports 66.7 percent whatever order the device asks
                        // in.
                        float process = (block_index_tmp + 1) * 100.0f / block_cnt;
                        Logger.DownloadProcess(block_index_tmp, process);
                    }
                }
            }
            byte UpdateStatus = 0;
            // The MD5 is handed over here. A non-zero UpdateStatus in reply becomes -22.
            ret = protocal.FinishUpdateFw(md5, ref UpdateStatus, ref DeviceErrCode);
            if (ret != 0)
            {
                return ret;
            }
            if (UpdateStatus != 0)
            {
                return -22;
            }

            return 0;
        }

        /// <summary>
        /// Opens the port and checks that the device answers GetVersion. It then reads the file,
        /// runs the block transfer and resets the device, returning the first non-zero code met. A
        /// constructor failure becomes msg_port_connection_failed. Once the port is open, the
        /// finally closes it on every return or exception.
        /// </summary>
        private int UpdateFirmware(string ComName, string FileName, string Baudrate)
        {
            int ret = 0;
            int size;
            int read_cnt = 0;
            byte[] buff;
            FileStream FileStreamObject;
            BinaryReader BinaryReaderObject;
            Protocal protocalAction;
            try
            {
                protocalAction = new Protocal(ComName);
            }
            catch (Exception e)
            {
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }
            try
            {
                ret = protocalAction.GetVersion(ref DeviceVersion, ref DeviceErrCode);
                if (ret != 0)
                {
                    return ret;
                }
                Logger.Log("Version:" + DeviceVersion.ToString());



                // The whole file is read into memory. read_cnt, not the file length, is the size
                // passed on.
                size = (int)(new FileInfo(FileName).Length);
                buff = new byte[size];
                FileStreamObject = new FileStream(FileName, FileMode.Open, FileAccess.Read);
                BinaryReaderObject = new BinaryReader(FileStreamObject);
                read_cnt = BinaryReaderObject.Read(buff, 0, size);
                BinaryReaderObject.Close();
                ret = UpdateFirmwareProcess(protocalAction, buff, read_cnt);
                if (ret != 0)
                {
                    return ret;
                }

                // A reset is requested only after the transfer has finished with 0.
                ret = protocalAction.ResetDevice(ref DeviceErrCode);
                if (ret != 0)
                {
                    return ret;
                }

                return ret;
            }
            finally
            {
                protocalAction.ProtocalCloseCom();
            }
        }

    }
}
