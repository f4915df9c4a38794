/*
 * Declares ChallengeType, a serializable enum with three named challenge kinds.
 */
using System;

namespace Obrinex.Common.Cryptography
{

    [Serializable]
    public enum ChallengeType
    {
        FullKeypad,
        RestrictedKeypad,
        SOLVABLE
    }    
}
