/*
 * Application exception that carries an optional error title next to the message, with overloads
 * that also wrap an inner exception.
 */
using System;
namespace ObteVo.IrpRef.Exceptions
{
    public class SMException : Exception
    {
        public string errTitle;
        public SMException(string message, string errTitle = "") : base(message)
        {
            this.errTitle = errTitle;
        }

        /// <summary>
        /// This overload leaves errTitle null, unlike the first overload's empty default.
        /// </summary>
        public SMException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public SMException(string message, string errTitle, Exception innerException) : base(message, innerException)
        {
            this.errTitle = errTitle;
        }
    }
}
