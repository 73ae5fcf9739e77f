/*
 * Runs one device file-system operation over a serial port per call: uploading a file into a slot,
 * reading a slot's stored info, or reading the system language. Callers set the port, file and
 * slot with SetUpdataParameter first. After GetFileInfoSystemTopLevel, GetFsFileName and
 * GetFsFileSize report what the device returned. Each operation opens a Protocal on the port and
 * closes it in a finally block. Uploads go in blocks the device asks for one at a time, each split
 * into 256-byte packets with a XOR checksum and a resend loop, and end with an MD5 of the whole
 * file. Integer results are 0 on success and negative codes from error otherwise.
 */
using System;
using System.IO;
using System.Security.Cryptography;

namespace S10_Factory_Update_Tool
{
    class FsFileUpdata
    {
        /// <summary>
        /// Filled by GetFsFileInfo: 0 means the slot holds a file, 1 that it is absent, and any
        /// other value that it is abnormal.
        /// </summary>
        private byte FileStatus;
        private uint FileSize;
        private string FileName;

        public string UpdataComName;
        public string UpdataFileName;
        public string ExpectBaudrate;
        public byte UpdataFileId;
        private uint DeviceVersion;
        private uint DeviceErrCode;

        /// <summary>
        /// Holds DOWNLOAD_PROGRESSING while an operation runs and then DOWNLOAD_SUCCESS or
        /// DOWNLOAD_FAILED.
        /// </summary>
        public int DownloadStage;
        public int DownloadPercent;
        /// <summary>
        /// Unassigned, so it is 0 and distinct from the success value 1 and the failure value 2.
        /// </summary>
        public int DOWNLOAD_PROGRESSING;
        public int DOWNLOAD_SUCCESS = 1;
        public int DOWNLOAD_FAILED = 2;
        public string ResultWord;

        /// <summary>
        /// Packet payload size within a block; a block of blockSize bytes is split into
        /// blockSize/256 packets.
        /// </summary>
        private const int DataCntInOnePacket = 256;

        /// <summary>
        /// Must be called before any TopLevel or UpdataFile method, since they read these fields.
        /// </summary>
        public void SetUpdataParameter(string ComName, string FileName, byte FileId)
        {
            UpdataComName = ComName;
            UpdataFileName = FileName;
            UpdataFileId = FileId;
            ExpectBaudrate = "";
        }

        /// <summary>
        /// Names are cut at the first trailing NUL padding and returned without folder or
        /// extension. If the trimmed text holds invalid path characters, the untrimmed raw name is
        /// returned instead. A missing or abnormal slot yields a fixed status text in place of a
        /// name.
        /// </summary>
        public string GetFsFileName()
        {
            if (FileStatus == 0)
            {
                // ✅ 去掉末尾 null 字符
                string cleanedFileName = FileName.TrimEnd('\0');
                // 含有非法路径字符时直接返回原始名称
                if (cleanedFileName.IndexOfAny(Path.GetInvalidPathChars()) >= 0)
                {
                    return FileName;
                }
                // 提取文件名（不包括扩展名）
                return Path.GetFileNameWithoutExtension(cleanedFileName);
            }
            else if (FileStatus == 1)
            {
                return "文件不存在";
            }
            else
            {
                return "文件异常";
            }
        }

        /// <summary>
        /// Returns the device-reported size only when the slot holds a file, so 0 stands for both
        /// an empty and a missing slot.
        /// </summary>
        public uint GetFsFileSize()
        {
            if (FileStatus == 0)
            {
                return FileSize;
            }
            else if (FileStatus == 0)
            {
                return 0;
            }
            else
            {
                return 0;
            }
        }

