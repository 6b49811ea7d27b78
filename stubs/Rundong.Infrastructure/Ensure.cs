// Stand-in for the maker's infrastructure library (Rundong.Infrastructure), which no package registry serves:
// only the members that the program calls.
using System;

namespace Rundong.Infrastructure
{
    public static class Ensure
    {
        public static void NotNull(object value, string name)
        {
            if (value == null)
            {
                throw new ArgumentNullException(name);
            }
        }

        public static void NotNullOrEmpty(string value, string name)
        {
            NotNull(value, name);
            if (value.Length == 0)
            {
                throw new ArgumentException("The value can not be empty.", name);
            }
        }
    }
}
