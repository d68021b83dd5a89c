using System;
using System.Diagnostics;

// The product keeps its own strings out of this source. These lookups are not part of it: each one
// only throws, naming the id it was asked for. Their frames stay out of stack traces, so the error
// appears at the line that asked for the string.
namespace App.Support
{
    [StackTraceHidden]
    public static class StringLookup
    {
        public static string Get(int tnId)
        {
            throw new InvalidOperationException("Hidden string " + tnId + " is not part of this source");
        }

        public static string GetString(int tnId)
        {
            return Get(tnId);
        }

        public static string Getmessage(int tnId)
        {
            return Get(tnId);
        }
    }
}

namespace StringResources
{
    [StackTraceHidden]
    public static class StringLookup
    {
        public static string Get(int tnId)
        {
            return App.Support.StringLookup.Get(tnId);
        }
    }
}