        /// <summary>
        /// Uploads UpdataFileName to slot UpdataFileId and returns true on success. A non-zero
        /// protocol status logs the code and device error, then throws msg_download_failed. Any
        /// other exception, such as the port failing to open, logs its full text and throws
        /// msg_download_error.
        /// </summary>
        public bool UpdateFileSystemTopLevel()
        {
            try
            {
                DownloadPercent = 0;
                DownloadStage = DOWNLOAD_PROGRESSING;
                int UpdataStatus = UpdateFileSystem(UpdataComName, UpdataFileName, ExpectBaudrate, UpdataFileId);


                if (UpdataStatus == 0)
                {
                    // 操作成功:
                    ResultWord = "Update successfully";
                    DownloadStage = DOWNLOAD_SUCCESS;
                }
                else
                {
                    // 操作失败:
                    ResultWord = "Update failed，error number：" + UpdataStatus;
                    DownloadStage = DOWNLOAD_FAILED;
                    Logger.DownloadResultShow(UpdataStatus, DeviceErrCode, "");
                    throw new Exception(Lang.Get("msg_download_failed"));
                   
                }
                Logger.DownloadResultShow(UpdataStatus, DeviceErrCode, "");

            }
            // A nonzero status has already set DOWNLOAD_FAILED and passes its own message on.
            catch (Exception ex) when (DownloadStage != DOWNLOAD_FAILED)
            {
                // 捕获所有异常
                // 操作失败:
                ResultWord = ex.ToString();
                DownloadStage = DOWNLOAD_FAILED;
                Logger.DownloadResultShow(0, 0, ex.ToString());
                throw new Exception(Lang.Get("msg_download_error"));
            }
            return true;

        }
        /// <summary>
        /// Logs any failure, then throws a localized exception, so callers never read FileName and
        /// FileSize that were not filled.
        /// </summary>
        public void GetFileInfoSystemTopLevel()
        {

            try
            {
                DownloadPercent = 0;
                DownloadStage = DOWNLOAD_PROGRESSING;
                int UpdataStatus = UpdataFileGetFsFileInfo(UpdataComName);

                if (UpdataStatus == 0)
                {
                    // 操作成功:
                    ResultWord = "Update successfully";
                    DownloadStage = DOWNLOAD_SUCCESS;
                }
                else
                {
                    // 操作失败:
                    ResultWord = "Update failed，error number：" + UpdataStatus;
                    DownloadStage = DOWNLOAD_FAILED;
                }
                Logger.DownloadResultShow(UpdataStatus, DeviceErrCode, "");

            }
            catch (Exception ex)
            {
                // 捕获所有异常
                // 操作失败:
                ResultWord = ex.ToString();
                DownloadStage = DOWNLOAD_FAILED;
                Logger.DownloadResultShow(0, 0, ex.ToString());
            }
            // Both failure routes, a non-zero status and an exception, reach this check, so the
            // caller always gets an exception after the result has been logged.
            if (DownloadStage == DOWNLOAD_FAILED)
            {
                throw new Exception(Lang.Get("msg_file_get_info_error"));
            }
        }

