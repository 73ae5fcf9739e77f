/*
 * Tests the jobs that need no device: loading language texts from a file or a resource,
 * relabelling the main window, converting an image to RGB565 at a row's pixel size, converting
 * audio to a .snd cut at a row's limit, and checking the device mode. Test parallelization is
 * disabled for the whole assembly because these tests and DeviceTests change the static Lang
 * settings, FsFileManage.DeviceMode and shared rows. NewForm, Row and WriteWav are also used by
 * DeviceTests.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using NAudio.Wave;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S10_Factory_Update_Tool.Tests
{
    /// <summary>
    /// The jobs that need no device: languages, file conversion and the device-mode rule.
    /// </summary>
    public class JobTests : IDisposable
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "s10-jobs-" + Guid.NewGuid().ToString("N"));

        public JobTests()
        {
            Directory.CreateDirectory(folder);
        }

        public void Dispose()
        {
            // Puts the static language state back to file source and English for the tests that
            // follow.
            Lang.SourceMode = LangSource.File;
            Lang.Load("en-US");
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// The main window, built as the program builds it. No message loop runs here, so the
        /// test thread keeps its own synchronization context.
        /// </summary>
        internal static Form1 NewForm()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false;
            return new Form1();
        }

        internal static FsFileManage.FsFileInfo Row(FsFileManage.FsFileID id)
        {
            // Single throws unless exactly one row has this id.
            return FsFileManage.FsFileTab.Single(row => row.fileId == (byte)id);
        }

        internal static string WriteWav(string path, int seconds)
        {
            // 44100 Hz, 16-bit stereo, so one second is 44100 frames of two samples each.
            var format = new WaveFormat(44100, 16, 2);
            using (var writer = new WaveFileWriter(path, format))
            {
                for (int i = 0; i < 44100 * seconds; i++)
                {
                    // A 440 Hz sine at amplitude 8000; it is scaled to the -1 to 1 range
                    // WriteSample takes, and written twice for left and right.
                    short sample = (short)(8000 * Math.Sin(i * 2 * Math.PI * 440 / 44100));
                    writer.WriteSample(sample / 32768f);
                    writer.WriteSample(sample / 32768f);
                }
            }
            return path;
        }

        [Theory]
        [InlineData(LangSource.File)]
        [InlineData(LangSource.Resource)]
        public void LanguagesLoadFromBothSourcesAndFallBack(LangSource source)
        {
            Lang.SourceMode = source;

            Lang.Load("zh-CN");
            Assert.Equal("连接", Lang.Get("btn_connect"));
            // A missing key comes back as the key in square brackets.
            Assert.Equal("[no_such_key]", Lang.Get("no_such_key"));

            // fr-FR yields the English text for the same key.
            Lang.Load("fr-FR");
            Assert.Equal("Connect", Lang.Get("btn_connect"));
        }

        [Fact]
        public void LanguageSwitchRelabelsTheMainWindow()
        {
            using (var form = NewForm())
            {
                // Controls carry their text key in Tag, which is how the Connect button is found.
                var button = form.Controls.OfType<Button>().Single(b => (string)b.Tag == "btn_connect");
                Assert.Equal("Connect", button.Text);

                var languages = form.Controls.OfType<ComboBox>().Single(c => c.Items.Count > 0 && c.Items[0] is LangItem);
                // Selecting index 1 relabels the window at once, with no further call.
                languages.SelectedIndex = 1;

                Assert.Equal("连接", button.Text);
                Assert.Equal("S10 工厂升级工具", form.Text);
            }
        }

        [Fact]
        public void ImageIsConvertedToRgb565AtTheRowSize()
        {
            using (NewForm())
            {
            }
            var row = Row(FsFileManage.FsFileID.FS_ID_IMAGE_STARTUP);
            string png = Path.Combine(folder, "orange.png");
            using (var bitmap = new Bitmap(64, 48))
            {
                using (var graphics = Graphics.FromImage(bitmap))
                {
                    // Orange is red 255, green 128, blue 0.
                    graphics.Clear(Color.FromArgb(255, 128, 0));
                }
                bitmap.Save(png);
            }

            string output = new FileHandler().ConvertToRgb565(png, row.pixelWidth, row.pixelHeight);

            byte[] data = File.ReadAllBytes(output);
            Assert.Equal(row.sizeMax, (uint)data.Length);
            // The header is width then height as 16-bit little-endian: 240, 0 is 240 and 64, 1 is
            // 64 + 256 = 320, the row's size and not the 64 by 48 source.
            Assert.Equal(new byte[] { 240, 0, 64, 1 }, data.Take(4).ToArray());
            // Pixel at row 160, column 120, 2 bytes each after the header: 4 + (38400 + 120) × 2 =
            // 77044.
            int middle = 4 + (160 * 240 + 120) * 2;
            // RGB565 of orange is red 31 << 11 = 0xF800 plus green 128 >> 2 = 32 << 5 = 0x0400,
            // blue 0, giving 0xFC00 stored low byte first.
            Assert.Equal(0xFC00, data[middle] | data[middle + 1] << 8);
        }

        [Fact]
        public void SoundIsConvertedToMonoAndCutAtTheRowsLimit()
        {
            using (NewForm())
            {
            }
            var row = Row(FsFileManage.FsFileID.FS_ID_SOUND_STARTUP);
            var handler = new FileHandler();

            string shortSound = handler.ConvertAudioToSnd(WriteWav(Path.Combine(folder, "short.wav"), 1), row.playSecondMax);
            long length = new FileInfo(shortSound).Length;
            // One second of mono output is about 44100 bytes; 200 bytes either way allow for
            // conversion rounding.
            Assert.InRange(length, 44100 - 200, 44100 + 200);

            string longSound = handler.ConvertAudioToSnd(WriteWav(Path.Combine(folder, "long.wav"), 6), row.playSecondMax);
            Assert.Equal(row.sizeMax, (uint)new FileInfo(longSound).Length);
        }

        [Fact]
        public void DeviceJobsNeedAConnectedDeviceInFactoryMode()
        {
            Lang.Load("en-US");

            // Mode 0 asks to reselect the port, mode 2 refuses outside factory mode, and only mode
            // 1 passes with an empty string.
            FsFileManage.DeviceMode = 0;
            Assert.Equal(Lang.Get("msg_reselect_serial_port"), FsFileManage.CheckDeviceRunMode(1));

            FsFileManage.DeviceMode = 2;
            Assert.Equal(Lang.Get("msg_use_only_factory_mode"), FsFileManage.CheckDeviceRunMode(1));

            FsFileManage.DeviceMode = 1;
            Assert.Equal("", FsFileManage.CheckDeviceRunMode(1));
        }
    }
}
