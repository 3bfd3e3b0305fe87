/*
 * Extension methods for raising delegates and events. The InvokeIfNotNull forms call the delegate
 * only when it is non-null and let exceptions propagate; the InvokeProtected forms do the same but
 * catch and discard any exception. Because the delegate arrives as a parameter, the null check and
 * the call use the same reference even if the event field changes meanwhile.
 */
using System;
using System.Diagnostics;

namespace Helpers
{
	[DebuggerStepThrough]
    public static class Event
    {
        public static void InvokeIfNotNull(this Action A)
        {
            if (A != null)
                A();
        }

        public static void InvokeIfNotNull(this EventHandler EH, object sender)
        {
            // Handlers without event data receive EventArgs.Empty.
            if (EH != null)
                EH(sender, EventArgs.Empty);
        }

        public static void InvokeIfNotNull<T>(this EventHandler<T> EH, object sender, T param)
            where T : EventArgs
        {
            if (EH != null)
                EH(sender, param);
        }

        public static void InvokeIfNotNull<T>(this Action<T> A, T param1)
        {
            if (A != null)
                A(param1);
        }

        public static void InvokeIfNotNull<T1, T2>(this Action<T1, T2> A, T1 param1, T2 param2)
        {
			if (A != null)
                A(param1, param2);
        }

        public static void InvokeIfNotNull<T1, T2, T3>(this Action<T1, T2, T3> A, T1 param1, T2 param2, T3 param3)
        {
            if (A != null)
                A(param1, param2, param3);
        }

        public static void InvokeProtected(this Action A)
        {
            try
            {
                // A throwing handler in a multicast list stops the handlers after it, and the
                // caller is never told, because the exception is swallowed here.
                if (A != null)
                    A();
            }
            catch { }
        }

        public static void InvokeProtected(this EventHandler EH, object sender)
        {
            try
            {
                if (EH != null)
                    EH(sender, EventArgs.Empty);
            }
            catch { }
        }

        public static void InvokeProtected<T>(this EventHandler<T> EH, object sender, T param)
            where T : EventArgs
        {
            try
            {
                if (EH != null)
                    EH(sender, param);
            }
            catch { }
        }

		public static void InvokeProtected<T1>(this Action<T1> A, T1 p1)
		{
            try
            {
                if (A != null)
                    A(p1);
            }
            catch { }
		}

        public static void InvokeProtected<T1, T2>(this Action<T1, T2> A, T1 p1, T2 p2)
        {
            try
            {
                if (A != null)
                    A(p1, p2);
            }
            catch { }
        }

        public static void InvokeProtected<T1, T2, T3>(this Action<T1, T2, T3> A, T1 p1, T2 p2, T3 p3)
        {
            try
            {
                if (A != null)
                    A(p1, p2, p3);
            }
            catch { }
        }

        public static void InvokeProtected<T1, T2, T3, T4>(this Action<T1, T2, T3, T4> A, T1 p1, T2 p2, T3 p3, T4 p4)
        {
            try
            {
                if (A != null)
                    A(p1, p2, p3, p4);
            }
            catch { }
        }
	}
}
