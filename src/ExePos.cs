/*
 * A console entry point takes eight arguments, builds a Pos configured for one terminal type and
 * connection, starts one payment for the given amount and keeps a Windows Forms message loop alive
 * until a result arrives. Pos routes the request by DeviceID to one of three terminal libraries,
 * each reporting back through its own callback. Every callback, validation failure and the
 * 60-second timeout funnels into RaiseResult, which stops the timer and fires ResultReceived. Main
 * subscribes to that event, so the first result written to OutputFile ends the process.
 */
using EasyPosNet4;
using Kiccc.PcPos;
using Kiccc.PcPos.Serial;
using Kiccc.PcPos.Tcp;
using PosInterface;
using SSP1126.PcPos.BaseClasses;
using SSP1126.PcPos.Infrastructure;
using System;
using System.IO;
using System.IO.Ports;
using System.Threading;
using System.Windows.Forms;

namespace PaymentConsole
{
    internal class Program
    {
        /// <summary>
        /// Shared by Main, which configures it, and WriteResultAndExit, which reads OutputFile from
        /// it.
        /// </summary>
        private static Pos pos;

        private static void Main(string[] args)
        {
            var amount = 0d;

            // Argument order is PSPID, DeviceID, Terminal, ConType, IP, Com, amount, OutputFile;
            // any other count prints usage and exits with code 0.
            if (args == null || args.Length != 8)
            {
                Console.WriteLine("kaKrPjzxViEa WKlpQnGeP'Z GuDIh60K32 DREKiKP6yxViEdkaiaKtGKKrPmoZ WKlpQnGeP'ZJ1eM WKlpQnGeP'Z VQFAOoML");
                Thread.Sleep(100);
                Environment.Exit(0);
            }

            try
            {
                // Stripping "|" lets a caller pass "|" for an unused field: Com "|" becomes "",
                // which PosSend then rejects when ConType is 2.
                pos = new Pos
                {
                    MethodID = 1,
                    PSPID = int.Parse(args[0]),
                    DeviceID = int.Parse(args[1]),
                    Terminal = args[2].Replace("|", ""),
                    ConType = int.Parse(args[3]),
                    IP = args[4].Replace("|", ""),
                    Com = args[5].Replace("|", ""),
                    OutputFile = args[7]
                };

                // double.Parse uses the current culture, so the decimal separator expected in
                // args[6] follows the machine's settings.
                amount = double.Parse(args[6]);
            }
            catch
            {
                Console.WriteLine("kaKiGGrPjzYXVEkDRMdR0F1JLiGGt19zDRczMDREmdyIMPGRxylyM5a KxjA4TQVzB du8liksKN0CFww");
                Thread.Sleep(100);
                Environment.Exit(0);
            }


            // The handler must be attached before PosSend, because validation failures raise the
            // result synchronously inside that call.
            pos.ResultReceived
                  += new Pos.ResultReceivedHandler(OnResultReceived);

            pos.PosSend(amount);

            // The message loop keeps Main from returning while the terminal works on other threads,
            // and runs the timeout timer. Only Environment.Exit in WriteResultAndExit ends a run.
            Application.Run();
        }
        /// <summary>
        /// Overwrites OutputFile with the single result line and terminates the process, so at most
        /// one result is ever recorded per run.
        /// </summary>
        private static void WriteResultAndExit(string result)
        {
            var writer = new StreamWriter(pos.OutputFile);
            writer.WriteLine(result);
            writer.Close();
            Thread.Sleep(100);
            Environment.Exit(0);
        }


        private static void OnResultReceived(string result)
        {
            WriteResultAndExit(result);
        }
    }
}


namespace EasyPosNet4
{

    /// <summary>
    /// A static catalogue entry pairing an ID with a name, a URL and a device ID.
    /// </summary>
    public class PaymentServiceProvider
    {
        public int ID;
        public string Name;
        public string Link;
        public int DeviceID;

        public PaymentServiceProvider(int id, string name, string link, int deviceID)
        {
            this.ID = id;
            this.Name = name;
            this.Link = link;
            this.DeviceID = deviceID;
        }
    }

