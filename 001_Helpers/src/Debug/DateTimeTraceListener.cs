/*
 * Wraps another trace listener and puts the current local date and time in front of every message
 * before passing it on. The parameterless constructor wraps a console listener, and Close closes
 * both this listener and the wrapped one.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace Helpers.Debug
{
    [DebuggerStepThrough]
    public class DateTimeTraceListener : TraceListener
    {
        public DateTimeTraceListener()
            : this(new ConsoleTraceListener())
        {
        }

        public DateTimeTraceListener(Stream stm)
            : this(new TextWriterTraceListener(stm))
        {
        }

        public DateTimeTraceListener(TextWriter tw)
            : this(new TextWriterTraceListener(tw))
        {
        }

        /// <summary>
        /// The initializer runs before every constructor body, and every constructor ends in the
        /// last one, so this console listener is always replaced by the listener passed in.
        /// </summary>
        TraceListener ctl = new ConsoleTraceListener();
        public DateTimeTraceListener(TraceListener ctl)
        {
            this.ctl = ctl;
        }

        public override void Write(string message)
        {
            var now = DateTime.Now;
            ctl.Write(string.Format("[{0} {1}]   {2}", now.ToShortDateString(), now.ToLongTimeString(), message));
        }

        public override void WriteLine(string message)
        {
            var now = DateTime.Now;
            ctl.WriteLine(string.Format("[{0} {1}]   {2}", now.ToShortDateString(), now.ToLongTimeString(), message));
        }

        public override void Close()
        {
            base.Close();
            ctl.Close();
        }
    }
}
