using System;

namespace TaltaRix.Example
{
    // Plays a COM client's part: a GET of the URL in args[0], its body saved to the file in args[1].
    internal static class Program
    {
        private static void Main(string[] args)
        {
            TaltaRix client = new TaltaRix();
            client.SetUserAgent("TaltaRix example");
            string body = client.RequestData(30000, "GET", args[0], false, null, null, null);
            Console.WriteLine(client.getAllResponseHeaders());
            Console.WriteLine(body);
            client.SaveToFileWHR(args[1]);
            Console.WriteLine(client.Abort());
        }
    }
}
