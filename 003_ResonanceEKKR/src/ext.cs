/*
 * Tests whether a serial pin change event includes any of the given pin flags.
 */
using System.IO.Ports;
using Helpers;

namespace Resonance.EKKR
{
    static class ext
    {
        public static bool IsSet(this SerialPinChangedEventArgs event_arg, SerialPinChange eventTypes)
        {
            return (event_arg.EventType & eventTypes) != 0;
        }
    }
}
