/*
 * Reads a product information page of up to 0x2000 bytes from the device into the caller's buffer,
 * 256 bytes per request, and stops once the buffer is full. The buffer length decides how many
 * blocks are requested. A buffer longer than the page keeps its tail untouched after 32 blocks.
 */
using System;

namespace S10_Factory_Update_Tool
{
    class ProductInfoQuery
    {
        private const uint PRODUCT_INFO_PAGE_SIZE = 0x2000;
        private const uint PRODUCT_INFO_BLOCK_SIZE = 256;

        public int ReadProductInfoPageHandler(string ComName, ref byte[] buff)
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
                // One block buffer is reused for every request, and each reply is copied out
                // before the next call.
                byte[] TempData = new byte[PRODUCT_INFO_BLOCK_SIZE];

                for (byte cnt = 0; cnt < PRODUCT_INFO_PAGE_SIZE / PRODUCT_INFO_BLOCK_SIZE; cnt++)
                {
                    // 发送查询数据块
                    ret = protocal.GetProductInfoPage(cnt, ref TempData, ref CommpondProtocalLength);
                    if (ret != 0)
                    {
                        return ret;
                    }
                    // The remaining room picks the case: more than a block copies a full block,
                    // exactly a block copies it and stops, and less copies the remainder and
                    // stops. A 600-byte buffer takes 256, then 256, then 600 % 256 = 88 bytes. An
                    // empty buffer still costs one request.
                    if (buff.Length - (cnt * PRODUCT_INFO_BLOCK_SIZE) > PRODUCT_INFO_BLOCK_SIZE)
                    {
                        Array.Copy(TempData, 0, buff, cnt * PRODUCT_INFO_BLOCK_SIZE, PRODUCT_INFO_BLOCK_SIZE);
                    }
                    else if(buff.Length - (cnt * PRODUCT_INFO_BLOCK_SIZE) == PRODUCT_INFO_BLOCK_SIZE)
                    {
                        Array.Copy(TempData, 0, buff, cnt * PRODUCT_INFO_BLOCK_SIZE, PRODUCT_INFO_BLOCK_SIZE);
                        break;
                    }
                    else
                    {
                        Array.Copy(TempData, 0, buff, cnt * PRODUCT_INFO_BLOCK_SIZE, buff.Length % PRODUCT_INFO_BLOCK_SIZE);
                        break;
                    }
                }

                return ret;
            }
            finally
            {
                protocal.ProtocalCloseCom();
            }
        }


    }
}
