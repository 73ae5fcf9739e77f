/*
 * Offers two single-request queries, device system type and firmware version. Each opens its own
 * Protocal on the named port, makes one call and closes the port in finally. A failure to open
 * becomes a localized exception; otherwise the call's return code is passed back unchanged and the
 * value it writes lands in the ref argument.
 */
using System;

namespace S10_Factory_Update_Tool
{
    class GeneralCommand
    {
        /// <summary>
        /// 获取设备类型
        /// </summary>
        public int UpdataGetDeviceMode(string ComName, ref byte DeviceSystemType)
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
                // The original exception is dropped, so only the localized message reaches the
                // caller.
                throw new Exception(Lang.Get("msg_port_connection_failed"));
            }

            // 执行消息处理
            try
            {
                uint CommpondProtocalLength = 0;

                ret = protocal.GetSystemType(ref DeviceSystemType, ref CommpondProtocalLength);

                return ret;

            }
            finally
            {
                protocal.ProtocalCloseCom();
            }

        }

        /// <summary>
        /// 获取模块固件版本
        /// </summary>
        public int UsbGetFwmVersion(string ComName, ref uint FwmVersion)
        {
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

                int ret = protocal.GetVersion(ref FwmVersion, ref CommpondProtocalLength);

                return ret;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }




    }
}
