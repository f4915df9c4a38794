/*
 * Firmware error status held as short-backed bit flags, one bit for each kind of error.
 */
using System;

namespace Obrinex.SGS
{
    /// <summary>
    /// SGS_ERROR_NONE is 0, and bits 0 to 9 combine; for example, I2C plus TIMEOUT is 1 + 512 =
    /// 513.
    /// </summary>
    [Flags]
    public enum SGSFirmwareStatusType : short
    {
        SGS_ERROR_NONE                      = 0,
        SGS_ERROR_I2C                       = (1 << 0),
        SGS_ERROR_SPI                       = (1 << 1),
        SGS_ERROR_INIT                      = (1 << 2),
        SGS_ERROR_STKOV                     = (1 << 3),
        SGS_ERROR_HOST                      = (1 << 4),
        SGS_ERROR_TEMP                      = (1 << 5),
        SGS_ERROR_EEP                       = (1 << 6),
        SGS_ERROR_CRC                       = (1 << 7),
        SGS_ERROR_FINDER                    = (1 << 8),
        SGS_ERROR_TIMEOUT                   = (1 << 9)
    }
}
