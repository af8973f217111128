// Stand-in for the PosInterface SDK (device 2), which no registry serves: the members that
// ExePos.cs calls, talking to the terminal through TerminalLine.
using Stubs;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace PosInterface
{
    public interface ITransactionDoneHandler
    {
        void OnTransactionDone(TransactionResult result);
        void OnFinish(string message);
        void OnPosInquiryRequest(string data, string ip);
        PosInquiryTitleResponseModel OnTitleRequest();
    }

    public class PosInquiryTitleResponseModel
    {
        public string Title;
        public int MinimumCharacter;
        public int MaximumCharacter;
    }

    public class TransactionResult
    {
        private readonly string answer;

        public TransactionResult(string answer)
        {
            this.answer = answer;
        }

        public override string ToString()
        {
            return answer;
        }
    }

    public class PCPos
    {
        private readonly int port;
        private string lan, com;

        /// <summary>The port is the one on which the program listens for the terminal.</summary>
        public PCPos(int port)
        {
            this.port = port;
        }

        /// <summary>
        /// Each terminal that connects gets the title line, sends one line of data, and that data
        /// goes to the handler with the terminal's IP address.
        /// </summary>
        public void ListenPos(ITransactionDoneHandler handler)
        {
            var listener = new TcpListener(IPAddress.Any, port);
            listener.Server.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReuseAddress, true);
            listener.Start();
            new Thread(delegate ()
            {
                while (true)
                {
                    using (var client = listener.AcceptTcpClient())
                    {
                        try
                        {
                            var stream = client.GetStream();
                            var title = handler.OnTitleRequest();
                            var line = Encoding.UTF8.GetBytes(title.Title + ";" + title.MinimumCharacter + ";" + title.MaximumCharacter + "\n");
                            stream.Write(line, 0, line.Length);
                            var data = new StreamReader(stream, Encoding.UTF8).ReadLine();
                            if (data != null)
                            {
                                handler.OnPosInquiryRequest(data, ((IPEndPoint)client.Client.RemoteEndPoint).Address.ToString());
                            }
                        }
                        catch (IOException)
                        {
                        }
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void InitLAN(string ip)
        {
            lan = ip;
            com = null;
        }

        public void InitSerial(string comPort, int baudRate)
        {
            com = comPort;
            lan = null;
        }

        /// <summary>Returns at once; the sale runs on another thread and ends in the handler.</summary>
        public void DoASyncPayment(string amount, string a, string b, DateTime time, ITransactionDoneHandler handler)
        {
            string ip = lan, comPort = com;
            new Thread(delegate ()
            {
                string answer;
                try
                {
                    answer = TerminalLine.Send(ip, TerminalLine.LanPort, comPort, "SALE " + amount);
                }
                catch (Exception ex)
                {
                    handler.OnFinish(ex.Message);
                    return;
                }
                handler.OnTransactionDone(new TransactionResult(answer));
            }).Start();
        }
    }
}
