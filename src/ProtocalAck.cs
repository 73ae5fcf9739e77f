/*
 * Holds one acknowledgement: a fixed 1000-byte buffer and a length field, both starting at zero.
 */
using System;
using System.IO.Ports;
using System.Windows.Forms;

namespace S10_Factory_Update_Tool
{
    /// <summary>
    /// 存放协议ACK数据的对象
    /// </summary>
    public class ProtocalAck
    {
        public int AckLength;
        public byte[] AckBuff = new byte[1000];
        public ProtocalAck()
        {
            AckLength = 0;
            Array.Clear(AckBuff, 0, 1000);
        }
    }

}
