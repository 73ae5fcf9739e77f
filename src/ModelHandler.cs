/*
 * Moves the device's model table between device and disk over the serial protocol. Export fetches
 * a 0x38-byte header and 64 data blocks of 0x20 bytes, asks the device to confirm, then writes
 * header plus data as one 2104-byte file. Import splits such a file and sends the header, the
 * blocks and a CRC of the data in that order, reading a status byte after the header and after the
 * CRC. Each handler opens its own Protocal and closes it in finally. Non-zero codes from Protocal
 * calls are passed straight back, while -1 and -2 mark failures decided here.
 */
using System;
using System.IO;
using static S10_Factory_Update_Tool.ModelHandler;

namespace S10_Factory_Update_Tool
{
    class ModelHandler
    {
        // 函数返回码
        public enum UsbReturnCode : byte
        {
            /// <summary>
            /// Members count from 0 in order, so success is 0 and the last member is 7; device
            /// status bytes are compared against these values cast to byte.
            /// </summary>
            USB_CODE_SUCCESS,                           // 错误代码：操作成功
            USB_CODE_MODEL_INFO_MAGIC_ERR,              // 错误代码：模板信息魔术字错误
            USB_CODE_MODEL_INFO_CRC_ERR,                // 错误代码：模板信息CRC校验错误
            USB_CODE_MODEL_INFO_DEVICE_ID_ERR,          // 错误代码：模板信息设备ID与本设备不符
            USB_CODE_MODEL_INFO_DATA_LENGTH_ERR,        // 错误代码：模板信息数据长度与实际接收到的不符
            USB_CODE_MODEL_DATA_CIPHER_CRC_ERR,         // 错误代码：模板数据校验错误(模板整体加密后的CRC值)
            USB_CODE_MODEL_DATA_PLAIN_CRC_ERR,          // 错误代码：模板数据校验错误(模板整体明文CRC值)
            USB_CODE_RX_NOT_DISCONNECTED_ERR,           // 错误代码：接收未全部断开
        }

        // 常量定义
        public const int MODEL_TABLE_SIZE = 0x800; // 模板表大小
        public const int MODEL_TABLE_HEAD_INFO_SIZE = 0x38; // 3.1模板表头信息大小
        public const int MODEL_DATA_BLOCK_SIZE = 0x20; // 3.2. 模板数据块大小
        /// <summary>
        /// 0x800 / 0x20 gives 64 blocks, so every block index fits in the byte passed to Protocal.
        /// </summary>
        public const int MODEL_DATA_BLOCK_CNT = MODEL_TABLE_SIZE / MODEL_DATA_BLOCK_SIZE; // 模板总块数
        public const uint MODEL_INFO_MAGIC = 0xD6AB549C; // 模板数据校验魔术字

