/*
 * Small helpers for hex-dumping byte arrays, writing bytes next to the executable, choosing a save
 * path through a dialog, and reading a zero-terminated ASCII string from a buffer.
 */
namespace S10_Factory_Update_Tool
{
    public static class HexUtil
    {
        public static string ToHex(byte[] buffer, int bytesPerLine = 0)
        {
            // Null and empty input give the literal text (empty) rather than an empty string.
            if (buffer == null || buffer.Length == 0)
            {
                return "(empty)";
            }

            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            
            for (int i = 0; i < buffer.Length; i++)
            {
                // Each byte becomes two uppercase hex digits plus a space, so {0x0A, 0xFF} gives
                // "0A FF ". A positive bytesPerLine breaks the line after every N bytes, zero adds
                // one newline at the end, and a negative value adds neither.
                sb.AppendFormat("{0:X2} ", buffer[i]);
                if (bytesPerLine > 0 && (i + 1) % bytesPerLine == 0)
                {
                    sb.AppendLine();
                }
            }
            
            if (bytesPerLine == 0)
            {
                sb.AppendLine();
            }
            
            return sb.ToString();
        }
    }

    public static class FileUtil
    {
        public static bool SaveBinToExeDir(byte[] buffer, string fileName)
        {
            // Returns false for null or empty data and for any write exception, which is
            // swallowed; an absolute fileName replaces the executable folder.
            if (buffer == null || buffer.Length == 0)
            {
                return false;
            }

            try
            {
                string savePath = System.IO.Path.Combine(System.AppDomain.CurrentDomain.BaseDirectory, fileName);
                System.IO.File.WriteAllBytes(savePath, buffer);
                return true;
            }
            catch
            {
                return false;
            }
        }
    }

    public static class ExportHelper
    {
        public static string SelectSavePath(string defaultName, string extension = "bin")
        {
            using (System.Windows.Forms.SaveFileDialog dialog = new System.Windows.Forms.SaveFileDialog())
            {
                // The suggested name joins the default name, the current local time in
                // yyyyMMdd_HHmmss form and the extension; cancelling the dialog returns null.
                dialog.FileName = string.Format("{0}_{1:yyyyMMdd_HHmmss}.{2}", defaultName, System.DateTime.Now, extension);
                dialog.Filter = extension.ToUpper() + "文件 (*." + extension + ")|*." + extension + "|所有文件 (*.*)|*.*";
                dialog.DefaultExt = extension;
                dialog.AddExtension = true;

                if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                {
                    return dialog.FileName;
                }
                return null;
            }
        }

        public static string GetCString(byte[] buffer, int startIndex = 0)
        {
            if (buffer == null)
            {
                throw new System.ArgumentNullException("buffer");
            }

            if (startIndex < 0 || startIndex >= buffer.Length)
            {
                throw new System.ArgumentOutOfRangeException("startIndex");
            }

            // Stops at the first zero byte at or after startIndex, or at the end of the buffer, so
            // {0x41, 0x42, 0, 0x43} from 0 gives AB. An empty buffer always throws because no
            // startIndex is valid.
            int nullIndex = System.Array.IndexOf(buffer, (byte)0, startIndex);
            if (nullIndex < 0)
            {
                nullIndex = buffer.Length;
            }
            
            return System.Text.Encoding.ASCII.GetString(buffer, startIndex, nullIndex - startIndex);
        }
    }
}
