/*
 * Exception type with a default constructor and a message constructor, adding no members of its
 * own.
 */
using System;

namespace PdfSafeClientGui
{
    class LogicException : System.Exception
    {
        public LogicException() { }

        public LogicException(string message) : base(message) { }
    }
}
