/*
 * Entry point: a named mutex allows only one running instance, the first argument may give the
 * port, and the argument "test" prints the company list once before listening starts as usual.
 */
using System;
using System.Threading;

namespace TorraVan
{
    class TorraVan
    {
        /// <summary>
        /// Held in a static field so the mutex stays referenced, and owned, for the life of the
        /// process.
        /// </summary>
        static Mutex mutex;
        static void Main(string[] args)
        {
            // instanceCountOne is false when another process already holds the name, and this
            // instance then exits.
            mutex = new Mutex(true, "TorraVan", out bool instanceCountOne);
            if (!instanceCountOne)
            {
                Console.WriteLine("TorraVan is already running!");
                return;
            }

            Listener listener = new Listener();
            int port = 0;
            if (args.Length > 0)
            {
                // TryParse leaves port at 0 when parsing fails; for example, "test" gives 0, which
                // the listener turns into its default port.
                Int32.TryParse(args[0], out port);
            }
            // Test mode does not return, so after printing it falls through to listening.
            if (args.Length > 0 && args[0].ToLower().Equals("test"))
            {
                Console.WriteLine("Test started");
                APIHandler handler = new APIHandler(null);
                var response = new Response();
                handler.getCompanyList(response);
                Console.WriteLine(response.toXml());
            }
            listener.startListening(port);
        }
    }
}
