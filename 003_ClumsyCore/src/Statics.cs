/*
 * Gives each distinct initializer method one slot in a fixed 1024-element array, runs it once, and
 * afterwards returns that same slot by reference.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

static public class Statics<T>
{
    static Dictionary<MethodInfo, int> map = new Dictionary<MethodInfo, int>();
    static T[] statics = new T[1024];
    static int id = 0;
    static public ref T Declare(Func<T> initial)
    {
        var info = initial.GetMethodInfo();
        if (map.ContainsKey(info))
            return ref statics[map[info]];
        map[info] = id;
        statics[id] = initial();
        return ref statics[id++];
    }
}
