/*
 * Exception that carries only a message, thrown for integration failures.
 */
using System;

namespace ESocial.Services
{
    public class IntegradorException : Exception
    {
        public IntegradorException(string message) : base(message)
        {

        }
    }
}
