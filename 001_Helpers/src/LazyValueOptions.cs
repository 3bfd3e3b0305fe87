/*
 * Combinable lazy-value flags; None is zero, meaning no flag is set.
 */
using System;
using System.Runtime.CompilerServices;

namespace Helpers
{
    [System.Flags]
    public enum LazyValueOptions
    {
        None,
        BeginGetValueAsync = 1,
        LowPriority = 2,
    }
}
