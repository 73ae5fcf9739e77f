/*
 * Manages the device's fixed set of file-system slots through the static FsFileTab. Each entry
 * says whether a slot holds an image of given pixel size, a sound of limited length, or a plain
 * file, and sets its allowed byte range. The select handlers let the user pick a file and confirm
 * how it will be adjusted. FsFileDownloadHandler then converts it with FileHandler, checks its
 * size and uploads it through FsFileUpdata. Finally RefreshFileInfoDisplay reads the slot back
 * from the device into the entry's text boxes. FsFileTab must be filled before any of these run,
 * since each indexes it directly.
 */
using System;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;
using NAudio.Wave;

namespace S10_Factory_Update_Tool
{
    public class FsFileManage
    {
        /// <summary>
        /// Byte values 0 for English and 1 for Chinese, used to tag which language a sound entry
        /// belongs to.
        /// </summary>
        public enum CoreSysLanguageInfo : byte
        {
            SYSTEM_LANGUAGE_ENGLISH,
            SYSTEM_LANGUAGE_CHINESE,
        }

        /// <summary>
        /// Image slots use IDs 1–11 and sound slots use 128 and up. The sound block holds one set
        /// of voice prompts with an _EN counterpart for each.
        /// </summary>
        public enum FsFileID : byte
        {
            FS_ID_NONE           = 0,

            //image data
            FS_ID_IMAGE_STARTUP  = 1,
            FS_ID_IMAGE_BATT_ON  = 2,
            FS_ID_IMAGE_BATT_OFF = 3,
            FS_ID_IMAGE_BACK_BOAT   = 4,
            FS_ID_IMAGE_BACK_CRAWLER= 5,
            FS_ID_IMAGE_BACK_OFFROAD= 6,
            FS_ID_IMAGE_BACK_ONROAD = 7,
            FS_ID_IMAGE_MODE_BOAT   = 8,
            FS_ID_IMAGE_MODE_CRAWLER= 9,
            FS_ID_IMAGE_MODE_OFFROAD= 10,
            FS_ID_IMAGE_MODE_ONROAD = 11,

            //sound data
            FS_ID_SOUND_STARTUP_OLD    = 128,
            FS_ID_SOUND_SHUTDOWN_OLD   = 129,
            FS_ID_SOUND_KEY_SELECT     = 130,
            FS_ID_SOUND_KEY_BACK       = 131,
            FS_ID_SOUND_KEY_MAP        = 132,
            FS_ID_SOUND_ENCODER        = 133,
            FS_ID_SOUND_TIMER_BG       = 134,
            FS_ID_SOUND_TIMER_END      = 135,
            FS_ID_SOUND_INACTIVE       = 136,
            FS_ID_SOUND_TH_RETURN      = 137,
            FS_ID_SOUND_COUNTDOWN      = 138,
            FS_ID_SOUND_BOUNDARY       = 139,
            FS_ID_SOUND_MIDPOINT       = 140,
            //line
            FS_ID_SOUND_BATTERY_LOW    = 141,
            FS_ID_SOUND_RX_BATT_LOW    = 142,
            FS_ID_SOUND_RX_BEC_LOW     = 143,
            FS_ID_SOUND_RX_SIGNAL_CONNECTED    = 144,
            FS_ID_SOUND_RX_SIGNAL_DISCONNECT   = 145,
            FS_ID_SOUND_RX_ATTITUDE    = 146,
            FS_ID_SOUND_RX_GPS_CONNECTED = 147,
            // en
            FS_ID_SOUND_BATTERY_LOW_EN    = 148,
            FS_ID_SOUND_RX_BATT_LOW_EN    = 149,
            FS_ID_SOUND_RX_BEC_LOW_EN     = 150,
            FS_ID_SOUND_RX_SIGNAL_CONNECTED_EN    = 151,
            FS_ID_SOUND_RX_SIGNAL_DISCONNECT_EN   = 152,
            FS_ID_SOUND_RX_ATTITUDE_EN    = 153,
            FS_ID_SOUND_RX_GPS_CONNECTED_EN = 154,

            FS_ID_SOUND_STARTUP     = 155,
            FS_ID_SOUND_SHUTDOWN    = 156,


        };

        /// <summary>
        /// A non-zero pixelWidth and pixelHeight mark an image slot. Otherwise a non-zero
        /// playSecondMax marks a sound slot, and an entry with neither is uploaded as given.
        /// sizeMin and sizeMax bound the byte length of the file actually uploaded.
        /// </summary>
        public struct FsFileInfo
        {
            public byte fileId;
            public string fileName;
            public uint sizeMin;
            public uint sizeMax;
            public int  pixelWidth;
            public int  pixelHeight;
            public double playSecondMax;
            public CoreSysLanguageInfo soundLanguage;