    /// <summary>
    /// An ID/name pair; PosDeviceList uses IDs 1 to 3, the same numbers PosSend switches on for
    /// DeviceID.
    /// </summary>
    public class PosDevice
    {
        public int ID;
        public string Name;
        public PosDevice(int id, string name)
        {
            this.ID = id;
            this.Name = name;
        }
    }
    /// <summary>
    /// Wraps three terminal libraries behind one PosSend call and one ResultReceived event, and
    /// implements the callback interface that PCPos reports to.
    /// </summary>
    public class Pos
            : ITransactionDoneHandler
    {
        private PcPosFactory pcPosFactory;
        private PCPos pcPos;
        private Hypercom serialHypercom;
        private HyperCom tcpHyperCom;
        /// <summary>
        /// Holds the thread running the current blocking library call so OnTimeout can abort it.
        /// </summary>
        private Thread workerThread;

        public int ID;
        public string Name;
        public int PSPID;
        public int DeviceID;
        public int BankID;
        public string Terminal;
        public string IP;
        public string Com;
        public int ConType;
        public int MethodID;
        public string OutputFile;

        public delegate void ResultReceivedHandler(string res);
        public event ResultReceivedHandler ResultReceived;

        public static PosDevice[] PosDeviceList = new[]
            {
                new PosDevice(1, "EDC"),
                new PosDevice(2, "Facaid X5"),
                new PosDevice(3, "Ingenico Marble")
            };

        /// <summary>
        /// Every entry here carries device ID 1.
        /// </summary>
        public static PaymentServiceProvider[] PSPList = new[]
            {
             
               new PaymentServiceProvider(1, "Sanal Pos (MERCHANT_ID_1)", "https://sanalposprov.garanti.com.tr/servlet/gt3dengine", 1),
                new PaymentServiceProvider(2, "Sanal Pos (MERCHANT_ID_2)", "https://sanalposprov.garanti.com.tr/servlet/gt3dengine", 1),
                 new PaymentServiceProvider(3, "Sanal Pos (MERCHANT_ID_3)", "https://sanalposprov.garanti.com.tr/servlet/gt3dengine", 1),
                new PaymentServiceProvider(4, "akbank(MERCHANT_ID_4)", "https://www.sanalakpos.com/fim/est3dgate", 1),
                new PaymentServiceProvider(5, "isbaaAA (MERCHANT_ID_5)", "https://spos.isbank.com.tr/fim/est3dgate", 1),
                new PaymentServiceProvider(6, "inteKiksJxviEak(MERCHANT_ID_6)", "https://pos.vakifbank.com.tr/MPIAPI/MPI_Enrollment.aspx", 1),
                new PaymentServiceProvider(7, "halkbank(MERCHANT_ID_7)", "https://sanalpos.halkbank.com.tr/fim/est3Dgate", 1),
                new PaymentServiceProvider(8, "HalkBank", "https://sanalpos2.halkbank.com.tr/fim/api", 1),
                new PaymentServiceProvider(9, "finansbanKT(MERCHANT_ID_9)", "https://vpos.param.com.tr/3dsecure/step1.aspx", 1),
                new PaymentServiceProvider(10, "VisaNet Deneme(MERCHANT_ID_10)", "https://sanalposprov.garanti.com.tr/servlet/gt3dengine", 1),
                new PaymentServiceProvider(11, "PosNet Deneme", "https://setmpos.ykb.com/PosnetWebService/XML", 1),
                new PaymentServiceProvider(12, "PosNet Deneme (FixPos)", "https://setmpos.ykb.com/PosnetWebService/XML", 1)
            };

        /// <summary>
        /// Field initializers run before this body, so timeoutTimer already exists when its Tick
        /// handler is attached.
        /// </summary>
        public Pos()
        {
            timeoutTimer.Tick += new EventHandler(OnTimeout);
            pcPosFactory = new PcPosFactory();
            pcPosFactory.PosResultReceived
                  += new SSPPosResultReceivedDelegate(OnFactoryResult);
            // Passes this object as the listener, so OnTransactionDone, OnFinish and the inquiry
            // callbacks arrive here.
            pcPos = new PCPos(17000);
            pcPos.ListenPos(this);
            // Serial link settings are 9600 baud, 8 data bits, no parity and one stop bit.
            serialHypercom = new Hypercom(180)
            {
                BaudRate = 9600,
                StopBit = SerialPortStopBit.One,
                Parity = SerialPortParity.None,
                DataBit = 8
            };
            serialHypercom.Changed += OnSerialChanged;
            tcpHyperCom = new HyperCom(200)
            {
                PortNo = 8020
            };
            tcpHyperCom.Changed += OnTcpChanged;
        }

        /// <summary>
        /// Stops the timeout first so a late Tick cannot report a second result; a null message is
        /// passed on as an empty string, and with no subscriber the result is dropped.
        /// </summary>
        private void RaiseResult(string message)
        {
            timeoutTimer.Stop();

            if (ResultReceived != null)
            {
                if (String.IsNullOrEmpty(message))
                {
                    ResultReceived("");
                    return;
                }
                ResultReceived(message);
            }
        }

        /// <summary>
        /// A Forms timer ticks only while a message loop runs, which Application.Run in Main
        /// supplies.
        /// </summary>
        private System.Windows.Forms.Timer timeoutTimer = new System.Windows.Forms.Timer
        {
            Interval = 60000
        };

        /// <summary>
        /// After 60000 ms without any result, the worker is aborted if one was started and the
        /// timeout message becomes the result.
        /// </summary>
        private void OnTimeout(object sender, EventArgs e)
        {
            if (workerThread != null)
            {
                workerThread.Abort();
            }
            RaiseResult("(Zaman Aşımı)");
        }

        /// <summary>
        /// ConType 1 means LAN through IP and 2 means serial through Com; other values skip these
        /// checks and leave the connection unconfigured.
        /// </summary>
        public void PosSend(double price)
        {
            if (ConType == 1 && String.IsNullOrEmpty(IP))
            {
                RaiseResult("IP Adres Girilmedi");
                return;
            }

            if (ConType == 2)
            {
                if (String.IsNullOrEmpty(Com))
                {
                    RaiseResult("Com Port Seçilmedi");
                    return;
                }
                // Fails early when the machine reports no serial ports at all, before any library
                // is touched.
                if (SerialPort.GetPortNames().Length == 0)
                {
                    RaiseResult("Bilgisayarınızda ComPort Tanımlı değil.");
                    return;
                }
            }

            // Started only after validation passes; an unmatched DeviceID sends nothing, so the
            // timeout produces the result after 60 seconds.
            timeoutTimer.Start();
            switch (DeviceID)
            {
                case 1:
                    SendToFactoryDevice(price);
                    break;
                case 2:
                    SendToPcPosDevice(price);
                    break;
                case 3:
                    SendToHyperComDevice(price);
                    break;
            }
        }


        private void SendToFactoryDevice(double amount)
        {

            if (ConType == 1)
            {
                pcPosFactory.SetLan(IP);
            }
            else if (ConType == 2)
            {
                pcPosFactory.SetCom(Com);
            }
            pcPosFactory.Initialization(ResponseLanguage.TUR, 3, AsyncType.SSPPAYMENT);
            // The library calls run on a separate thread, and their results return through
            // OnFactoryResult.
            workerThread = new Thread(delegate ()
            {
                // A negative amount runs a connection test instead of a purchase.
                if (amount < 0)
                {
                    pcPosFactory.ConnectionTest();
                }
                else
                {
                    // Formats with two decimals, e.g. 12.5 becomes "12.50".
                    pcPosFactory.PcStarterPurchase(amount.ToString("0.00"), "", "", "", "", "", "", -1, null, -1L);
                }
            });

            workerThread.Start();
        }

        private void OnFactoryResult(PosResult result)
        {
            RaiseResult(result.ResponseDescription);
        }

        /// <summary>
        /// Replaces the PCPos built in the constructor with a fresh instance and registers this
        /// object on it again before choosing LAN or serial at 115200 baud.
        /// </summary>
        private void SendToPcPosDevice(double amount)
        {
            pcPos = new PCPos(17000);
            pcPos.ListenPos(this);
            if (ConType == 1)
            {
                pcPos.InitLAN(IP);
            }
            else if (ConType == 2)
            {
                pcPos.InitSerial(Com, 115200);
            }
            // Unlike the other devices, the amount is sent in default ToString format, e.g. 12.5
            // stays "12.5".
            pcPos.DoASyncPayment(amount.ToString(), "", "", DateTime.Now, this);
        }


        public void OnTransactionDone(
              TransactionResult result)
        {
            RaiseResult(result.ToString());
        }

        public void OnFinish(string message)
        {
            RaiseResult(message);
        }

        /// <summary>
        /// Reinitializes the LAN link to the requesting address and starts another asynchronous
        /// payment with the received data as the amount.
        /// </summary>
        public void OnPosInquiryRequest(string data, string ip)
        {
            pcPos.InitLAN(ip);
            pcPos.DoASyncPayment(data, "", "", DateTime.Now, this);
        }

        /// <summary>
        /// Supplies the prompt shown by the terminal, accepting between 3 and 6 characters.
        /// </summary>
        public PosInquiryTitleResponseModel OnTitleRequest()
        {
            return new PosInquiryTitleResponseModel()
            {
                Title = "Kredi Kartı Numarası Giriniz",
                MinimumCharacter = 3,
                MaximumCharacter = 6
            };
        }



        private void SendToHyperComDevice(double amount)
        {
            // The serial number identifies the terminal for both links, so an empty value ends the
            // run immediately.
            if (String.IsNullOrEmpty(Terminal))
            {
                RaiseResult("POS Seri No Belirtilmedi");
                return;
            }

            if (ConType == 1)
            {
                tcpHyperCom.SerialNo = Terminal;
                tcpHyperCom.IpAddress = IP;
                // A Waiting terminal is initialized first and a Busy one ends the run with a
                // message; any other state goes straight to the sale.
                switch (tcpHyperCom.State)
                {

                    case ReadyState.Waiting:
                        tcpHyperCom.InitiateService();
                        break;

                    case ReadyState.Busy:
                        RaiseResult("İşlem Gerçekleşiyor");
                        return;
                }
            }
            else if (ConType == 2)
            {
                serialHypercom.SerialNo = Terminal;
                serialHypercom.ComPort = Com;
                switch (serialHypercom.State)
                {

                    case ReadyState.Waiting:
                        serialHypercom.InitiateService();
                        break;

                    case ReadyState.Busy:
                        RaiseResult("İşlem Gerçekleşiyor");
                        return;
                }
            }

            workerThread = new Thread(delegate ()
            {
                if (ConType == 1)
                {
                    // A negative amount starts no sale, so the run ends only by a Changed event or
                    // the timeout.
                    if (amount >= 0)
                    {
                        tcpHyperCom.BeginSale("Sale", amount.ToString("0.00"));
                    }
                }
                else if (ConType == 2)
                {
                    if (amount >= 0)
                    {
                        serialHypercom.BeginSale("Sale", amount.ToString("0.00"));
                    }
                }
            });
            workerThread.Start();

        }

        private void OnTcpChanged(object sender, ChangedEventArgs e)
        {
            HandleTerminalChange(e);
        }

        private void OnSerialChanged(object sender, ChangedEventArgs e)
        {
            HandleTerminalChange(e);
        }

        /// <summary>
        /// Only SaleOk and ErrorOccured produce a result; every other status is ignored and the
        /// timer keeps running.
        /// </summary>
        private void HandleTerminalChange(ChangedEventArgs e)
        {
            switch (e.Status)
            {
                case TerminalStatus.SaleOk:
                    RaiseResult(e.Response);
                    break;
                case TerminalStatus.ErrorOccured:
                    RaiseResult(e.Response);
                    break;
            }
        }
    }
}
