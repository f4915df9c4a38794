/*
 * Only forwards its message to Exception, so its type is the only distinction.
 */
using System;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
    public class WhiteReferenceException : Exception
    {
        public WhiteReferenceException(string msg) : base(msg) { }
    }
}