            public TextBox boxName;
            public TextBox boxSize;
        };

        /// <summary>
        /// Shared by every FsFileManage instance; lookups scan it linearly by fileId or fileName.
        /// </summary>
        public static FsFileInfo[] FsFileTab;
        public static CoreSysLanguageInfo DevLanguage;
        /// <summary>
        /// 0 means no device mode is known yet; CheckDeviceRunMode compares a required mode against
        /// this.
        /// </summary>
        public static byte DeviceMode;

        /// <summary>
        /// Returns the ID of the last entry whose name matches exactly, or 0 when none does.
        /// </summary>
        private byte GetFsFileIdByName(string theName)
        {
            byte returnValue = 0;
            for (int i = 0; i < FsFileTab.Length; i++)
            {
                if (FsFileTab[i].fileName == theName)
                {
                    returnValue = FsFileTab[i].fileId;//pass
                }
            }
            return returnValue;
        }

        /// <summary>
        /// Returns the first entry with the given ID. An unknown ID falls back to index 0, so
        /// callers get entry 0's settings rather than an error.
        /// </summary>
        private uint GetFsFileTabIndexById(byte theId)
        {
            for (uint i = 0; i < FsFileTab.Length; i++)
            {
                if ( FsFileTab[i].fileId == theId)
                {
                    return i;//pass
                }
            }
            return 0;
        }

        private uint GetFsFileTabIndexById(FsFileID theId)
        {
            return GetFsFileTabIndexById((byte)theId);
        }

        /// <summary>
        /// Returns an empty string when the device is in the required mode. Otherwise it returns a
        /// localized message telling the user which mode this action needs. Modes 1, 2 and 3 have
        /// their own messages, and any other value gets the unknown-mode text.
        /// </summary>
        public static string CheckDeviceRunMode(byte objType)
        {
            string returnText = "";
            if (DeviceMode == 0)
            {
                returnText = Lang.Get("msg_reselect_serial_port");
            }
            else if (objType != DeviceMode)
            {
                switch (objType) {
                    case 1:
                        returnText = Lang.Get("msg_use_only_factory_mode");
                        break;
                    case 2:
                        returnText = Lang.Get("msg_use_only_main_mode");
                        break;
                    case 3:
                        returnText = Lang.Get("msg_use_only_test_mode");
                        break;
                    default:
                        returnText = Lang.Get("msg_dev_mode_unknown");
                        break;
                }
            }
            return returnText;
        }

        // 函数：保留指定有效数字位数
        private static double RoundToSignificantDigits(double value, int digits)
        {
            if (value == 0)
            {
                return 0;
            }

            // The scale is the power of ten at the last kept digit. For 2.34567 with 3 digits,
            // floor(log10) is 0, so the scale is 10^-2 and the result is 2.35. For 1234.5 the
            // scale is 10 and the result is 1230.
            double scale = Math.Pow(10, Math.Floor(Math.Log10(Math.Abs(value))) + 1 - digits);
            return Math.Round(value / scale) * scale;
        }
        /// <summary>
        /// Asks the device for the slot's stored name and size on a worker task, then fills the
        /// entry's text boxes when both exist. A failed query throws out of the await, and the
        /// boxes are left as they were. Otherwise it returns true.
        /// </summary>
        public async Task<bool> RefreshFileInfoDisplay(string com, uint tabIndex)
        {
            var update = new FsFileUpdata();

            update.SetUpdataParameter(com, "", FsFileTab[tabIndex].fileId);
            await Task.Run(() => update.GetFileInfoSystemTopLevel());
            // 检查控件是否不为 null
            if (FsFileTab[tabIndex].boxName != null && FsFileTab[tabIndex].boxSize != null)
            {
                Form1.SafeSetText(FsFileTab[tabIndex].boxName, update.GetFsFileName());
                // For images the size box shows the configured dimensions, not ones read from the
                // device, and only when the device reports a non-empty file.
                if (FsFileTab[tabIndex].pixelWidth != 0 && FsFileTab[tabIndex].pixelHeight != 0)
                {
                    if (update.GetFsFileSize() > 0)
                    {
                        string tempString = string.Format("{0}w,{1}h", FsFileTab[tabIndex].pixelWidth, FsFileTab[tabIndex].pixelHeight);
                        Form1.SafeSetText(FsFileTab[tabIndex].boxSize, tempString);
                    }
                    else
                    {
                        string tempString = "";
                        Form1.SafeSetText(FsFileTab[tabIndex].boxSize, tempString);
                    }
                }
                else if (FsFileTab[tabIndex].playSecondMax != 0) // 放在 else if 中避免多次检查
                {
                    double fileSize = update.GetFsFileSize();
                    if (fileSize > 0)
                    {
                        // Sound files are 44100 bytes per second, matching ConvertAudioToSnd's
                        // output, so 66150 bytes shows as "1.5s".
                        string tempString = string.Format("{0}s", RoundToSignificantDigits(fileSize / 44100, 3));
                        Form1.SafeSetText(FsFileTab[tabIndex].boxSize, tempString);
                    }
                    else
                    {
                        string tempString = "";
                        Form1.SafeSetText(FsFileTab[tabIndex].boxSize, tempString);
                    }
                }
            }

            return true; // 返回 true 表示成功
        }

