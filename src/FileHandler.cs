/*
 * Converts user-chosen media into the raw forms the device takes: images become a .bin holding a
 * little-endian width and height followed by RGB565 pixels, and audio becomes a headerless .snd of
 * 16-bit mono PCM at 22050 Hz. Input already ending in .bin or .snd is passed through unchanged.
 * Each converter writes its output beside the input under the new extension, overwriting any file
 * of that name. On any failure it logs the reason and returns an empty string, which callers treat
 * as failure.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.Drawing.Imaging;
using System.Drawing;

namespace S10_Factory_Update_Tool
{
    class FileHandler
    {
        private static readonly string[] AllowedExtensions = { ".jpg", ".jpeg", ".png", ".bmp" };

        /// <summary>
        /// Accepts a .bin without opening it. Other files must carry one of AllowedExtensions and
        /// must load as a Bitmap. Sizes under 32 or over 4000 pixels on either side are only
        /// logged, and the method still returns true for them.
        /// </summary>
        private bool IsValidImage(string imagePath)
        {
            if (!File.Exists(imagePath))
            {
                Logger.Error("❌ 图像文件不存在。");
                return false;
            }

            // The lower-casing makes the extension checks case-insensitive, so ".PNG" is accepted
            // as ".png".
            string ext = Path.GetExtension(imagePath).ToLower();
            if (ext == ".bin") return true;

            if (!AllowedExtensions.Contains(ext))
            {
                Logger.Error("❌ 不支持的图像格式：" + ext);
                return false;
            }

            try
            {
                using (Bitmap bmp = new Bitmap(imagePath))
                {
                    // 可选：验证尺寸是否合理（视你硬件支持情况而定）
                    if (bmp.Width < 32 || bmp.Height < 32)
                    {
                        Logger.Error($"⚠️ 图像尺寸过小：{bmp.Width}x{bmp.Height}，建议不要小于 32x32。");
                    }
                    else if (bmp.Width > 4000 || bmp.Height > 4000)
                    {
                        Logger.Error($"⚠️ 图像尺寸过大：{bmp.Width}x{bmp.Height}，可能内存开销较高。");
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("❌ 图像无法打开，可能已损坏或格式不正确：" + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Scales the whole image to exactly width×height with bicubic filtering, ignoring aspect
        /// ratio. It writes four header bytes and then two bytes per pixel, row by row. The file
        /// size is therefore 4 + width×height×2; for example, 240×320 gives 153604 bytes.
        /// </summary>
        public string ConvertToRgb565(string inputImagePath, int width, int height)
        {
            try
            {
                if (!IsValidImage(inputImagePath))
                {
                    Logger.Error("图片不合法，终止处理！");
                    return "";
                }

                string ext = Path.GetExtension(inputImagePath).ToLower();

                // 如果还是 .bin，就当作已经处理好了
                if (ext == ".bin")
                    return inputImagePath;

                // An output of the same name is replaced because File.Create truncates it.
                string outputPath = Path.ChangeExtension(inputImagePath, ".bin");

                using (Bitmap originalBmp = new Bitmap(inputImagePath))
                using (Bitmap resizedBmp = new Bitmap(width, height))
                using (Graphics g = Graphics.FromImage(resizedBmp))
                using (BinaryWriter writer = new BinaryWriter(File.Create(outputPath)))
                {
                    g.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
                    g.DrawImage(originalBmp, 0, 0, width, height);

                    // 写入宽高（各2字节，小端）
                    writer.Write((byte)(width & 0xFF));
                    writer.Write((byte)((width >> 8) & 0xFF));
                    writer.Write((byte)(height & 0xFF));
                    writer.Write((byte)((height >> 8) & 0xFF));

                    for (int y = 0; y < resizedBmp.Height; y++)
                    {
                        for (int x = 0; x < resizedBmp.Width; x++)
                        {
                            Color pixel = resizedBmp.GetPixel(x, y);
                            // Keeps the top 5 bits of red, 6 of green and 5 of blue, and each
                            // result is written low byte first. For example, pixel (255,128,0)
                            // gives 31<<11 | 32<<5 | 0 = 0xFC00, stored as 0x00 then 0xFC.
                            ushort rgb565 = (ushort)(((pixel.R >> 3) << 11) | ((pixel.G >> 2) << 5) | (pixel.B >> 3));
                            writer.Write((byte)(rgb565 & 0xFF));
                            writer.Write((byte)(rgb565 >> 8));
                        }
                    }

                    return outputPath;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("❌ 转换失败：" + ex.Message);
                return "";
            }
        }
    
        /// <summary>
        /// Decodes the input through Media Foundation and reduces it to one channel. It then
        /// resamples to 22050 Hz, converts to 16-bit samples and copies the raw bytes out with no
        /// header. The output is cut at maxDurationSeconds.
        /// </summary>
        public string ConvertAudioToSnd(string inputPath, double maxDurationSeconds)
        {
            try
            {
                if (!File.Exists(inputPath))
                {
                    Logger.Error("❌ 输入文件不存在: " + inputPath);
                    return "";
                }

                if (string.Equals(Path.GetExtension(inputPath), ".snd", StringComparison.OrdinalIgnoreCase))
                    return inputPath;

                string outputPath = Path.ChangeExtension(inputPath, ".snd");

                // An input the reader cannot decode throws here, and the outer catch turns that
                // into an empty return.
                using (var reader = new MediaFoundationReader(inputPath))
                {
                    ISampleProvider source;

                    if (reader.WaveFormat.Channels == 2)
                    {
                        source = new StereoToMonoSampleProvider(reader.ToSampleProvider());
                    }
                    else if (reader.WaveFormat.Channels == 1)
                    {
                        source = reader.ToSampleProvider();
                    }
                    else
                    {
                        // 多声道转单声道（简单降混）
                        var multiplex = new MultiplexingSampleProvider(new[] { reader.ToSampleProvider() }, 2);
                        // Input channel 0 feeds both outputs, so the mono result carries only the
                        // first channel's samples.
                        multiplex.ConnectInputToOutput(0, 0);
                        multiplex.ConnectInputToOutput(0, 1);
                        source = new StereoToMonoSampleProvider(multiplex);
                    }

                    // 重采样为 22050 Hz
                    var resampler = new WdlResamplingSampleProvider(source, 22050);

                    // 转为 16bit PCM
                    var sampleToWave = new SampleToWaveProvider16(resampler);

                    using (var output = new FileStream(outputPath, FileMode.Create))
                    {
                        byte[] buffer = new byte[4096];
                        int read;
                        long totalBytes = 0;
                        // 44100 here is bytes per second of output, since 22050 samples of 2 bytes
                        // each are produced every second. A 3-second limit therefore allows 132300
                        // bytes.
                        int SampleRate = 44100;
                        // 最大字节数 = 秒数 * 采样率（Hz） * 2（16bit） 
                        long maxBytes = (long)(maxDurationSeconds * SampleRate);

                        // Reads until the pipeline runs dry or the byte limit is reached.
                        while ((read = sampleToWave.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // When a buffer would cross the limit, only the bytes up to maxBytes
                            // are written and the loop stops. The file is then exactly maxBytes
                            // long.
                            if (totalBytes + read > maxBytes)
                            {
                                // 只写入剩余允许的量
                                int remain = (int)(maxBytes - totalBytes);
                                output.Write(buffer, 0, remain);
                                break;
                            }
                            else
                            {
                                output.Write(buffer, 0, read);
                                totalBytes += read;
                            }
                        }
                    }

                }

                return outputPath;
            }
            catch (Exception ex)
            {
                Logger.Error("❌ 转换失败: " + ex.Message);
                return "";
            }
        }


    }
}
