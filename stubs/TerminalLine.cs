// Part of the stand-ins for the terminal SDKs: the one line protocol that all three speak to the
// card terminal. Open the connection, write one request line, read one answer line, close.
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace Stubs
{
    internal static class TerminalLine
    {
        public const int LanPort = 8020;

        /// <summary>
        /// Over TCP to ip:port when ip is given, else through the COM port, opened as a device file.
        /// </summary>
        public static string Send(string ip, int port, string com, string request)
        {
            if (ip != null)
            {
                using (var client = new TcpClient(ip, port))
                {
                    return Exchange(client.GetStream(), request);
                }
            }
            using (var stream = new FileStream(com, FileMode.Open, FileAccess.ReadWrite))
            {
                return Exchange(stream, request);
            }
        }

        private static string Exchange(Stream stream, string request)
        {
            var line = Encoding.UTF8.GetBytes(request + "\n");
            stream.Write(line, 0, line.Length);
            stream.Flush();
            var answer = new StreamReader(stream, Encoding.UTF8).ReadLine();
            if (answer == null)
            {
                throw new IOException("The terminal closed the connection without an answer.");
            }
            return answer;
        }
    }
}