        /// <summary>
        /// Converts the chosen file to suit the slot, checks the result lies within
        /// sizeMin..sizeMax and uploads it synchronously on the calling thread. It deletes any
        /// converted temporary and finally re-reads the slot from the device for display. Any
        /// failure throws, and then the display refresh is skipped.
        /// </summary>
        public async Task FsFileDownloadHandler(FsFileID FsId, string com, string inputFilePath)
        {
            var tabIndex = GetFsFileTabIndexById((byte)FsId);

            string fileName = "";
            FileHandler fileHandler = new FileHandler();

            // The type of conversion is picked from the table entry, the same way
            // RefreshFileInfoDisplay decides how to show the size.
            if (FsFileTab[tabIndex].pixelWidth != 0 && FsFileTab[tabIndex].pixelHeight != 0)  // 图片
            {
                fileName = fileHandler.ConvertToRgb565(inputFilePath, FsFileTab[tabIndex].pixelWidth, FsFileTab[tabIndex].pixelHeight);
            }
            else if (FsFileTab[tabIndex].playSecondMax != 0)   // 音频
            {
                fileName = fileHandler.ConvertAudioToSnd(inputFilePath, FsFileTab[tabIndex].playSecondMax);
            }else{                                      // 其他文件
                fileName = inputFilePath;               // 无需转换的文件
            }

            // Both converters signal failure with an empty string.
            if (fileName == "")
            {
                throw new Exception(Lang.Get("msg_file_conversion_failed"));
            }

            try
            {
                // 判断文件是否存在
                if (File.Exists(fileName))
                {
                    // Checks the converted file, so an image's size here is 4 + width×height×2
                    // bytes, not the size of the picked file.
                    long fileSize = new FileInfo(fileName).Length;

                    // 判断文件大小范围
                    if (fileSize < FsFileTab[tabIndex].sizeMin || fileSize > FsFileTab[tabIndex].sizeMax)
                    {
                        throw new Exception(Lang.Get("msg_file_conversion_size_invalid"));
                    }
                }
                else
                {
                    throw new Exception(Lang.Get("msg_file_not_found"));
                }

                // The upload gets the converted path, and the device stores the slot under that
                // file's name without its folder.
                FsFileUpdata update = new FsFileUpdata();
                update.SetUpdataParameter(com, fileName, (byte)FsId);
                update.UpdateFileSystemTopLevel();

            }
            catch (Exception ex)
            {
                // Only the message survives this rethrow.
                throw new Exception(ex.Message);
            }
            finally
            {
                // 删除转换生成的临时文件
                if (fileName != inputFilePath)
                {
                    // A .bin or .snd input is returned unchanged by the converters, so it matches
                    // inputFilePath and is not deleted here.
                    File.Delete(fileName);
                }
            }

            await RefreshFileInfoDisplay(com, tabIndex);
        }
        // 获取图片尺寸
        public (int width, int height) GetImageSize(string imagePath)
        {
            // Throws FileNotFoundException for a missing file and ArgumentException for a file
            // that does not load as an image.
            if (!File.Exists(imagePath))
            {
                throw new FileNotFoundException(Lang.Get("msg_file_not_found"), imagePath);
            }

            try
            {
                // GDI+ raises OutOfMemoryException for files it cannot read as an image, which is
                // why that exception is the one translated below.
                using (var image = System.Drawing.Image.FromFile(imagePath))
                {
                    return (image.Width, image.Height);
                }
            }
            catch (OutOfMemoryException)
            {
                // 文件不是有效的图片格式
                throw new ArgumentException(Lang.Get("msg_file_not_valid_format"));
            }
        }

