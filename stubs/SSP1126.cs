// Stand-in for the SSP1126.PcPos SDK (device 1), which no registry serves: the members that
// ExePos.cs calls, talking to the terminal through TerminalLine.
using SSP1126.PcPos.Infrastructure;
using Stubs;
using System;

namespace SSP1126.PcPos.Infrastructure
{
    public enum ResponseLanguage { TUR }

    public enum AsyncType { SSPPAYMENT }

    public delegate void SSPPosResultReceivedDelegate(BaseClasses.PosResult result);
}

namespace SSP1126.PcPos.BaseClasses
{
    public class PosResult
    {
        public string ResponseDescription;
    }

    public class PcPosFactory
    {
        private string lan, com, initializedLan, initializedCom;

        public event SSPPosResultReceivedDelegate PosResultReceived;

        public void SetLan(string ip)
        {
            lan = ip;
            com = null;
        }

        public void SetCom(string comPort)
        {
            com = comPort;
            lan = null;
        }

        /// <summary>Takes the LAN or COM target set before it.</summary>
        public void Initialization(ResponseLanguage language, int setting, AsyncType asyncType)
        {
            initializedLan = lan;
            initializedCom = com;
        }

        public void ConnectionTest()
        {
            Send("TEST");
        }

        public void PcStarterPurchase(string amount, string a, string b, string c, string d, string e, string f, int g, object h, long i)
        {
            Send("SALE " + amount);
        }

        private void Send(string request)
        {
            var result = new PosResult();
            try
            {
                result.ResponseDescription = TerminalLine.Send(initializedLan, TerminalLine.LanPort, initializedCom, request);
            }
            catch (Exception ex)
            {
                result.ResponseDescription = ex.Message;
            }
            if (PosResultReceived != null)
            {
                PosResultReceived(result);
            }
        }
    }
}
