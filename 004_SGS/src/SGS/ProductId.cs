/*
 * Names the USB product ids that ProductInfo translates into display names. The decimal values 39
 * to 47 are the same ids written there as 0x0027 to 0x002F.
 */
namespace Obrinex.SGS
{
    public static class ProductId
    {
        /// <summary>
        /// The one id whose ProductInfo entry lists several product names.
        /// </summary>
        public const uint SGS1900_GROUP                 = 0x9C70;

        public const uint SGS1900B                      = 0x9C72;
        public const uint SGS1900C                      = 0x9C73;

        public const uint INNO_NIR                      = 0;
        public const uint CALIBRATION_DEVICE            = 1;
        public const uint APOIDENT2_SGS                 = 39;
        public const uint ES20_OEM                      = 40;
        public const uint APOIDENT_2X_ES20              = 41;
        public const uint ES20_SENSOR_FINDER2           = 42;
        public const uint FINDER2_USB_DEVICE            = 43;
        public const uint PPF2_FINDER2_                 = 44;
        public const uint ES22_SENSOR_FINDER2           = 45;
        public const uint ES22_SENSOR_APOIDENT_2_1      = 46;
        public const uint ES22_SENSOR_FINDERX           = 47;

        public const uint ES20_USB_DFU_BOOTLOADER_      = 0x0100;
        public const uint FINDER2_BOOTLOADER            = 0x0101;
    }
}
