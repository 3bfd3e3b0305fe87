/*
 * Times an action with wall-clock DateTime.Now and returns the elapsed span. The finally block
 * also prints a duration to debug output, which happens only in builds with DEBUG defined.
 */
using System;

using System.Diagnostics;
using System.IO.Compression;

namespace Helpers
{
    public static class Diagnostics
    {
        public static TimeSpan Timing(Action A)
        {
            DateTime start = DateTime.Now;
            
            try
            {
                A();
                
                // If A throws, nothing is returned and the exception propagates, but the finally
                // block still prints the time up to the failure.
                return DateTime.Now - start;
            }
            finally
            {
                System.Diagnostics.Debug.Print("Время выполнения: {0}", DateTime.Now - start);
            }
        }

        public static TimeSpan Timing(Action A, string description)
        {
            DateTime start = DateTime.Now;
            
            try
            {
                A();
                
                return DateTime.Now - start;
            }
            finally
            {
                System.Diagnostics.Debug.Print("Время выполнения операции \"{1}\": {0}", DateTime.Now - start, description);
            }
        }
    }
}
