/*
 * Each test runs PaymentConsole.exe as a child process with its arguments and an output file path,
 * then compares the single line in that file with the expected result. Sales go to terminal.sh,
 * which stands in for the terminal on TCP port 8020 or at a COM device path. Terminal starts it
 * and polls until it is ready, and Stop ends it. Tests run one at a time because every run shares
 * port 8020, port 17000 and result.txt in the base directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PaymentConsole.Tests
{
    /// <summary>
    /// Each test starts PaymentConsole.exe as a till does, against the terminal stand-in, and reads
    /// the output file. Every run listens on port 17000, so each run checks that the one before it
    /// left the port free.
    /// </summary>
    public class JobTests
    {
        private static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        private static Process Start(string program, string args)
        {
            // On Mono, .exe files start as "mono program args" because Mono.Runtime only exists
            // there; other programs, such as sh, start directly.
            var mono = Type.GetType("Mono.Runtime") != null && program.EndsWith(".exe");
            return Process.Start(new ProcessStartInfo(mono ? "mono" : program, mono ? program + " " + args : args)
            {
                WorkingDirectory = Dir,
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
        }

        /// <summary>Runs the program with the arguments and the output file; returns that file's line.</summary>
        private static string Pay(string args, int seconds = 20)
        {
            var output = Path.Combine(Dir, "result.txt");
            // Deleting the file first means a result left by an earlier run is never read as this
            // run's answer; File.Delete does not throw when the file is missing.
            File.Delete(output);
            using (var program = Start("PaymentConsole.exe", args + " " + output))
            {
                // WaitForExit takes milliseconds, so the default of 20 seconds becomes 20000;
                // disposing the Process object afterwards does not stop the child.
                Assert.True(program.WaitForExit(seconds * 1000), "the program did not end");
            }
            // Trailing CR and LF are trimmed, so the comparison works whether or not the program
            // ends its line.
            return File.ReadAllText(output).TrimEnd('\r', '\n');
        }

        /// <summary>Starts the terminal stand-in on a TCP port or at a COM port name.</summary>
        private static Process Terminal(string where)
        {
            var terminal = Start("sh", "terminal.sh " + where);
            for (var tries = 0; tries < 50 && !Ready(where); tries++)
            {
                Thread.Sleep(100);
            }
            return terminal;
        }

        private static bool Ready(string where)
        {
            // A path starting with "/" is a COM port name, which is ready once the file exists;
            // anything else is a port number, which is ready once a loopback connection succeeds.
            if (where.StartsWith("/"))
            {
                return File.Exists(where);
            }
            try
            {
                new TcpClient("127.0.0.1", int.Parse(where)).Close();
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        /// <summary>SIGTERM lets the stand-in remove its COM port link.</summary>
        private static void Stop(Process terminal)
        {
            Process.Start("kill", terminal.Id.ToString()).WaitForExit();
            terminal.WaitForExit();
        }

        [Fact]
        public void CallCheck_PrintsUsageForSevenArgumentsAndTheErrorLineForABadProviderId()
        {
            // Seven arguments with no output file path bring the usage line on standard output;
            // ReadToEnd returns only when the program closes its output.
            var usage = Start("PaymentConsole.exe", "1 1 | 1 127.0.0.1 | 12.5");
            Assert.Equal("kaKrPjzxViEa WKlpQnGeP'Z GuDIh60K32 DREKiKP6yxViEdkaiaKtGKKrPmoZ WKlpQnGeP'ZJ1eM WKlpQnGeP'Z VQFAOoML",
                usage.StandardOutput.ReadToEnd().Trim());
            var badId = Start("PaymentConsole.exe", "x 1 | 1 127.0.0.1 | 12.5 result.txt");
            Assert.Equal("kaKiGGrPjzYXVEkDRMdR0F1JLiGGt19zDRczMDREmdyIMPGRxylyM5a KxjA4TQVzB du8liksKN0CFww",
                badId.StandardOutput.ReadToEnd().Trim());
        }

        /// <summary>
        /// A "|" stands where the IP, COM port or serial number is left out; the cases miss the IP,
        /// the COM port and the serial number in turn. No terminal runs, so ten seconds is enough.
        /// </summary>
        [Theory]
        [InlineData("1 1 | 1 | | 12.5", "IP Adres Girilmedi")]
        [InlineData("1 1 | 2 | | 12.5", "Com Port Seçilmedi")]
        [InlineData("1 3 | 1 127.0.0.1 | 12.5", "POS Seri No Belirtilmedi")]
        public void MissingSetting_IsReportedAtOnce(string args, string expected)
        {
            Assert.Equal(expected, Pay(args, 10));
        }

        [Theory]
        [InlineData("1 1 | 1 127.0.0.1 | 12.5", "APPROVED SALE 12.50")]
        [InlineData("1 1 | 1 127.0.0.1 | -1", "APPROVED TEST")]
        [InlineData("1 1 | 2 | /dev/ttyS9 7", "APPROVED SALE 7.00")]
        [InlineData("1 2 | 1 127.0.0.1 | 12.5", "APPROVED SALE 12.5")]
        [InlineData("1 2 | 2 | /dev/ttyS9 3", "APPROVED SALE 3")]
        [InlineData("1 3 SN1 1 127.0.0.1 | 12.5", "APPROVED SALE 12.50 SN1")]
        [InlineData("1 3 SN2 2 | /dev/ttyS9 7", "APPROVED SALE 7.00 SN2")]
        public void Sale_WritesTheTerminalsAnswer(string args, string expected)
        {
            // Stop runs in finally, so a failed assertion still frees port 8020 or the COM link
            // for the next test.
            var terminal = Terminal(args.Contains("/dev/ttyS9") ? "/dev/ttyS9" : "8020");
            try
            {
                Assert.Equal(expected, Pay(args));
            }
            finally
            {
                Stop(terminal);
            }
        }

        [Theory]
        [InlineData("1 1 | 1 127.0.0.1 | 12.5")]
        [InlineData("1 2 | 1 127.0.0.1 | 12.5")]
        [InlineData("1 3 SN1 1 127.0.0.1 | 12.5")]
        public void NoTerminalListening_WritesTheErrorMessage(string args)
        {
            // Nothing listens here, so the connection error becomes the output line. Only its
            // presence and the lack of an approval are checked, not its exact text.
            var result = Pay(args);
            Assert.NotEmpty(result);
            Assert.DoesNotContain("APPROVED", result);
        }

        [Fact]
        public void Inquiry_PaysTheTerminalsDataBackToItsAddress()
        {
            var terminal = Terminal("8020");
            var output = Path.Combine(Dir, "result.txt");
            File.Delete(output);
            var program = Start("PaymentConsole.exe", "1 4 | 1 127.0.0.1 | 1 " + output);
            try
            {
                TcpClient inquiry = null;
                // Device 4 opens its inquiry listener on port 17000; the test retries for up to
                // about ten seconds until it can connect.
                for (var tries = 0; tries < 100 && inquiry == null; tries++)
                {
                    try
                    {
                        inquiry = new TcpClient("127.0.0.1", 17000);
                    }
                    catch (SocketException)
                    {
                        Thread.Sleep(100);
                    }
                }
                var stream = inquiry.GetStream();
                // The first line is title;minimum;maximum, written by PCPos.ListenPos before it
                // reads the terminal's data.
                Assert.Equal("Kredi Kartı Numarası Giriniz;3;6", new StreamReader(stream).ReadLine());
                var data = System.Text.Encoding.UTF8.GetBytes("4321\n");
                stream.Write(data, 0, data.Length);
                Assert.True(program.WaitForExit(20000), "the program did not end");
                Assert.Equal("APPROVED SALE 4321", File.ReadAllText(output).TrimEnd('\r', '\n'));
            }
            finally
            {
                Stop(terminal);
            }
        }

        /// <summary>Device 4 sends nothing; device 1 waits on a terminal that takes the connection
        /// but never answers, so the timeout aborts its worker.</summary>
        [Theory]
        [InlineData("1 4 | 1 127.0.0.1 | 1")]
        [InlineData("1 1 | 1 127.0.0.1 | 12.5")]
        public void NoAnswerInSixtySeconds_WritesTheTimeoutAndEnds(string args)
        {
            // This listener accepts connections but never reads or writes. Device 1's ReadLine
            // therefore blocks, and device 4 never receives an inquiry.
            var silent = new TcpListener(IPAddress.Loopback, 8020);
            silent.Start();
            try
            {
                var watch = Stopwatch.StartNew();
                Assert.Equal("(Zaman Aşımı)", Pay(args, 90));
                // The lower bound of 55 seconds shows that the program waited for its timeout
                // instead of failing early; Pay allows 90 seconds.
                Assert.InRange(watch.Elapsed.TotalSeconds, 55, 90);
            }
            finally
            {
                silent.Stop();
            }
        }
    }
}
