/*
 * Serializable sample holder codes stored as int values, where zero means no holder.
 */
using System;

namespace Obrinex.SGS.Benchtop.FinderSetup
{
    [Serializable]
    public enum SampleHolderType
    {
        None = 0x00,
        V9F3Prototype = 0x01,
        V9FinderxWithoutLDW = 0x02,
        V9FinderxWithLDW = 0x03
    }
}