        /// <summary>
        /// Shows a file dialog and sets filePath to the choice, even if the user then declines. It
        /// then shows the slot's expected size next to the image's size. Returns true only when the
        /// user answers Yes; a cancelled dialog returns false and any other dialog result throws.
        /// </summary>
        public bool FsFileImageSelectHandler(FsFileID FsId, ref string filePath)
        {

            // 创建打开文件对话框
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            // 显示对话框并处理结果
            DialogResult result = openFileDialog1.ShowDialog();

            if (result == DialogResult.Cancel)
            {
                return false; // 用户取消了操作
            }
            else if (result != DialogResult.OK)
            {

                throw new Exception(Lang.Get("msg_file_select_error"));


            }
            // 获取用户选择的文件路径
            filePath = openFileDialog1.FileName;

            // 获取图片尺寸
            int width, height;
            try
            {
                (width, height) = GetImageSize(filePath);
            }
            catch (Exception )
            {
                throw new Exception(Lang.Get("msg_file_get_info_error"));
            }

            // An unknown FsId reads entry 0's dimensions through the index fallback.
            int comare_width = FsFileTab[GetFsFileTabIndexById(FsId)].pixelWidth;
            int comare_height = FsFileTab[GetFsFileTabIndexById(FsId)].pixelHeight;
            string str;
            // 判断尺寸是否与指定值匹配
            if (width == comare_width && height == comare_height)
            {

                // 如果尺寸匹配
                str = $"{Lang.Get("msg_recommended_image_size")} ({comare_width}, {comare_height})\n" +
                        $"{Lang.Get("msg_current_image_size")} ({width}, {height})\n" +
                        $"{Lang.Get("msg_want_to_continue")}";

            }
            else
            {
                // 如果尺寸不匹配
                str = $"{Lang.Get("msg_recommended_image_size")} ({comare_width}, {comare_height})\n" +
                        $"{Lang.Get("msg_current_image_size")} ({width}, {height})\n" +
                        $"{Lang.Get("msg_image_will_be_resized")}\n" +
                        $"{Lang.Get("msg_want_to_continue")}";
            }

            // The message adds a resize notice only when the sizes differ, because ConvertToRgb565
            // always scales to the slot size.
            if (Msg.ConfirmYesNo(str) != DialogResult.Yes)
            {
                return false;
            }

            return true;
        }

        // 获取音频文件时长（秒）
        public double GetAudioDuration(string audioPath)
        {
            // Reads the duration from the decoder's reported total time. A missing file and a
            // decode failure both throw, the latter with the decoder's message appended.
            if (!File.Exists(audioPath))
            {
                throw new FileNotFoundException(Lang.Get("msg_file_not_found"), audioPath);
            }

            try
            {
                using (var reader = new MediaFoundationReader(audioPath))
                {
                    var duration = reader.TotalTime;
                    return duration.TotalSeconds;
                }
            }
            catch (Exception ex)
            {
                throw new Exception(Lang.Get("msg_sound_file_read_failed") + ex.Message);
            }
        }

        // 音频文件选择处理函数
        public bool FsFileSoundSelectHandler(FsFileID FsId, ref string filePath)
        {
            // 创建打开文件对话框
            OpenFileDialog openFileDialog1 = new OpenFileDialog();
            // Follows the same flow as FsFileImageSelectHandler, with the audio duration checked
            // against the slot's playSecondMax instead of pixel size.
            DialogResult result = openFileDialog1.ShowDialog();

            if (result == DialogResult.Cancel)
            {
                return false;
            }
            else if (result != DialogResult.OK)
            {
                throw new Exception(Lang.Get("msg_file_select_error"));
            }

            filePath = openFileDialog1.FileName;

            // 获取音频时长
            double duration;
            try
            {
                duration = GetAudioDuration(filePath);
            }
            catch (Exception)
            {
                throw new Exception(Lang.Get("msg_file_get_info_error"));
            }

            double maxDuration = FsFileTab[GetFsFileTabIndexById(FsId)].playSecondMax;
            string str;

            // A duration equal to the limit needs no trimming notice; anything longer will be cut
            // by ConvertAudioToSnd.
            if (duration <= maxDuration)
            {
                str = Lang.Get("msg_max_sound_duration") + $" ({maxDuration})s\n" +
                    Lang.Get("msg_current_sound_duration") + $" ({duration})s\n" +
                    Lang.Get("msg_want_to_continue");
            }
            else
            {
                str = Lang.Get("msg_max_sound_duration") + $" ({maxDuration})s\n" +
                    Lang.Get("msg_current_sound_duration") + $" ({duration})s\n" +
                    Lang.Get("msg_sound_will_be_trimmed") + "\n" +
                    Lang.Get("msg_want_to_continue");
            }

            if (Msg.ConfirmYesNo(str) != DialogResult.Yes)
            {
                return false;
            }

            return true;
        }


    }

}
