/*
 * Provides the UI support layer. Lang loads a flat JSON table of key-to-text pairs for the chosen
 * language, plus an en-US table. It resolves keys with that fallback and pushes translations onto
 * controls whose Tag holds a key. Msg and ConfirmDialog show message boxes and a hand-built
 * OK/Cancel dialog, and they take their captions from Lang. SourceMode decides whether tables come
 * from files beside the executable or from embedded resources, so it must be set before Load.
 * Until Load runs, both tables are empty and Get returns the bracketed key.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Text;
using System.Windows.Forms;

namespace S10_Factory_Update_Tool
{
    // ControlLocalization.cs 与 LangLoader.cs 合并

    public class LangItem
    {
        public string Text { get; set; }
        public string Value { get; set; }

        public LangItem(string text, string value)
        {
            Text = text;
            Value = value;
        }

        /// <summary>
        /// Returning Text lets list controls such as combo boxes display the caption, while Value
        /// stays available to code that reads the selected item.
        /// </summary>
        public override string ToString()
        {
            return Text;
        }
    }

    public enum LangSource
    {
        File,
        Resource
    }

    public static class Lang
    {
        /// <summary>
        /// Table for the current language; every Load replaces it wholesale and never merges into
        /// it.
        /// </summary>
        private static Dictionary<string, string> _data = new Dictionary<string, string>();
        /// <summary>
        /// en-US table that Get consults when a key is missing from _data; it is reloaded on every
        /// Load, even when the current language is en-US.
        /// </summary>
        private static Dictionary<string, string> _fallback = new Dictionary<string, string>();

        public static LangSource SourceMode { get; set; } = LangSource.File;

        private static string _currentLang = "en-US";

        /// <summary>
        /// 加载语言文件
        /// </summary>
        public static void Load(string lang)
        {
            // Null or empty falls back to en-US, so the same content ends up in both tables.
            if (string.IsNullOrEmpty(lang))
            {
                lang = "en-US";
            }

            _currentLang = lang;
            // A missing file or resource yields an empty table rather than an error, but malformed
            // JSON makes JsonConvert throw out of Load.
            _data = Parse(LoadJson(lang));
            _fallback = Parse(LoadJson("en-US"));
        }

        /// <summary>
        /// 读取文本
        /// </summary>
        private static string LoadJson(string lang)
        {
            // Resource names swap the hyphen for an underscore, so zh-CN becomes lang_zh_CN;
            // byte[] resources are decoded as UTF-8 and anything else via ToString.
            if (SourceMode == LangSource.Resource)
            {
                var resName = "lang_" + lang.Replace("-", "_");
                var res = Properties.Resources.ResourceManager.GetObject(resName);

                if (res == null)
                {
                    return "";
                }

                if (res is byte[] bytes)
                {
                    return Encoding.UTF8.GetString(bytes);
                }

                return res.ToString();
            }
            else
            {
                // The path resolves one folder above the executable's directory, under
                // Resources/Language/Lang, with names such as lang.en-US.json.
                var langPath = Path.Combine(
                    Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../Resources/Language/Lang"),
                    $"lang.{lang}.json"
                );

                if (!File.Exists(langPath))
                {
                    return "";
                }

                return File.ReadAllText(langPath, Encoding.UTF8);
            }
        }

        /// <summary>
        /// 字符串转换为键值对
        /// </summary>
        private static Dictionary<string, string> Parse(string json)
        {
            // Empty or whitespace text and a JSON null literal both yield an empty table instead
            // of null.
            if (string.IsNullOrWhiteSpace(json))
            {
                return new Dictionary<string, string>();
            }

            return JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
        }

        /// <summary>
        /// 获取翻译文本
        /// </summary>
        public static string Get(string key)
        {
            // Lookup order is current language, then en-US, then the key in brackets; a missing
            // msg_info shows as [msg_info], which makes untranslated keys visible on screen. A
            // null key makes TryGetValue throw.
            if (_data != null && _data.TryGetValue(key, out var value))
            {
                return value;
            }

            if (_fallback != null && _fallback.TryGetValue(key, out var fallbackValue))
            {
                return fallbackValue;
            }

            return $"[{key}]";
        }

        /// <summary>
        /// 将 Tag 中的翻译 key 应用到控件的 Text
        /// </summary>
        public static void Apply(Control parent)
        {
            // Walks the whole control tree depth-first; controls without a string Tag keep their
            // text, but their children are still visited.
            if (parent == null) return;

            foreach (Control c in parent.Controls)
            {
                if (c.Tag is string key)
                {
                    c.Text = Get(key);
                }

                if (c.HasChildren)
                {
                    Apply(c);
                }
            }
        }
    }
    // Notify.cs
    public static class Msg
    {
        /// <summary>
        /// Each box takes its caption from Lang, so the caption is only translated after Load has
        /// run; before that it shows the bracketed key.
        /// </summary>
        public static void Info(string content)
        {
            MessageBox.Show(content, Lang.Get("msg_info"),
                MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        public static void Error(string content)
        {
            MessageBox.Show(content, Lang.Get("msg_error"),
                MessageBoxButtons.OK, MessageBoxIcon.Error);
        }

        /// <summary>
        /// Returns DialogResult.Yes or DialogResult.No, which the caller compares itself.
        /// </summary>
        public static DialogResult ConfirmYesNo(string content)
        {
            return MessageBox.Show(content, Lang.Get("msg_confirm"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        }
    }
    // ConfirmDialog.cs

    public class ConfirmDialog : Form
    {
        /// <summary>
        /// Lays out the dialog by hand in pixels: icon at the left, wrapped message beside it, and
        /// buttons right-aligned below whichever of the two is taller.
        /// </summary>
        private ConfirmDialog(string title, string message, string okText, string cancelText)
        {
            Font = SystemFonts.MessageBoxFont;
            Text = title;

            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ShowIcon = false;

            // The icon spans x 15 to 47 and y 18 to 50, so the label starts at x = 47 + 15 = 62.
            var pic = new PictureBox
            {
                Image = SystemIcons.Warning.ToBitmap(),
                Size = new Size(32, 32),
                Location = new Point(15, 18),
                SizeMode = PictureBoxSizeMode.StretchImage
            };

            // AutoSize with MaximumSize width 320 and height 0 wraps long messages at 320 pixels
            // while letting the height grow.
            var lbl = new Label
            {
                AutoSize = true,
                MaximumSize = new Size(320, 0),
                Text = message,
                Location = new Point(pic.Right + 15, 18)
            };

            Controls.Add(pic);
            Controls.Add(lbl);

            var ok = new Button { Text = okText, DialogResult = DialogResult.OK, UseVisualStyleBackColor = true };
            var cancel = new Button { Text = cancelText, DialogResult = DialogResult.Cancel, UseVisualStyleBackColor = true };

            // Each button is at least 80 wide, or else its text width plus 20; a caption measuring
            // 100 gives a 120-wide button.
            ok.Size = new Size(Math.Max(80, TextRenderer.MeasureText(okText, Font).Width + 20), 28);
            cancel.Size = new Size(Math.Max(80, TextRenderer.MeasureText(cancelText, Font).Width + 20), 28);

            // The width is the largest of 340, the label's right edge plus a 15 margin, and both
            // buttons plus 45 for margins and the gap.
            int formWidth = Math.Max(340, lbl.Right + 15);
            formWidth = Math.Max(formWidth, ok.Width + cancel.Width + 45);

            // A one-line message ends above the icon's bottom of 50, so the buttons sit at y = 70
            // and the client area is 115 high. The extra 45 holds the 28-high buttons plus a
            // bottom margin.
            int bottomY = Math.Max(pic.Bottom, lbl.Bottom) + 20;
            ClientSize = new Size(formWidth, bottomY + 45);

            // Cancel is placed first because OK is positioned from Cancel's left edge, 8 pixels
            // apart.
            cancel.Location = new Point(ClientSize.Width - 15 - cancel.Width, bottomY);
            ok.Location = new Point(cancel.Left - 8 - ok.Width, bottomY);

            Controls.Add(ok);
            Controls.Add(cancel);

            // Enter clicks OK and Escape clicks Cancel, giving DialogResult OK or Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The short form uses the localized info caption as title and the localized cancel text
        /// for the second button; closing the window counts as not confirmed.
        /// </summary>
        public static bool ShowConfirm(string message, string okText)
        {
            using (var dlg = new ConfirmDialog(Lang.Get("msg_info"), message, okText, Lang.Get("msg_cancel")))
            {
                return dlg.ShowDialog() == DialogResult.OK;
            }
        }

        public static bool ShowConfirm(string title, string message, string okText, string cancelText)
        {
            using (var dlg = new ConfirmDialog(title, message, okText, cancelText))
            {
                return dlg.ShowDialog() == DialogResult.OK;
            }
        }
    }
}
