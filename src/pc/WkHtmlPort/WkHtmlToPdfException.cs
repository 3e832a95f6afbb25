/*
 * Exception type used to report failures from the HTML-to-PDF conversion code.
 */
using System;

namespace pc.WkHtmlPort
{
    class WkHtmlToPdfException : Exception
    {
        public WkHtmlToPdfException(string message) : base(message) { }
    }
}
