/*
 * Spectrometer hardware versions backed by ulong, each tagged with a StringValue text that matches
 * its member name apart from letter case.
 */
using Obrinex.Common;

namespace Obrinex.SGS.SerialInterface
{
    public enum SpectrometerVersion : ulong
    {
        [StringValue("Unknown")]   Unknown   =  0,
        [StringValue("SGS1900_V1")] Sgs1900_V1 =  1,
        [StringValue("SGS1900_V2")] Sgs1900_V2 =  2,
        [StringValue("SGS1900_V3")] Sgs1900_V3 =  3,
        [StringValue("SGS1900_V4")] Sgs1900_V4 =  4,
        [StringValue("SGS1900_V5")] Sgs1900_V5 =  5,
        [StringValue("SGS1900_V6")] Sgs1900_V6 =  6,
        [StringValue("SGS1900_V7")] Sgs1900_V7 =  7,
        [StringValue("SGS1900_V8")] Sgs1900_V8 =  8,
        [StringValue("SGS1900_V9")] Sgs1900_V9 =  9,

        /// <summary>
        /// Values from 10 on belong to the ES models, while the SGS1900 versions take 1 through 9.
        /// </summary>
        [StringValue("ES20_V1")]  ES20_V1  = 10,
        [StringValue("ES22_V1")]  ES22_V1  = 11
    };
}
