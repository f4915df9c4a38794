namespace Obrinex.SGS
{
    public static class VendorId
    {
        /// <summary>
        /// Future Technology Devices International - hardware components: FT245BL.
        /// </summary>
        public const uint FTDI = 0x0403;

        /// <summary>
        /// Obrinex - hardware components: STM32.
        /// </summary>
        public const uint OBRINEX = 0x3111;

        /// <summary>
        /// All vendor IDs
        /// </summary>
        public static System.Collections.Generic.IEnumerable<uint> All
        {
            // Builds a new array on every call.
            get => new uint[] { FTDI, OBRINEX };
        }
    }
}
