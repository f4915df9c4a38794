/*
 * An exception that only passes its message to Exception, adding no members.
 */
using System;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
    public class BlackReferenceException : Exception
    {
        public BlackReferenceException(string msg) : base(msg) { }
    }
}
