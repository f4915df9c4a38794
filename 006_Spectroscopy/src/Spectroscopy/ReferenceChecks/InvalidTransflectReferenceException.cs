/*
 * Adds nothing to Exception except its own type, so callers can catch it separately.
 */
using System;

namespace Obrinex.Spectroscopy.ReferenceChecks
{
    public class InvalidTransflectReferenceException : Exception
    {
        public InvalidTransflectReferenceException(string msg) : base(msg) { }
    }
}
