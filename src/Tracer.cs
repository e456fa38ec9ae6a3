using System;

namespace Zalbevan
{
    // Writes the program's trace where the person who runs it sees it.
    internal static class Tracer
    {
        public static void Trace(string message)
        {
            Console.WriteLine(message);
        }

        public static void Error(string message, Exception exception)
        {
            Console.Error.WriteLine($"{message}: {exception}");
        }
    }
}
