using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace S10_Factory_Update_Tool.Tests
{
    /// <summary>
    /// A socat pseudo-terminal pair with the device stand-in on one end; the tests open the other.
    /// </summary>
    public class DeviceLine : IDisposable
    {
        public readonly string Folder = Path.Combine(Path.GetTempPath(), "s10-line-" + Guid.NewGuid().ToString("N"));
        public readonly string Port;
        /// <summary>
        /// Seed 1 makes these 0x2000 bytes the same on every run; ProductInfoIsReadWhole compares
        /// the device's answer with them.
        /// </summary>
        public readonly byte[] ProductInfo = Random(0x2000, 1);
        /// <summary>
        /// The model import test overwrites model.bin on the device and writes these bytes back
        /// afterwards.
        /// </summary>
        public readonly byte[] Model = ModelFile(2, ModelHandler.MODEL_INFO_MAGIC);
        /// <summary>
        /// What the stand-in printed since it was last started.
        /// </summary>
        public readonly List<string> Output = new List<string>();
        private readonly Process socat;
        private Process device;
        private string options;

        public DeviceLine()
        {
            Directory.CreateDirectory(Folder);
            Port = Path.Combine(Folder, "A");
            File.WriteAllBytes(Path.Combine(Folder, "product_info.bin"), ProductInfo);
            File.WriteAllBytes(Path.Combine(Folder, "model.bin"), Model);
            // socat links two raw ptys with echo off and exposes them as the symlinks Folder/A and
            // Folder/B.
            socat = Process.Start(new ProcessStartInfo("socat",
                $"pty,raw,echo=0,link={Port} pty,raw,echo=0,link={Path.Combine(Folder, "B")}") { UseShellExecute = false });
            // Polls up to 50 times at 100 ms, about 5 seconds, until both links exist.
            for (int i = 0; i < 50 && !(File.Exists(Port) && File.Exists(Path.Combine(Folder, "B"))); i++)
            {
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Starts the stand-in with these options unless it already runs with them.
        /// </summary>
        public void Start(string extra = "")
        {
            if (device != null && options == extra)
            {
                return;
            }
            // Stop does nothing for null, which is the case on the first call.
            Stop(device);
            string root = AppDomain.CurrentDomain.BaseDirectory;
            // Walks up from the test binaries, dropping a trailing slash before each parent step,
            // until a directory holding "stubs" is found.
            while (!Directory.Exists(Path.Combine(root, "stubs")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            var ready = new ManualResetEventSlim();
            device = new Process
            {
                StartInfo = new ProcessStartInfo("mono",
                    $"{root}/stubs/S10Device/bin/S10Device.exe {Folder}/B {Folder} --language 1 --version 0x01020304 --model TESTMODEL {extra}")
                {
                    UseShellExecute = false,
                    RedirectStandardOutput = true
                }
            };
            // Cleared before the new process starts, so Output holds only this run's lines.
            Output.Clear();
            // The handler runs on a background thread while tests read Output, so both sides lock
            // the list.
            device.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of the redirected stream.
                if (e.Data == null)
                {
                    return;
                }
                lock (Output)
                {
                    Output.Add(e.Data);
                }
                if (e.Data.StartsWith("S10Device ready"))
                {
                    ready.Set();
                }
            };
            device.Start();
            device.BeginOutputReadLine();
            // Waits up to 20 seconds for the ready line; on timeout the assertion fails the
            // calling test.
            Assert.True(ready.Wait(20000), "the device stand-in did not start");
            options = extra;
        }

        private static void Stop(Process process)
        {
            if (process != null && !process.HasExited)
            {
                // Waiting after Kill ensures the process has ended before a new one starts or the
                // folder is deleted.
                process.Kill();
                process.WaitForExit();
            }
        }

        public void Dispose()
        {
            Stop(device);
            Stop(socat);
            Directory.Delete(Folder, true);
        }

        /// <summary>
        /// The same size and seed give the same bytes, so tests can rebuild expected data instead
        /// of keeping copies.
        /// </summary>
        public static byte[] Random(int size, int seed)
        {
            var data = new byte[size];
            new Random(seed).NextBytes(data);
            return data;
        }

        public static byte[] ModelFile(int seed, uint magic)
        {
            // The file is the head info plus the table, filled with seeded bytes, and its first 4
            // bytes are then replaced by the magic in the machine's byte order.
            byte[] data = Random(ModelHandler.MODEL_TABLE_HEAD_INFO_SIZE + ModelHandler.MODEL_TABLE_SIZE, seed);
            BitConverter.GetBytes(magic).CopyTo(data, 0);
            return data;
        }

        public byte[] Stored(string name)
        {
            return File.ReadAllBytes(Path.Combine(Folder, name));
        }
    }

    /// <summary>
    /// xUnit creates a new DeviceTests for each test but passes the same DeviceLine, so per-test
    /// state lives in the work folder and the constructor's reset.
    /// </summary>
    public class DeviceTests : IClassFixture<DeviceLine>, IDisposable
    {
        private readonly DeviceLine line;
        private readonly string work = Path.Combine(Path.GetTempPath(), "s10-work-" + Guid.NewGuid().ToString("N"));

        public DeviceTests(DeviceLine line)
        {
            this.line = line;
            line.Start();
            Directory.CreateDirectory(work);
            // Message assertions compare against English texts loaded here.
            Lang.Load("en-US");
        }

        public void Dispose()
        {
            Directory.Delete(work, true);
        }

        private string WriteFile(string name, byte[] data)
        {
            string path = Path.Combine(work, name);
            File.WriteAllBytes(path, data);
            return path;
        }

        private int UpdateFirmware(string file)
        {
            var update = new FirmwareUpdate();
            // UpdateFirmware is non-public, so reflection calls it with the port, the file and an
            // empty third argument; its int return code is what the tests check.
            var method = typeof(FirmwareUpdate).GetMethod("UpdateFirmware", BindingFlags.NonPublic | BindingFlags.Instance);
            return (int)method.Invoke(update, new object[] { line.Port, file, "" });
        }

        private int UpdateFileSystem(string file)
        {
            var update = new FsUpdate();
            var method = typeof(FsUpdate).GetMethod("UpdateFileSystem", BindingFlags.NonPublic | BindingFlags.Instance);
            return (int)method.Invoke(update, new object[] { line.Port, file, "" });
        }

        /// <summary>
        /// A file-system image whose header, decoded as FsUpdate does, holds the data offset.
        /// </summary>
        private static byte[] FileSystemImage(int size, int dataOffset)
        {
            byte[] image = DeviceLine.Random(size, 3);
            byte[] offset = BitConverter.GetBytes(dataOffset);
            for (int i = 0; i < 4; i++)
            {
                // Each of bytes 298 to 301 becomes the byte 256 positions earlier XOR the matching
                // byte of the offset, so XORing the two back yields dataOffset. For 3000 the
                // offset bytes are B8 0B 00 00 in little-endian order.
                image[298 + i] = (byte)(image[298 - 256 + i] ^ offset[i]);
            }
            return image;
        }

        [Fact]
        public void ConnectReadsModeVersionLanguageAndModelName()
        {
            byte mode = 0;
            uint version = 0;
            byte language = 0;
            string modelName = "";

            // Each query fills its ref argument and returns 0 on success.
            Assert.Equal(0, new GeneralCommand().UpdataGetDeviceMode(line.Port, ref mode));
            Assert.Equal(0, new GeneralCommand().UsbGetFwmVersion(line.Port, ref version));
            Assert.Equal(0, new FsFileUpdata().UpdataFileGetSystemLanguage(line.Port, ref language));
            Assert.Equal(0, new ModelHandler().GetCurrentModelNameHandler(line.Port, ref modelName));

            Assert.Equal(1, mode);
            Assert.Equal(0x01020304u, version);
            Assert.Equal(FsFileManage.CoreSysLanguageInfo.SYSTEM_LANGUAGE_CHINESE, (FsFileManage.CoreSysLanguageInfo)language);
            Assert.Equal("TESTMODEL", modelName);
        }

        [Fact]
        public async Task ImageAndSoundRowsAreSentAndShown()
        {
            var form = JobTests.NewForm();
            var manage = new FsFileManage();
            var battOn = JobTests.Row(FsFileManage.FsFileID.FS_ID_IMAGE_BATT_ON);
            // The refresh takes the row's position in FsFileTab rather than its file id.
            await manage.RefreshFileInfoDisplay(line.Port, (uint)Array.IndexOf(FsFileManage.FsFileTab, battOn));
            // The device has no battery-on image yet, so the row shows the not-found text and an
            // empty size.
            Assert.Equal("文件不存在", battOn.boxName.Text);
            Assert.Equal("", battOn.boxSize.Text);
            // A path that is no port makes the refresh throw a plain Exception carrying the
            // localized file-info error text.
            var noPort = await Assert.ThrowsAsync<Exception>(() => manage.RefreshFileInfoDisplay(Path.Combine(work, "none"), 0));
            Assert.Equal(Lang.Get("msg_file_get_info_error"), noPort.Message);

            string png = Path.Combine(work, "orange.png");
            using (var bitmap = new System.Drawing.Bitmap(240, 320))
            {
                bitmap.Save(png);
            }
            await Task.Run(() => manage.FsFileDownloadHandler(FsFileManage.FsFileID.FS_ID_IMAGE_STARTUP, line.Port, png));
            var image = JobTests.Row(FsFileManage.FsFileID.FS_ID_IMAGE_STARTUP);
            Assert.Equal("orange", image.boxName.Text);
            Assert.Equal("240w,320h", image.boxSize.Text);
            Assert.Equal(153604, line.Stored("1_orange.bin").Length);

            string wav = JobTests.WriteWav(Path.Combine(work, "beep.wav"), 6);
            // A 6-second sound for a row limited to 5 seconds is cut, so the row shows 5s and 5 ×
            // 44100 = 220500 bytes are stored.
            await Task.Run(() => manage.FsFileDownloadHandler(FsFileManage.FsFileID.FS_ID_SOUND_KEY_MAP, line.Port, wav));
            var sound = JobTests.Row(FsFileManage.FsFileID.FS_ID_SOUND_KEY_MAP);
            Assert.Equal("beep", sound.boxName.Text);
            Assert.Equal("5s", sound.boxSize.Text);
            Assert.Equal(5 * 44100, line.Stored("132_beep.snd").Length);
            form.Dispose();
        }

        [Fact]
        public void ModelExportEqualsTheDevicesModel()
        {
            string path = Path.Combine(work, "model.bin");
            string result = "";

            Assert.Equal(0, new ModelHandler().ModelDataExportHandler(line.Port, path, ref result));

            Assert.Equal(line.Stored("model.bin"), File.ReadAllBytes(path));
            // On success the result is the export message, a carriage return, then the path
            // written.
            Assert.Equal(Lang.Get("msg_export_successful") + "\r" + path, result);
        }

        [Fact]
        public void ModelImportReplacesTheModelAndRefusesAWrongHead()
        {
            byte[] model = DeviceLine.ModelFile(4, ModelHandler.MODEL_INFO_MAGIC);
            string result = "";
            try
            {
                Assert.Equal(0, new ModelHandler().ModelDataImportHandler(line.Port, model, ref result));
                Assert.Equal(Lang.Get("msg_import_successful"), result);
                Assert.Equal(model, line.Stored("model.bin"));

                // XOR with 1 flips the lowest magic bit, so only the head is wrong; the device
                // must refuse it and keep the previous model.
                byte[] wrongHead = DeviceLine.ModelFile(5, ModelHandler.MODEL_INFO_MAGIC ^ 1);
                Assert.Equal(-1, new ModelHandler().ModelDataImportHandler(line.Port, wrongHead, ref result));
                Assert.Equal("import failed:1", result);
                Assert.Equal(model, line.Stored("model.bin"));
            }
            finally
            {
                // Restores the fixture's model so later tests see the original file.
                File.WriteAllBytes(Path.Combine(line.Folder, "model.bin"), line.Model);
            }
        }

        [Fact]
        public void ProductInfoIsReadWhole()
        {
            byte[] buff = new byte[0x2000];

            Assert.Equal(0, new ProductInfoQuery().ReadProductInfoPageHandler(line.Port, ref buff));

            Assert.Equal(line.ProductInfo, buff);
        }

        [Fact]
        public void FirmwareIsSentBehindTheAuthorization()
        {
            byte[] firmware = DeviceLine.Random(10000, 6);
            string file = WriteFile("firmware.bin", firmware);
            // Immutable, so even root may open it for reading only.
            Process.Start("chattr", "+i " + file).WaitForExit();
            try
            {
                Assert.Equal(0, UpdateFirmware(file));
            }
            finally
            {
                // The attribute is removed even on failure, so Dispose can delete the work folder.
                Process.Start("chattr", "-i " + file).WaitForExit();
            }

            Assert.Equal(firmware, line.Stored("firmware.bin"));
        }

        [Fact]
        public void FileSystemImageIsRebuiltAndSentBehindTheAuthorization()
        {
            byte[] source = FileSystemImage(9000, 3000);

            Assert.Equal(0, UpdateFileSystem(WriteFile("fs.img", source)));

            // The stored image is the first 512 bytes, then the 512 bytes starting at offset + 512
            // (3000 + 512 = 3512), then everything from byte 512 on: 512 + 512 + 8488 = 9512
            // bytes.
            byte[] expected = source.Take(512).Concat(source.Skip(3512).Take(512)).Concat(source.Skip(512)).ToArray();
            Assert.Equal(expected, line.Stored("filesystem.bin"));
        }

        [Fact]
        public void TheDeviceRefusesTheAuthorization()
        {
            var update = new FirmwareUpdate();
            // With a 4096-byte zero file, the top-level path throws instead of returning a code,
            // and its message is the localized authorization failure.
            update.SetUpdataParameter(line.Port, WriteFile("firmware.bin", new byte[4096]));

            var error = Assert.Throws<Exception>(() => update.UpdateFirmwareTopLevel());

            Assert.Equal(Lang.Get("msg_authorization_failed"), error.Message);
        }

        [Fact]
        public void LostPacketsAreResent()
        {
            line.Start("--fault lose");
            byte[] firmware = DeviceLine.Random(8192, 7);

            Assert.Equal(0, UpdateFirmware(WriteFile("firmware.bin", firmware)));

            Assert.Equal(firmware, line.Stored("firmware.bin"));
            lock (line.Output)
            {
                Assert.Contains("block 0: packets missing 1", line.Output);
            }
        }

        [Fact]
        public void ABlockWhoseSumFailsThreeTimesEndsTheTransfer()
        {
            line.Start("--fault sum");

            Assert.Equal(error.ERROR_BLOCK_SEND_CRC_ERROR, UpdateFirmware(WriteFile("firmware.bin", new byte[4096])));
        }

        [Fact]
        public void ADataOffsetPastTheFileIsRefused()
        {
            // With offset 3584 in a 4096-byte file, the block after the offset would start at 3584
            // + 512 = 4096, the file's end, and the update returns -512.
            Assert.Equal(-512, UpdateFileSystem(WriteFile("fs.img", FileSystemImage(4096, 3584))));
        }
    }
}
