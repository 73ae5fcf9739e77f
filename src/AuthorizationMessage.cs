/*
 * Runs a challenge-response authorization with a device on the named port. A random 32-bit value
 * goes out with the product ID query, the reply is checked against it, and a key derived from the
 * same value is sent back. Protocol errors come back as the return value and the outcome comes
 * back in Result, so callers must check both.
 */
using System;
using System.Security.Cryptography;

namespace S10_Factory_Update_Tool
{
    class AuthorizationMessage
    {
        public const uint PRODUCT_AUTHORIZATION_CODE = 0x453DF901;              // 产品授权码
        public const uint PRODUCT_REPETITIVE_ID_S10 = 0x03010301;               // S10 查询产品ID重复次数

        /// <summary>
        /// Result is left unchanged when a protocol call fails; it becomes 0x01 when the ID check
        /// fails, and otherwise takes the device's first reply byte.
        /// </summary>
        public int AuthorizationMessageHandler(string ComName, ref byte Result)
        {
            int ret = 0;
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

                // 构造随机数
                byte[] RandData = new byte[4];
                byte[] RandBytes = new byte[4];
                using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                {
                    rng.GetBytes(RandBytes);
                }
                uint Value = BitConverter.ToUInt32(RandBytes, 0);
                // RandData holds Value least significant byte first, and GetProductID overwrites
                // it with the reply.
                RandData[0] = (byte)(Value >> 0);
                RandData[1] = (byte)(Value >> 8);
                RandData[2] = (byte)(Value >> 16);
                RandData[3] = (byte)(Value >> 24);

                // 查询产品ID
                ret = protocal.GetProductID(ref RandData, ref CommpondProtocalLength);
                if (ret != 0)
                {
                    return ret;
                }

                // 验证产品ID是否合法
                if ((((RandData[3] << 24) | (RandData[2] << 16) | (RandData[1] << 8) | (RandData[0] << 0)) ^ (int)Value) != PRODUCT_REPETITIVE_ID_S10)
                {
                    // The reply, read back low byte first and XORed with Value, must equal
                    // PRODUCT_REPETITIVE_ID_S10; for Value 0x00000001 the device must answer
                    // 0x03010300. On a mismatch ret is still 0.
                    Result = 0x01;
                    return ret;
                }

                // 更新授权码根据随机数
                uint AuthKey = (Value ^ PRODUCT_REPETITIVE_ID_S10 ^ PRODUCT_AUTHORIZATION_CODE);

                // AuthKey XORs the challenge with both constants, so it changes with every random
                // value; it is sent in the same byte order.
                RandData[0] = (byte)(AuthKey >> 0);
                RandData[1] = (byte)(AuthKey >> 8);
                RandData[2] = (byte)(AuthKey >> 16);
                RandData[3] = (byte)(AuthKey >> 24);

                // 发送授权码
                ret = protocal.SendAuthorizationInfo(ref RandData, ref CommpondProtocalLength);
                if (ret != 0)
                {
                    return ret;
                }

                // 明文直接对比(通过第一个字节获取是否成功)
                Result = RandData[0];

                return ret;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }


    }
}