        /// <summary>
        /// Sends every flagged packet and then asks the device to verify the block against
        /// BlockCrc. Result 1 resends only the packet indices the device lists, and an index past
        /// the packet count returns -21. Result 2 resends the whole block; the third such failure
        /// returns -23, so a block is sent whole at most three times. Any other result leaves the
        /// flags unchanged and sends the same packets again.
        /// </summary>
        private int SendOneBlockData(Protocal protocal, byte[] buff, int size, uint BlockCrc, ref uint DeviceErrorCode)
        {
            int ret;
            int blockRetryCnt = 0;
            // For a 4096-byte block this gives 16 packets, indexed 0–15.
            int dataPktCnt = size / DataCntInOnePacket;
            byte[] dataNeedToBeSendFlg = new byte[dataPktCnt]; // 每个数据包的发送标志，1表示需要发送，0表示不需要发送
            for (int i = 0; i < dataPktCnt; i++)
            {
                dataNeedToBeSendFlg[i] = 1;
            }

            while (true)
            {
                for (int dataPktIndex = 0; dataPktIndex < dataPktCnt; dataPktIndex++)
                {
                    if (dataNeedToBeSendFlg[dataPktIndex] == 1) // 需要发送
                    {
                         byte[] onePakcetBuff = new byte[DataCntInOnePacket];
                        Array.Clear(onePakcetBuff, 0, DataCntInOnePacket);  // 清空缓冲区
                        Array.Copy(buff, dataPktIndex * DataCntInOnePacket, onePakcetBuff, 0, DataCntInOnePacket); // 复制数据到缓冲区

						// The packet index travels as a single byte.
						ret = protocal.SendDataPacketFile((byte)dataPktIndex, onePakcetBuff);
                        if (ret != 0)
                        {
                            return ret;
                        }
                    }
                }

                // 块发送完成后，检查接收端收到的数据校验
                byte checkResult = 0;
                byte[] lostPacketIndex = new byte[dataPktCnt];
                int lostPacketCnt = 0;
                // The device fills lostPacketIndex with up to lostPacketCnt packet indices to
                // resend.
                ret = protocal.CheckBlockFile(BlockCrc, ref checkResult, ref lostPacketIndex, ref lostPacketCnt, ref DeviceErrorCode);
                if (ret != 0)
                {
                    return ret;
                }

                // 校验结果正常，退出重传逻辑
                if (checkResult == 0)
                {
                    break;
                }
                else if (checkResult == 1) // 接收端收到的包不完整，需要重传
                {
                    // The flags are cleared first so that only the packets reported lost are sent
                    // on the next pass.
                    Array.Clear(dataNeedToBeSendFlg, 0, dataPktCnt);
                    for (int i = 0; i < lostPacketCnt; i++)
                    {
                        if (lostPacketIndex[i] < dataPktCnt)
                        {
                            dataNeedToBeSendFlg[lostPacketIndex[i]] = 1; // 需要重传的包
                        }
                        else
                        {
                            return -21;
                        }
                    }
                }
                else if (checkResult == 2) // 接收端的CRC校验失败，重传整个块
                {
                    blockRetryCnt++;
                    if (blockRetryCnt >= 3)
                    {
                        return -23; // 块重传次数超过3次，返回错误
                    }

                    for (int i = 0; i < dataPktCnt; i++)
                    {
                        dataNeedToBeSendFlg[i] = 1; // 全部重传
                    }
                }
            }

            return 0;
        }

        /// <summary>
        /// Hashes the whole buffer with MD5, then announces the upload, and the device replies with
        /// its block size. The device then picks blocks in turn: status 1 with an index asks for
        /// that block, 0 means all are received, and anything above 1 aborts with -19. Finally the
        /// MD5 is sent, and a non-zero finish status returns -22.
        /// </summary>
        private int UpdateFilesystemProcess(Protocal protocal, byte[] buff, int size, byte fileId, string fileName)
        {
            int ret;
            ushort blockSize = 0;
            byte[] md5CheckCode = new byte[16];

            UInt16 totalBlockCount;
            byte blockRequestStatus;
            UInt16 blockIndex;
            byte finishStatus;

            using (MD5 md5 = MD5.Create())
            {
                md5CheckCode = md5.ComputeHash(buff);
            }

            // blockSize is set by the device here, and every later step depends on it.
            ret = protocal.UpdateStartFile(size, ref blockSize, ref DeviceErrCode, fileId, fileName);
            if (ret != 0)
            {
                return ret;
            }

            // Rounds up to whole blocks. For example, 10000 bytes with 4096-byte blocks gives 2
            // full blocks plus a remainder of 1808, so 3 blocks.
            totalBlockCount = (UInt16)(size / blockSize);
            if (size % blockSize != 0)
            {
                totalBlockCount++;
            }

            blockRequestStatus = 0;
            blockIndex = 0;

            while (true)
            {
                ret = protocal.GetBlockIndexFile(ref blockRequestStatus, ref blockIndex, ref DeviceErrCode);
                if (ret != 0)
                {
                    return ret;
                }

                if (blockRequestStatus > 1)
                {
                    // the previous block not finish
                    return -19;
                }
                else if (blockRequestStatus == 0)
                {
                    break;
                }

                // Guards the copy below against a block index past the end of the file.
                if (blockIndex >= totalBlockCount)
                {
                    // index value invalid
                    return -20;
                }

                int blockLen;
                // Only the last block may be short; in the 10000-byte example block 2 carries 1808
                // bytes, and an exact multiple makes it a full block.
                if (blockIndex != (totalBlockCount - 1))
                {
                    blockLen = (int)blockSize;
                }
                else
                {
                    blockLen = (int)(size % blockSize);
                    if (blockLen == 0) blockLen = (int)blockSize;
                }

                // The buffer is always a full block, so a short last block is padded with zeros
                // that are sent and included in the checksum.
                byte[] blockBuff = new byte[blockSize];
                Array.Clear(blockBuff, 0, (int)blockSize);  // 清空缓冲区
                Array.Copy(buff, blockSize * blockIndex, blockBuff, 0, blockLen); // 复制数据到缓冲区

                // The block checksum XORs every 4-byte little-endian word of the padded block. For
                // example, words 0x00000001 and 0x00000003 give 0x00000002.
                uint blockCrc = 0;
                for (int i = 0; i < blockSize / 4; i++)
                {
                    uint crc32 = 0;
                    crc32 = (uint)blockBuff[i * 4];
                    crc32 |= (uint)(blockBuff[i * 4 + 1] << 8);
                    crc32 |= (uint)(blockBuff[i * 4 + 2] << 16);
                    crc32 |= (uint)(blockBuff[i * 4 + 3] << 24);
                    blockCrc ^= crc32;
                }
                ret = SendOneBlockData(protocal, blockBuff, (int)blockSize, blockCrc, ref DeviceErrCode);
                if (ret != 0)
                {
                    return ret;
                }

                // Progress counts the block just sent against the total, so block 1 of 3 reports
                // 66.67 percent.
                float percent = ((blockIndex + 1) * 100.0F / totalBlockCount);
                Logger.DownloadProcess(blockIndex, percent);
            }

            finishStatus = 0;
            ret = protocal.FinishUpdateFile(md5CheckCode, ref finishStatus, ref DeviceErrCode);
            if (ret != 0)
            {
                return ret;
            }

            if (finishStatus != 0x00)
            {
                return -22; // md5 not match
            }

            return 0;
        }

