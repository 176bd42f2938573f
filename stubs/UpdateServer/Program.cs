// Stand-in for the vendor's update-info server (updateinfo.php), which can't be had here.
// Usage: UpdateServer PORT RELEASE_LIST_FILE
// It listens on 127.0.0.1:PORT and answers every request, whatever its URL, with the contents of
// RELEASE_LIST_FILE, read afresh each time, as HTTP 200. dedundancio reaches it through
// http_proxy=http://127.0.0.1:PORT.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UpdateServer
{
    class Program
    {
        static void Main(string[] args)
        {
            int port = int.Parse(args[0]);
            string releaseListFile = args[1];

            TcpListener listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Console.WriteLine("Listening on 127.0.0.1:" + port);

            while (true)
            {
                using (TcpClient client = listener.AcceptTcpClient())
                {
                    try
                    {
                        NetworkStream stream = client.GetStream();
                        StreamReader reader = new StreamReader(stream, Encoding.ASCII);
                        string line;
                        // The request is read up to its blank line; its URL does not matter.
                        while (!string.IsNullOrEmpty(line = reader.ReadLine())) { }

                        byte[] body = File.ReadAllBytes(releaseListFile);
                        byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain\r\nContent-Length: " + body.Length + "\r\nConnection: close\r\n\r\n");
                        stream.Write(head, 0, head.Length);
                        stream.Write(body, 0, body.Length);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Request failed: " + ex.Message);
                    }
                }
            }
        }
    }
}
