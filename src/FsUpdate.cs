/*
 * Sends a file-system image to a device over a serial port. It follows the same sequence as
 * FirmwareUpdate (authorize, connect, block transfer, MD5 finish) through the Fs variants of the
 * Protocal calls. Before sending, UpdateFilesystemProcess builds a buffer 512 bytes longer than
 * the file. It decodes a 4-byte offset from a copy of the first 512 bytes and inserts the 512-byte
 * section found from that offset right after the header. Block slicing, checksums, packet resends
 * and error codes work as in FirmwareUpdate. No device reset follows a successful transfer.
 */
using System;
using System.Windows.Forms;
using System.IO.Ports;
using System.Security.Cryptography;
using System.Runtime.CompilerServices;
using Newtonsoft.Json.Linq;
using System.IO;

namespace S10_Factory_Update_Tool
{
    /// <summary>
    /// Callers set the port and file with SetUpdataParameter before calling
    /// UpdateFileSystemTopLevel. The public fields below hold progress and the final result.
    /// </summary>
    class FsUpdate
    {
        public string UpdataComName;
        public string UpdataFileName;
        public string ExpectBaudrate;

        private uint DeviceVersion;
        /// <summary>
        /// Written through ref by every Protocal call in a run. The catch in
        /// UpdateFileSystemTopLevel reads its upper bits after a failure.
        /// </summary>
        private uint DeviceErrCode=0;

        public int DOWNLOAD_SUCCESS = 1;
        public int DOWNLOAD_FAILED = 2;
        public int DownloadStage;
        public int DownloadPercent;
        /// <summary>
        /// Has no initializer and so stays 0, apart from the values 1 and 2 used for the end
        /// states.
        /// </summary>
        public int DOWNLOAD_PROGRESSING;
        public string ResultWord;
        const int DataCntInOnePacket = 256;

        /// <summary>
        /// Byte position, inside the decoded 512-byte header copy, of the offset read by
        /// BitConverter. Position 298 lies 42 bytes into the second half, which is the half rebuilt
        /// by the XOR loop.
        /// </summary>
        const int DATA_OFFSET_OFFSET = 298;

        public void SetUpdataParameter(string ComName, string FileName)
        {
            this.UpdataComName = ComName;
            this.UpdataFileName = FileName;
            this.ExpectBaudrate = "";
        }

        public bool UpdateFileSystemTopLevel()
        {
            // Any value other than 0 left here by the handler counts as a refusal.
            byte AuthorizationStatus = 1;
            AuthorizationMessage authorizationMessageObject = new AuthorizationMessage();
            // Authorization happens before UpdateFileSystem opens its own Protocal on the port.
            // Both failure kinds throw before DownloadStage is set.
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
                ret1 = UpdateFileSystem(UpdataComName, UpdataFileName, ExpectBaudrate);
                if (ret1 == 0)
                {
                    ResultWord = "Update successfully";
                    DownloadStage = DOWNLOAD_SUCCESS;
          
                }
                else
                {
                    ResultWord = "Update failed，error number：" + ret1.ToString();
                    DownloadStage = DOWNLOAD_FAILED;
                    // Thrown inside the try, so the catch below replaces ResultWord and the
                    // message with its own.
                    throw new Exception(Lang.Get("msg_download_failed"));
                }
                string DeviceStatus = "";
                Logger.DownloadResultShow(ret1, DeviceErrCode, DeviceStatus);
            }
            catch (Exception ex)
            {
                ResultWord = ex.ToString();
                DownloadStage = DOWNLOAD_FAILED;
                Logger.DownloadResultShow(0, 0, ex.ToString());

                // A device code from 25600 to 25855 shifts down to 100 and selects the
                // not-authorized message. Everything else, including 0, gives the generic error.
                if ((DeviceErrCode >> 8) == 100)
                {
                    throw new Exception(Lang.Get("msg_dev_not_authorized"));
                }
                else
                {
                    throw new Exception(Lang.Get("msg_download_error"));
                }
            }

            return true;
        }