        /// <summary>
        /// Opens the port, turning a constructor failure into msg_port_connection_failed, and reads
        /// the device version first. A non-zero result from that read ends the upload. It then
        /// loads the whole file into memory and runs the block transfer, and the port is closed on
        /// every path after opening.
        /// </summary>
        private int UpdateFileSystem(string ComName, string FileName, string Baudrate, byte FileId)
        {
            int ret;

            Protocal protocal;

            try
            {
                protocal = new Protocal(ComName);
            }
            catch (Exception)
            {
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }

            try
            {
                ret = protocal.GetVersion(ref DeviceVersion, ref DeviceErrCode);
                if (ret != 0)
                {
                    return ret;
                }

                Logger.Log("Version:" + DeviceVersion);

                int fileLen;
                byte[] fileBuff;

                // The file must still exist here; FsFileDownloadHandler deletes converted files
                // only after this returns.
                fileLen = (int)(new FileInfo(FileName)).Length;
                fileBuff = new byte[fileLen];

                BinaryReader binReader = new BinaryReader(File.Open(FileName, FileMode.Open, FileAccess.Read));
                fileLen = binReader.Read(fileBuff, 0, fileLen);
                binReader.Close();

                // Only the file name, without its folder, is sent to the device as the slot's
                // stored name.
                string fsFileName = Path.GetFileName(FileName);
    
                ret = UpdateFilesystemProcess(protocal, fileBuff, fileLen, FileId, fsFileName);

                return ret;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }

        /// <summary>
        /// Fills FileStatus, FileSize and FileName for slot UpdataFileId from the device and
        /// returns the protocol status.
        /// </summary>
        public int UpdataFileGetFsFileInfo(string ComName)
        {
            int ret;

            Protocal protocal;

            try
            {
                protocal = new Protocal(ComName);
            }
            catch (Exception)
            {
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }

            try
            {
                ret = protocal.GetFsFileInfo(UpdataFileId, ref FileStatus, ref FileSize, ref this.FileName, ref DeviceErrCode);
                return ret;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }

        /// <summary>
        /// Reads the device's language byte into SystemLanguage over its own short-lived
        /// connection, passing the current UpdataFileId along.
        /// </summary>
        public int UpdataFileGetSystemLanguage(string ComName, ref byte SystemLanguage)
        {
            int ret;

            Protocal protocal;

            try
            {
                protocal = new Protocal(ComName);
            }
            catch (Exception)
            {
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }

            try
            {
                ret = protocal.GetSystemLanguage(UpdataFileId, ref SystemLanguage, ref DeviceErrCode);
                return ret;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }


    }

}
