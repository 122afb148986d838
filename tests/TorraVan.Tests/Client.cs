using System;
using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

// The service's tests set the process-wide PEACHTREE_DATA and start programs that share one instance lock.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TorraVan.Tests
{
    static class Client
    {
        public const string Customer = "{A1B2C3D4-0001-4000-8000-000000000001}";
        public const string Bread = "{B1B2C3D4-0001-4000-8000-000000000001}";
        public const string Cake = "{B1B2C3D4-0002-4000-8000-000000000002}";
        public const string Pie = "{B1B2C3D4-0003-4000-8000-000000000003}";

        // Sends one request as a client does and reads the reply to the end.
        public static string Send(int port, string request)
        {
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    using var client = new TcpClient("127.0.0.1", port) { ReceiveTimeout = 20000 };
                    NetworkStream stream = client.GetStream();
                    stream.Write(Encoding.UTF8.GetBytes(request + "<EOF>"));
                    return new StreamReader(stream, Encoding.UTF8).ReadToEnd();
                }
                catch (SocketException) when (attempt < 100)
                {
                    Thread.Sleep(200);
                }
            }
        }

        // A temporary copy of the sample company, beside a copy whose administrator allowed another application.
        public static string NewData()
        {
            string root = Directory.CreateTempSubdirectory("torravan").FullName;
            string sample = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "companies", "SampleCompany", "company.json"));
            Directory.CreateDirectory(Path.Combine(root, "SampleCompany"));
            File.WriteAllText(Path.Combine(root, "SampleCompany", "company.json"), sample);
            Directory.CreateDirectory(Path.Combine(root, "Locked"));
            File.WriteAllText(Path.Combine(root, "Locked", "company.json"), sample.Replace("YOUR_SAGE50_APPLICATION_ID", "ANOTHER_APPLICATION"));
            return root;
        }
    }
}
