// Stand-in for CalvanexProtect, the maker's licence check, whose licence server is not here.
// It always refuses, trials included: no key, setting or date passes it. The boundary-aspect
// weaver that would call OnEntry is not here either, so each marked method calls it first.
using System;

namespace CalvanexProtect
{
    public class LicenseException : Exception
    {
        public LicenseException(string message) : base(message) { }
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LicenseOrBlockAttribute : Attribute
    {
        public void OnEntry() => throw new LicenseException("No licence: the licence server refused.");
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class LicenseDetailAttribute : Attribute
    {
        public int trialMinutes;
        public void OnEntry() => throw new LicenseException($"No licence: the licence server refused (trial of {trialMinutes} min not granted).");
    }
}