        /// <summary>
        /// Single request: modelName receives whatever GetCurrentModelName writes, and its return
        /// code is passed back.
        /// </summary>
        public int GetCurrentModelNameHandler(string ComName, ref string modelName)
        {
            int ret;
            Protocal protocal;
            // 构造通讯协议栈
            try
            {
                protocal = new Protocal(ComName);
            }
            catch (Exception)
            {
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }

            // 执行消息处理
            try
            {
                uint CommpondProtocalLength = 0;

                ret = protocal.GetCurrentModelName(ref modelName, ref CommpondProtocalLength);

                return ret;

            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }

        // 模板导出
        public int ModelDataExportHandler(string ComName, string filePath, ref string result)
        {
            // filePath is combined with the executable's folder when saving, so a relative name
            // lands there and an absolute path is used as is.
            int ret;
            Protocal protocal;


            // 构造通讯协议栈
            try
            {
                protocal = new Protocal(ComName);
            }
            catch (Exception)
            {
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }

            // 执行消息处理
            try
            {
                uint CommpondProtocalLength = 0;

                // 步骤1: 开始模板导出（获取模板表头信息）
                byte[] headInfo = new byte[MODEL_TABLE_HEAD_INFO_SIZE];
                ret = protocal.ModelDataExportStart(ref headInfo, MODEL_TABLE_HEAD_INFO_SIZE, ref CommpondProtocalLength);
                if (ret != 0)
                {
                    return ret;
                }

                // 步骤2: 分块接收模板数据
                byte[] ModelData = new byte[MODEL_TABLE_SIZE];
                for (int Index = 0; Index < MODEL_DATA_BLOCK_CNT; Index++)
                {
                    byte[] DataBlock = new byte[MODEL_DATA_BLOCK_SIZE];
                    ret = protocal.ModelDataExportData((byte)Index, MODEL_DATA_BLOCK_SIZE, ref DataBlock, ref CommpondProtocalLength);
                    // Any failed block aborts the export before anything is written; each block is
                    // stored at Index * 0x20, so block 3 goes to offset 96.
                    if (ret != 0)
                    {
                        return ret;
                    }

                    // 拼接数据块到完整模板数据
                    Array.Copy(DataBlock, 0, ModelData, Index * MODEL_DATA_BLOCK_SIZE, MODEL_DATA_BLOCK_SIZE);
                }

                // 步骤3: 模板导出完成校验
                byte ReadResult = 0;
                ret = protocal.ModelDataExportFinish(ref ReadResult, ref CommpondProtocalLength);
                if (ret != 0)
                {
                    return ret;
                }

                // A non-success confirmation returns -2 and leaves result unchanged.
                if (ReadResult != (byte)UsbReturnCode.USB_CODE_SUCCESS)
                {
                    // 校验失败，不保存文件
                    return -2; // 校验失败，不保存文件
                }

                // 步骤5: 合并数据并保存文件
                byte[] fileData = new byte[2104];
                // 2104 = 0x38 + 0x800: the header sits at offset 0 and the table data starts at
                // offset 56.
                Array.Copy(headInfo, 0, fileData, 0, MODEL_TABLE_HEAD_INFO_SIZE);
                Array.Copy(ModelData, 0, fileData, MODEL_TABLE_HEAD_INFO_SIZE, MODEL_TABLE_SIZE);
                FileUtil.SaveBinToExeDir(fileData, filePath);
                // result pairs the localized message with the path, separated by a carriage
                // return.
                result = Lang.Get("msg_export_successful") + "\r" + filePath;
                return 0;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }


        // 模板导入
        public int ModelDataImportHandler(string ComName, in byte[] fileData, ref string result)
        {
            // fileData must hold at least 2104 bytes in the layout export writes; a shorter array
            // makes Array.Copy throw, and bytes past 2104 are ignored.
            int ret;
            Protocal protocal;

            // 构造通讯协议栈
            try
            {
                protocal = new Protocal(ComName);
            }
            catch (Exception)
            {
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }

            // 执行消息处理
            try
            {
                uint CommpondProtocalLength = 0;

                // 步骤1: 拆分文件数据（头信息 + 模板数据）
                byte[] headInfo = new byte[MODEL_TABLE_HEAD_INFO_SIZE];
                byte[] modelData = new byte[MODEL_TABLE_SIZE];

                // 拆分头信息
                Array.Copy(fileData, 0, headInfo, 0, MODEL_TABLE_HEAD_INFO_SIZE);
                // 拆分模板数据
                Array.Copy(fileData, MODEL_TABLE_HEAD_INFO_SIZE, modelData, 0, MODEL_TABLE_SIZE);

                // 步骤2: 发送模板表头信息并校验
                byte headResult = 0;
                ret = protocal.ModelDataImportStart(headInfo, MODEL_TABLE_HEAD_INFO_SIZE, ref headResult, ref CommpondProtocalLength);
                if (ret != 0)
                {
                    return ret;
                }

                // The not-disconnected status is checked before the generic failure so it gets its
                // own message; both paths return -1 with result set.
                if (headResult == (byte)UsbReturnCode.USB_CODE_RX_NOT_DISCONNECTED_ERR)
                {
                    result = Lang.Get("msg_rx_not_disconnected");
                    return -1;
                }

                // 校验失败
                if (headResult != (byte)UsbReturnCode.USB_CODE_SUCCESS)
                {
                    // Other header statuses appear as their number, so 2 means the header CRC
                    // error in UsbReturnCode.
                    result = Lang.Get("msg_import_failed") + ":" + headResult.ToString(); 
                    return -1;
                }

                // 步骤3: 分块发送模板数据
                for (int Index = 0; Index < MODEL_DATA_BLOCK_CNT; Index++)
                {
                    // 提取当前数据块
                    byte[] DataBlock = new byte[MODEL_DATA_BLOCK_SIZE];
                    Array.Copy(modelData, Index * MODEL_DATA_BLOCK_SIZE, DataBlock, 0, MODEL_DATA_BLOCK_SIZE);

                    // 发送当前数据块并校验
                    byte BlockResult = 0;
                    // Blocks go out in index order 0 to 63, each copied from modelData at Index *
                    // 0x20.
                    ret = protocal.ModelDataImportData((byte)Index, MODEL_DATA_BLOCK_SIZE, DataBlock, ref BlockResult, ref CommpondProtocalLength);
                    if (ret != 0)
                    {
                        return ret;
                    }
                }

                // 步骤4: 计算模板整体加密后的CRC并发送
                uint ModelCRC = Protocal.CalculateCRC(modelData, MODEL_TABLE_SIZE);
                byte CrcResult = 0;
                // The CRC covers only the 0x800 table bytes, not the header, and the device's
                // reply to it decides between success and failure.
                ret = protocal.ModelDataImportFinish(ModelCRC, ref CrcResult, ref CommpondProtocalLength);
                if (ret != 0)
                {
                    return ret;
                }

                if (CrcResult != (byte)UsbReturnCode.USB_CODE_SUCCESS)
                {
                    result = Lang.Get("msg_import_failed") + ":" + CrcResult.ToString();
                    return -1; // 校验失败
                }
                result = Lang.Get("msg_import_successful");
                return 0;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }

        /// <summary>
        /// Inserts (1), (2) and so on before the extension until a free name turns up: with log.bin
        /// and log(1).bin present it returns log(2).bin in the same folder. An unused path comes
        /// back unchanged.
        /// </summary>
        public static string GetUniqueFileName(string path)
        {
            if (!File.Exists(path))
            {
                return path;
            }

            string directory = Path.GetDirectoryName(path);
            string filenameWithoutExt = Path.GetFileNameWithoutExtension(path);
            string extension = Path.GetExtension(path);

            int counter = 1;
            string newPath;

            do
            {
                newPath = Path.Combine(directory, $"{filenameWithoutExt}({counter}){extension}");
                counter++;
            }
            while (File.Exists(newPath));

            return newPath;
        }
    }
}