        /// <summary>
        /// Same packet loop as in FirmwareUpdate, using SendDataPacketFs and CheckBlockFs. Each
        /// round sends the marked 256-byte packets and then asks the device for the block state. It
        /// ends on state 0, resends listed packets on state 1, and resends all packets on state 2
        /// for at most two retries.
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
                        ret = protocal.SendDataPacketFs((byte)j, BlockDataPacket);
                        if (ret != 0)
                        {
                            return ret;
                        }
                    }
                }
          
                byte block_crc_state = 0;
                byte[] pkt_index_arr = new byte[PacketCnt];
                int pkt_index_err_cnt = 0;
                // pkt_index_err_cnt tells how many entries of pkt_index_arr are valid for this
                // round.
                ret = protocal.CheckBlockFs(BlockCrc, ref block_crc_state, ref pkt_index_arr, ref pkt_index_err_cnt, ref DeviceErrorCode);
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
                    // Clearing first means only the listed packets go out again. Any listed index
                    // at or beyond PacketCnt returns -21.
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
                    // The third state-2 answer for the same block returns -23. Unknown states loop
                    // again with the marks unchanged.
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
        /// Rebuilds the image with an extra 512-byte section and runs the same start, block request
        /// and finish exchange as the firmware path. The size sent to the device, the MD5 and the
        /// block slicing all use the rebuilt buffer, not the file as read.
        /// </summary>
        private int UpdateFilesystemProcess(Protocal protocal, byte[] source_buff, int  source_size)
        {
            int ret;
            ushort block_size = 0;
            byte[] md5 = new byte[16];

            /*modify bak and comment info*/

            byte[] BAK_AND_COMMENT_INFO = new byte[512];
            // Only a copy of the first 512 bytes is decoded; source_buff itself is never changed.
            // A file shorter than 512 bytes makes this copy throw, which the top level reports as
            // msg_download_error.
            Array.Copy(source_buff, 0, BAK_AND_COMMENT_INFO, 0, 512);
            for (int i = 0; i < DataCntInOnePacket; i++)
            {
                // Each byte of the second 256 is XORed with the matching byte of the first 256, in
                // place in the copy. For example, 0x5A in byte 0 and 0x3C in byte 256 leave 0x66
                // in byte 256. The first half stays as read.
                BAK_AND_COMMENT_INFO[i+ DataCntInOnePacket] = (byte)(BAK_AND_COMMENT_INFO[i] ^ BAK_AND_COMMENT_INFO[i + DataCntInOnePacket]);
            }
            int comment_info_data_offset = BitConverter.ToInt32(BAK_AND_COMMENT_INFO, DATA_OFFSET_OFFSET);
            // Offset must leave room for the 512-byte section read from offset + 512; e.g. for a
            // 4096-byte file it must be from 0 to 3072, or -512 is returned.
            if (comment_info_data_offset < 0 || comment_info_data_offset > source_size - 1024)
            {
                return -512;
            }

            // The new layout is file bytes 0 to 511, then the 512 bytes from offset + 512, then
            // file bytes 512 to the end. For a 4096-byte file with offset 1000, that is source
            // 0-511, 1512-2023 and 512-4095, 4608 bytes in all. The inserted section also stays in
            // its place within the copied tail.
            int buff_size = source_size + 512;
            byte[] buff = new byte[buff_size];
            Array.Copy(source_buff, 0, buff, 0, 512);
            Array.Copy(source_buff, comment_info_data_offset + 512, buff, 512, 512);
            Array.Copy(source_buff, 512, buff, 1024, source_size - 512);

            using (System.Security.Cryptography.MD5 md = System.Security.Cryptography.MD5.Create())
            {
                // The MD5 covers the rebuilt buffer, so the device receives a hash of exactly what
                // the blocks carry.
                md5 = md.ComputeHash(buff);
            }

            // The device is told buff_size, the rebuilt length, and replies with the block size.
            ret = protocal.UpdateStartFs(buff_size, ref block_size, ref DeviceErrCode);
            if (ret != 0)
            {
                return ret;
            }

            // Ceiling division over the rebuilt length. A 4608-byte buffer with 4096-byte blocks
            // gives block_cnt 2.
            ushort block_cnt = (ushort)(buff_size / block_size);
            if ((buff_size % block_size) != 0)
            {
                block_cnt++;
            }
            ushort block_list_cnt = 0;
            ushort[] block_index = new ushort[block_cnt];
            byte block_state = 0;
            ushort block_index_tmp = 0;
            while (true)
            {
                ret = protocal.GetBlockIndexFs(ref block_state, ref block_index_tmp, ref DeviceErrCode);
                if (ret != 0)
                {
                    return ret;
                }
                // State 0 ends the loop and state 1 supplies the next index. Larger states return
                // -19, and out-of-range indexes return -20.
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
                            // In the 4608-byte example, the last block carries 4608 % 4096 = 512
                            // bytes. An exact multiple gives 0 here, and a full block is used
                            // instead.
                            block_size_tmp = buff_size % block_size;
                            if (block_size_tmp == 0)
                            {
                                block_size_tmp = block_size;
                            }
                        }
                        // The block is always sent at full block_size, with zero padding after a
                        // short last block.
                        byte[] block_buff = new byte[block_size];
                        Array.Clear(block_buff, 0, block_size);
                        Array.Copy(buff, block_size * block_index_tmp, block_buff, 0, block_size_tmp);
                        // XOR of little-endian 32-bit words over the padded block. This value is
                        // what CheckBlockFs compares against.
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
                        // The percentage follows the requested index: index 0 of 2 reports 50
                        // percent.
                        float process = (block_index_tmp + 1) * 100.0f / block_cnt;
                        Logger.DownloadProcess(block_index_tmp, process);
                    }
                }
            }
            byte UpdateStatus = 0;
            // A non-zero UpdateStatus after the MD5 is sent returns -22.
            ret = protocal.FinishUpdateFs(md5, ref UpdateStatus, ref DeviceErrCode);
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
        /// Opens the port, reads the device version, loads the file and runs
        /// UpdateFilesystemProcess, returning the first non-zero code. A failure to build Protocal
        /// becomes msg_port_connection_failed. After that, the finally closes the port on every
        /// path.
        /// </summary>
        private int UpdateFileSystem(string ComName, string FileName, string Baudrate)
        {
            int ret = 0;
            int source_size;
            int read_cnt = 0;
            byte[] source_buff;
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

 


                // The file is read whole. read_cnt becomes source_size in UpdateFilesystemProcess
                // and sets both the offset limit and the buffer length.
                source_size = (int)(new FileInfo(FileName).Length);
                source_buff = new byte[source_size];
                FileStreamObject = new FileStream(FileName, FileMode.Open, FileAccess.Read);
                BinaryReaderObject = new BinaryReader(FileStreamObject);
                read_cnt = BinaryReaderObject.Read(source_buff, 0, source_size);
                BinaryReaderObject.Close();
                // The transfer result is returned as is; no ResetDevice call follows here.
                ret = UpdateFilesystemProcess(protocalAction, source_buff, read_cnt);
                if (ret != 0)
                {
                    return ret;
                }

                //File System update not need reset device

                return ret;
            }
            finally
            {
                // Runs after both the early returns and any exception thrown during the transfer.
                protocalAction.ProtocalCloseCom();
            }
        }

    }
}
