/*
 * Requires throws a new T built by Activator from the message when the result is false.
 */
using System;

namespace System.Diagnostics.Contracts
{
    public static class Contract
    {
        public static void Requires<T>(bool result, string message = null) where T : Exception
        {
            if (!result)
                throw (T)Activator.CreateInstance(typeof(T), message);
        }
    }
}
