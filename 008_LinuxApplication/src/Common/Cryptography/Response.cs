using System;

namespace Obrinex.Common.Cryptography
{
  [Serializable]
  public class Response
  {
    public Response(byte[] buffer, Challenge challenge)
    {
      this.Buffer = buffer;
      this.Challenge = challenge;
    }

    /// <summary>
    /// The response of a device key pad (320 bytes) to a challenge: the 71 key pad bytes from Offset % 320 on,
    /// each XORed with the challenge byte at the same position (modulo the challenge length).
    /// A challenge is solvable if these bytes lie inside the key pad, i.e. Offset % 320 &lt;= 249.
    /// </summary>
    public static Response Create(byte[] key_pad, Challenge challenge)
    {
      // Example: Offset 570 gives start 250.
      int start = challenge.Offset % StandardAes.KEY_PAD_SIZE;

      // The last allowed start is 249, which reads up to key pad index 319. Start 250 would need
      // index 320.
      if (start + RESPONSE_LENGTH > StandardAes.KEY_PAD_SIZE)
      {
        throw new ArgumentException(Unix.Catalog.GetString("The challenge cannot be solved with a key pad."));
      }

      var buffer = new byte[RESPONSE_LENGTH];
      for (int i = 0; i < RESPONSE_LENGTH; i++)
      {
        // The challenge bytes repeat cyclically when shorter than 71. An empty challenge buffer
        // throws DivideByZeroException here.
        buffer[i] = (byte)(key_pad[start + i] ^ challenge.Buffer[i % challenge.Buffer.Length]);
      }

      return new Response(buffer, challenge);
    }

    const int RESPONSE_LENGTH = 71;

    public byte[] Buffer { get; }
    public Challenge Challenge { get; }
  }
}
