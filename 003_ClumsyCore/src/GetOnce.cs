/*
 * Caches one value per name for each T, creating it on first request under a lock so that
 * concurrent callers share it.
 */
using System;
using System.Collections.Generic;

static public class GetOnce<T>
{
    static public T Get(string name, Func<T> create)
    {
        lock(streams)
        {
            if (streams.TryGetValue(name, out var ret))
                return ret;
            Console.WriteLine($"Create new {typeof(T).Name}: {name}");
            return streams[name] = create();
        }
    }
    static public Dictionary<string,T> streams = new Dictionary<string,T>();
}
