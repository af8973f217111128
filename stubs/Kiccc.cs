// Stand-in for the Kiccc.PcPos SDK (device 3), which no registry serves: the members that
// ExePos.cs calls, talking to the terminal through TerminalLine.
using Stubs;
using System;

namespace Kiccc.PcPos
{
    public enum ReadyState { Waiting, Ready, Busy }

    public enum TerminalStatus { SaleOk, ErrorOccured }

    public enum SerialPortStopBit { One }

    public enum SerialPortParity { None }

    public class ChangedEventArgs : EventArgs
    {
        public TerminalStatus Status;
        public string Response;
    }

    /// <summary>What the serial and the TCP client share; they differ only in how a line is sent.</summary>
    public abstract class HyperComClient
    {
        public string SerialNo;
        public ReadyState State = ReadyState.Waiting;

        public event EventHandler<ChangedEventArgs> Changed;

        public void InitiateService()
        {
            State = ReadyState.Ready;
        }

        /// <summary>Runs the sale to its end, then raises Changed with the answer or the error.</summary>
        public void BeginSale(string type, string amount)
        {
            State = ReadyState.Busy;
            var e = new ChangedEventArgs();
            try
            {
                e.Response = Send("SALE " + amount + " " + SerialNo);
                e.Status = TerminalStatus.SaleOk;
            }
            catch (Exception ex)
            {
                e.Response = ex.Message;
                e.Status = TerminalStatus.ErrorOccured;
            }
            State = ReadyState.Ready;
            if (Changed != null)
            {
                Changed(this, e);
            }
        }

        protected abstract string Send(string request);
    }
}

namespace Kiccc.PcPos.Serial
{
    public class Hypercom : HyperComClient
    {
        public int BaudRate;
        public SerialPortStopBit StopBit;
        public SerialPortParity Parity;
        public int DataBit;
        public string ComPort;

        public Hypercom(int number)
        {
        }

        protected override string Send(string request)
        {
            return TerminalLine.Send(null, 0, ComPort, request);
        }
    }
}

namespace Kiccc.PcPos.Tcp
{
    public class HyperCom : HyperComClient
    {
        public int PortNo;
        public string IpAddress;

        public HyperCom(int number)
        {
        }

        protected override string Send(string request)
        {
            return TerminalLine.Send(IpAddress, PortNo, null, request);
        }
    }
}
