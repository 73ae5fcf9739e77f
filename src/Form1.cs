using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.IO.Ports;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace S10_Factory_Update_Tool
{
    /// <summary>
    /// Main window. Controls are built in code and labelled through their Tag keys by Lang.Apply.
    /// Every device job runs on a worker thread, because the reader thread's log calls wait for
    /// this window to append them.
    /// </summary>
    public class Form1 : Form
    {
        /// <summary>
        /// The log keeps at most this many characters, so appending stays fast while every data
        /// packet is logged.
        /// </summary>
        private const int LogMaxLength = 100000;

        private readonly FsFileManage fsFileManage = new FsFileManage();
        private readonly ComboBox comboLanguage;
        private readonly ComboBox comboPort;
        private readonly TextBox boxDeviceMode;
        private readonly TextBox boxFwVersion;
        private readonly TextBox boxDevLanguage;
        private readonly TextBox boxModelName;
        private readonly TextBox boxLog;
        private readonly ProgressBar progressDownload;

        public Form1()
        {
            Lang.Load("en-US");

            ClientSize = new Size(1100, 720);
            StartPosition = FormStartPosition.CenterScreen;

            comboLanguage = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Location = new Point(100, 12), Width = 120 };
            comboLanguage.Items.Add(new LangItem("English", "en-US"));
            comboLanguage.Items.Add(new LangItem("中文", "zh-CN"));
            comboLanguage.SelectedIndex = 0;
            comboLanguage.SelectedIndexChanged += (s, e) =>
            {
                Lang.Load(((LangItem)comboLanguage.SelectedItem).Value);
                ApplyLanguage();
            };

            comboPort = new ComboBox { DropDownStyle = ComboBoxStyle.DropDown, Location = new Point(330, 12), Width = 220 };
            comboPort.Items.AddRange(SerialPort.GetPortNames());

            var buttonConnect = NewButton("btn_connect", 560, 10, 110);
            buttonConnect.Click += ButtonConnect_Click;

            Controls.Add(NewLabel("lbl_language", 12, 15, 85));
            Controls.Add(comboLanguage);
            Controls.Add(NewLabel("lbl_port", 240, 15, 85));
            Controls.Add(comboPort);
            Controls.Add(buttonConnect);

            boxDeviceMode = NewInfoBox("lbl_device_mode", 12);
            boxFwVersion = NewInfoBox("lbl_fw_version", 260);
            boxDevLanguage = NewInfoBox("lbl_dev_language", 508);
            boxModelName = NewInfoBox("lbl_model_name", 756);

            var buttonFirmware = NewButton("btn_firmware_update", 12, 78, 180);
            buttonFirmware.Click += ButtonFirmware_Click;
            var buttonFileSystem = NewButton("btn_fs_update", 200, 78, 180);
            buttonFileSystem.Click += ButtonFileSystem_Click;
            var buttonExport = NewButton("btn_model_export", 388, 78, 180);
            buttonExport.Click += ButtonModelExport_Click;
            var buttonImport = NewButton("btn_model_import", 576, 78, 180);
            buttonImport.Click += ButtonModelImport_Click;
            var buttonProductInfo = NewButton("btn_product_info", 764, 78, 180);
            buttonProductInfo.Click += ButtonProductInfo_Click;
            Controls.AddRange(new Control[] { buttonFirmware, buttonFileSystem, buttonExport, buttonImport, buttonProductInfo });

            var panelFiles = new Panel { Location = new Point(12, 120), Size = new Size(630, 588), AutoScroll = true, BorderStyle = BorderStyle.FixedSingle };
            Controls.Add(panelFiles);
            BuildFileTable(panelFiles);

            boxLog = new TextBox
            {
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(652, 120),
                Size = new Size(436, 556)
            };
            progressDownload = new ProgressBar { Location = new Point(652, 684), Size = new Size(436, 24) };
            Controls.Add(boxLog);
            Controls.Add(progressDownload);

            ApplyLanguage();
        }

        /// <summary>
        /// One row per FsFileID but NONE: the name, the two boxes the device's answer fills, and
        /// the button that sends a new file.
        /// </summary>
        private void BuildFileTable(Panel panelFiles)
        {
            var tab = new List<FsFileManage.FsFileInfo>();
            foreach (FsFileManage.FsFileID id in Enum.GetValues(typeof(FsFileManage.FsFileID)))
            {
                if (id == FsFileManage.FsFileID.FS_ID_NONE)
                {
                    continue;
                }

                int y = 4 + tab.Count * 28;
                var info = new FsFileManage.FsFileInfo
                {
                    fileId = (byte)id,
                    fileName = id.ToString().Substring("FS_ID_".Length),
                    boxName = new TextBox { ReadOnly = true, Location = new Point(240, y), Width = 180 },
                    boxSize = new TextBox { ReadOnly = true, Location = new Point(426, y), Width = 80 }
                };
                if ((byte)id < 128)
                {
                    info.pixelWidth = 240;
                    info.pixelHeight = 320;
                    info.sizeMin = 4 + 240 * 320 * 2;
                    info.sizeMax = info.sizeMin;
                }
                else
                {
                    info.playSecondMax = 5;
                    info.sizeMin = 2;
                    info.sizeMax = 5 * 44100;
                }

                var button = NewButton("btn_download", 512, y - 1, 90);
                button.Click += (s, e) => DownloadFile(id);
                panelFiles.Controls.Add(new Label { Text = info.fileName, Location = new Point(4, y + 3), Width = 232 });
                panelFiles.Controls.AddRange(new Control[] { info.boxName, info.boxSize, button });
                tab.Add(info);
            }
            FsFileManage.FsFileTab = tab.ToArray();
        }

        private static Button NewButton(string key, int x, int y, int width)
        {
            return new Button { Tag = key, Location = new Point(x, y), Size = new Size(width, 26) };
        }

        private static Label NewLabel(string key, int x, int y, int width)
        {
            return new Label { Tag = key, Location = new Point(x, y), Width = width };
        }

        private TextBox NewInfoBox(string key, int x)
        {
            var box = new TextBox { ReadOnly = true, Location = new Point(x + 100, 46), Width = 130 };
            Controls.Add(NewLabel(key, x, 49, 98));
            Controls.Add(box);
            return box;
        }

        private void ApplyLanguage()
        {
            Lang.Apply(this);
            Text = Lang.Get("form_title");
        }

        private string PortName
        {
            get { return comboPort.Text.Trim(); }
        }

        /// <summary>
        /// Shows the device-mode message and returns false unless the device is in factory mode.
        /// </summary>
        private static bool DeviceModeReady()
        {
            string text = FsFileManage.CheckDeviceRunMode(1);
            if (text != "")
            {
                Msg.Error(text);
                return false;
            }
            return true;
        }

        private static string SelectOpenFile()
        {
            using (var dialog = new OpenFileDialog())
            {
                return dialog.ShowDialog() == DialogResult.OK ? dialog.FileName : null;
            }
        }

        private static void CheckReturn(int ret)
        {
            if (ret != 0)
            {
                throw new Exception(Lang.Get("msg_operation_failed") + ret);
            }
        }

        private static async Task RunJob(Func<Task> job)
        {
            try
            {
                await job();
                Msg.Info(Lang.Get("msg_update_successful"));
            }
            catch (Exception ex)
            {
                Msg.Error(ex.Message);
            }
        }

        private async void ButtonConnect_Click(object sender, EventArgs e)
        {
            string port = PortName;
            try
            {
                await Task.Run(() => Connect(port));
                for (uint i = 0; i < FsFileManage.FsFileTab.Length; i++)
                {
                    await fsFileManage.RefreshFileInfoDisplay(port, i);
                }
            }
            catch (Exception ex)
            {
                Msg.Error(ex.Message);
            }
        }

        /// <summary>
        /// Reads the mode, version, language and model name. The mode is kept only when the
        /// device answers, so a failed Connect leaves the device jobs locked.
        /// </summary>
        private void Connect(string port)
        {
            byte mode = 0;
            uint version = 0;
            byte language = 0;
            string modelName = "";

            FsFileManage.DeviceMode = 0;
            CheckReturn(new GeneralCommand().UpdataGetDeviceMode(port, ref mode));
            FsFileManage.DeviceMode = mode;
            SafeSetText(boxDeviceMode, mode.ToString());
            CheckReturn(new GeneralCommand().UsbGetFwmVersion(port, ref version));
            SafeSetText(boxFwVersion, "0x" + version.ToString("X8"));
            CheckReturn(new FsFileUpdata().UpdataFileGetSystemLanguage(port, ref language));
            FsFileManage.DevLanguage = (FsFileManage.CoreSysLanguageInfo)language;
            SafeSetText(boxDevLanguage, FsFileManage.DevLanguage.ToString().Replace("SYSTEM_LANGUAGE_", ""));
            CheckReturn(new ModelHandler().GetCurrentModelNameHandler(port, ref modelName));
            SafeSetText(boxModelName, modelName);
        }

        /// <summary>
        /// The device-mode rule, the file choice and the confirmation before an update; null when
        /// any of them stops it.
        /// </summary>
        private string SelectUpdateFile(string confirmKey)
        {
            string file;
            if (!DeviceModeReady() || (file = SelectOpenFile()) == null
                || !ConfirmDialog.ShowConfirm(Lang.Get(confirmKey) + "\n" + file, Lang.Get("btn_update")))
            {
                return null;
            }
            return file;
        }

        private async void ButtonFirmware_Click(object sender, EventArgs e)
        {
            string file = SelectUpdateFile("msg_confirm_firmware_update");
            if (file != null)
            {
                var update = new FirmwareUpdate();
                update.SetUpdataParameter(PortName, file);
                await RunJob(() => Task.Run(() => update.UpdateFirmwareTopLevel()));
            }
        }

        private async void ButtonFileSystem_Click(object sender, EventArgs e)
        {
            string file = SelectUpdateFile("msg_confirm_fs_update");
            if (file != null)
            {
                var update = new FsUpdate();
                update.SetUpdataParameter(PortName, file);
                await RunJob(() => Task.Run(() => update.UpdateFileSystemTopLevel()));
            }
        }

        private async void DownloadFile(FsFileManage.FsFileID id)
        {
            string path = "";
            string port = PortName;
            bool chosen;
            if (!DeviceModeReady())
            {
                return;
            }
            try
            {
                chosen = (byte)id < 128
                    ? fsFileManage.FsFileImageSelectHandler(id, ref path)
                    : fsFileManage.FsFileSoundSelectHandler(id, ref path);
            }
            catch (Exception ex)
            {
                Msg.Error(ex.Message);
                return;
            }
            if (chosen)
            {
                await RunJob(() => Task.Run(() => fsFileManage.FsFileDownloadHandler(id, port, path)));
            }
        }

        private async void ButtonModelExport_Click(object sender, EventArgs e)
        {
            string path;
            if (!DeviceModeReady() || (path = ExportHelper.SelectSavePath("model")) == null)
            {
                return;
            }
            string port = PortName;
            string result = "";
            try
            {
                CheckReturn(await Task.Run(() => new ModelHandler().ModelDataExportHandler(port, path, ref result)));
                Msg.Info(result);
            }
            catch (Exception ex)
            {
                Msg.Error(ex.Message);
            }
        }

        private async void ButtonModelImport_Click(object sender, EventArgs e)
        {
            string file;
            if (!DeviceModeReady() || (file = SelectOpenFile()) == null)
            {
                return;
            }
            string port = PortName;
            string result = "";
            try
            {
                int ret = await Task.Run(() => new ModelHandler().ModelDataImportHandler(port, File.ReadAllBytes(file), ref result));
                if (ret == 0)
                {
                    Msg.Info(result);
                }
                else
                {
                    Msg.Error(result != "" ? result : Lang.Get("msg_import_failed") + ":" + ret);
                }
            }
            catch (Exception ex)
            {
                Msg.Error(ex.Message);
            }
        }

        private async void ButtonProductInfo_Click(object sender, EventArgs e)
        {
            if (!DeviceModeReady())
            {
                return;
            }
            string port = PortName;
            byte[] buff = new byte[0x2000];
            try
            {
                CheckReturn(await Task.Run(() => new ProductInfoQuery().ReadProductInfoPageHandler(port, ref buff)));
            }
            catch (Exception ex)
            {
                Msg.Error(ex.Message);
                return;
            }
            Logger.Log(HexUtil.ToHex(buff, 16));
            string path = ExportHelper.SelectSavePath("product_info");
            if (path == null)
            {
                return;
            }
            if (FileUtil.SaveBinToExeDir(buff, path))
            {
                Msg.Info(Lang.Get("msg_save_successful") + "\r" + path);
            }
            else
            {
                Msg.Error(Lang.Get("msg_save_failed"));
            }
        }

        public void AppendLog(string log)
        {
            if (boxLog.TextLength > LogMaxLength)
            {
                boxLog.Text = boxLog.Text.Substring(boxLog.TextLength - LogMaxLength / 2);
            }
            boxLog.AppendText(log + Environment.NewLine);
        }

        public void AppendError(string log)
        {
            AppendLog(Lang.Get("log_error") + log);
        }

        public void AppendDownloadProcess(int blockIndex, float downloadPercent)
        {
            progressDownload.Value = Math.Max(0, Math.Min(100, (int)downloadPercent));
        }

        public void AppendDownloadResult(int retCode, uint deviceErrCode, string exp)
        {
            AppendLog(string.Format(Lang.Get("log_download_result"), retCode, deviceErrCode, exp));
        }

        /// <summary>
        /// Sets a box's text from any thread, marshalling to the thread that owns the box.
        /// </summary>
        public static void SafeSetText(TextBox box, string text)
        {
            if (box.InvokeRequired)
            {
                box.Invoke(new MethodInvoker(() => box.Text = text));
            }
            else
            {
                box.Text = text;
            }
        }
    }
}
