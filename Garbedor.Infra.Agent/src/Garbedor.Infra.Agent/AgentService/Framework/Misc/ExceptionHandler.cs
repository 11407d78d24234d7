/*
 * Turns an exception into console text. A ConsoleException yields only its message. Any other
 * exception yields its type name, source, message and stack trace. Inner exceptions are appended
 * recursively after a blank line, and an inner ConsoleException again contributes just its
 * message.
 */
using System;
using System.Collections.Generic;
using ConsoleException = Garbedor.Infra.Agent.Lib.ConsoleException;

namespace Garbedor.Infra.Agent
{
    class ExceptionHandler
    {
        internal static string GetExceptionText(Exception ex)
        {
            var consoleException = ex as ConsoleException;
            if (consoleException != null)
            {
                return consoleException.Message;
            }

            string returnValue = ex.GetType().Name + " occurred in ";
            returnValue = returnValue + ex.Source + "\r\n";
            returnValue = returnValue + "Message: " + ex.Message + "\r\n";
            returnValue = returnValue + "Stack trace:\r\n" + ex.StackTrace + "\r\n";
            if (ex.InnerException != null)
            {
                returnValue = returnValue + "\r\n";
                returnValue = returnValue + ExceptionHandler.GetExceptionText(ex.InnerException);
            }
            return returnValue;
        }
    }
}
