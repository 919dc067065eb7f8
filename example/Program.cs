/*
 * Command-line driver that builds a SessionCache on the file named by the first argument, runs the
 * operation named by the second, and prints the result; an unknown command prints usage.
 */
using System;
using System.IO;

namespace RalsaZo.Example
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            // The path is made absolute against the current directory before the cache receives
            // it.
            SessionCache cache = new SessionCache(Path.GetFullPath(args[0]));
            switch (args[1])
            {
                case "save":
                    // With no third argument, null is passed, and the tests expect that to delete
                    // any stored session.
                    Console.WriteLine(cache.Save(args.Length > 2 ? args[2] : null));
                    break;
                case "read":
                    RememberedSession session = cache.Read();
                    Console.WriteLine(session == null ? "none" : session.userId + " " + session.token);
                    break;
                case "script":
                    Console.WriteLine(cache.RestoreScript() ?? "none");
                    break;
                case "clear":
                    Console.WriteLine(cache.Clear());
                    break;
                default:
                    Console.WriteLine("usage: FILE save JSON | FILE read | FILE script | FILE clear");
                    break;
            }
        }
    }
}
