// Stand-in for the maker's Agilent.Physics logging library and culture setting: the members that the
// library calls. Log entries go to standard error with their type.
using System;
using System.Diagnostics;
using System.Globalization;

namespace Agilent.Physics.Logging
{
    public static class PhysicsTrace
    {
        public static void TraceException(string message, Exception e)
        {
            Console.Error.WriteLine("{0}: {1}: {2}", EventLogEntryType.Error, message, e);
        }

        public static void PostToLog(EventLogEntryType type, string message)
        {
            Console.Error.WriteLine("{0}: {1}", type, message);
        }
    }
}

namespace Agilent.Physics
{
    public static class PhysicsCulture
    {
        public static CultureInfo DefaultCulture
        {
            get { return CultureInfo.InvariantCulture; }
        }
    }
}
