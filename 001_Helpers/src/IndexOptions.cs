/*
 * Flag set for index options, with Unique as its single flag.
 */
using System;
namespace Helpers
{
    [Flags]
    public enum IndexOptions
    {
        Unique = 1,
    }
}
