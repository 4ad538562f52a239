// Stand-in for the comic collection application that the launcher updates and starts.
using System;

namespace MyComicCollector
{
    class Program
    {
        static void Main(string[] args)
        {
            Console.WriteLine("MyComicCollector started with: " + string.Join(" ", args));
        }
    }
}
