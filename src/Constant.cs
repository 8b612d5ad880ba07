/*
 * Holds the helper's version string, which GetInfo reports and GetKey mixes into its signature.
 */
using System;

namespace print_helper
{
    public class Constant
    {
        public const String version = "3.0.0";
    }
}
