/*
 * Holds a product identifier as a compile-time constant.
 */
namespace S10_Factory_Update_Tool
{
    class GlobalConstant
    {
        public const ushort PRODUCT_ID_S10 = 0x0301; // S10 产品ID
    }
}
