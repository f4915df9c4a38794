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

    public byte[] Buffer { get; }
    public Challenge Challenge { get; }
  }
}
