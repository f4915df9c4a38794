/*
 * Device kind codes backed by ulong, each tagged with a StringValue attribute text.
 */
using Obrinex.Common;

namespace Obrinex.SGS.SerialInterface
{
    public enum DeviceType : ulong
    {
        [StringValue("Unknown")]        Unknown          = 0,
        [StringValue("SGS1900")]        Sgs1900          = 1,
        [StringValue("PT-IM100")]       PTIM100          = 2,
        [StringValue("GerberScan")]     GerberScan       = 3,
        [StringValue("DalsaTor NSeries")] NSeries = 4,
        [StringValue("SGS-NT")]         SgsNt            = 5,
        [StringValue("Calibration Device")] CalibrationDevice = 6,
        [StringValue("ApoIdent")]       ApoIdent         = 7,
        /// <summary>
        /// ApoIdent2X carries the same StringValue text as ApoIdent, so the text alone cannot tell
        /// these two device types apart.
        /// </summary>
        [StringValue("ApoIdent")]       ApoIdent2X       = 8,
        [StringValue("Finder X")]       FinderX          = 9
    }
}
