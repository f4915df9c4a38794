/*
 * Holds a challenge buffer and its Offset, the plain sum of its bytes, which the byte[]
 * constructor recomputes for whatever buffer it is given.
 */
using System;
using System.Security.Cryptography;

namespace Obrinex.Common.Cryptography
{
  [Serializable]
  public class Challenge
  {
    public Challenge(ChallengeType challenge_type)
    {
      do
      {
        Buffer = new byte[32];
        RandomNumberGenerator.Fill(Buffer);

        Offset = 0;
        foreach (var b in Buffer)
        {
          Offset += b;
        }
      }
      // For any type but SOLVABLE, draws repeat until Offset % 320 is at most 249; e.g. a byte sum
      // of 600 gives 280 and is redrawn, while with SOLVABLE the first draw is kept.
      while (challenge_type != ChallengeType.SOLVABLE &&
             Offset % 320 > 249);
    }

    public Challenge(byte[] buffer)
    {
      Buffer = buffer;

      Offset = 0;
      foreach (var b in Buffer)
      {
        Offset += b;
      }
    }

    public byte[] Buffer { get; private set; }
    public int Offset { get; private set; }
  }
}
