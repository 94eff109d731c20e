/*
 * Connects over TCP to a host and port taken from the command line and runs forever. Each pass of
 * the inner loop polls for data, prints it or echoes it back if asked, then sleeps about a second.
 * Every third pass it sends a keep-alive message. A read of zero bytes reconnects in place, and
 * any exception closes the socket and starts a new connection in the outer loop.
 */
using System;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using ELBELIA.Common;

namespace RecvMessage
{
    class Program
    {
        /// <summary>
        /// Sent as ASCII with a 0x04 character appended at send time.
        /// </summary>
        private static string KeepAlive = "{ \"messageType\" : \"KEEPALIVE\" }";

        public static void PollMessageFromServer(string server, int port, bool enableEchoBack, bool showMessage)
        {
            for (; ; )
            {
                // One Read takes at most 64000 bytes, so a longer message arrives in parts that
                // are printed and echoed separately.
                Byte[] readBuff = new Byte[64000];         //Buffer for reading data
                TcpClient client = null;

                try
                {
                    // timeoutCnt counts passes down from 3, so with the one-second sleep a
                    // keep-alive goes out roughly every three seconds.
                    Int32 cnt = 0, timeoutCnt = 3;
                    client = new TcpClient(server, port);
                    NetworkStream stream = client.GetStream();

                    Console.WriteLine("Connected to server... sending echo string");

                    for (; ; )
                    {
                        // The wait is 1000 microseconds, which is 1 ms. It also reports readable
                        // when the peer has closed, and the Read below then returns 0.
                        if (client.Client.Poll(1000, SelectMode.SelectRead))
                        {
                            // Read the first batch of the TcpServer response bytes.
                            Int32 len = stream.Read(readBuff, 0, readBuff.Length);
                            if (len > 0)
                            {
                                Console.WriteLine("Read {0}", len);
                            }
                            else
                            {
                                // The new connection replaces the old one inside the inner loop.
                                // continue skips the sleep and leaves timeoutCnt unchanged, and a
                                // failed reconnect throws into the catch below.
                                Console.WriteLine("Read 0 bytes.  Disconnect?");
                                client.Close();
                                client = new TcpClient(server, port);
                                stream = client.GetStream();
                                continue;
                            }

                            // Send back a response.
                            if (len > 0)
                            {
                                // Only the bytes actually read, not the whole buffer, go back to
                                // the server.
                                if (enableEchoBack)
                                    stream.Write(readBuff, 0, len);

                                if (showMessage)
                                    Console.WriteLine(Encoding.ASCII.GetString(readBuff, 0, len));
                            }
                        }

                        Thread.Sleep(1000);
                        cnt++;
                        timeoutCnt--;
                        if (timeoutCnt <= 0)
                        {
                            // Send keep alive message to server
                            timeoutCnt = 3;
                            Console.WriteLine("Send KeepAlive to server...");

                            //Convert the keepAlive String to bytes
                            char c = (char)0x04;
                            byte[] data = System.Text.Encoding.ASCII.GetBytes(KeepAlive + c.ToString());

                            //Send the keepAlive data to the TCP Server.
                            stream.Write(data, 0, data.Length);
                        }

                    }
                }
                catch (Exception ex)
                {
                    // Any failure, including a refused connection, drops to here; the socket is
                    // closed and the outer loop retries immediately with no delay.
                    Console.WriteLine(ex.Message);
                    client?.Close();
                }
            }
        }

        static void Main(string[] args)
        {
            RecvMessageCommandLineArgs options = new RecvMessageCommandLineArgs();

            Parser parser = new Parser(System.Environment.CommandLine, options);
            parser.Parse();

            Console.WriteLine("Host: [{0}]\nPort: [{1}]\nEnableEchoBack: [{2}]\nShow: [{3}]",
                options.Host, options.Port, options.EnableEchoBack, options.Show);

            // Never returns, so nothing after this call runs.
            PollMessageFromServer(options.Host, options.Port, options.EnableEchoBack, options.Show);
        }
    }

    public class RecvMessageCommandLineArgs
    {
        /// <summary>
        /// EnableEchoBack is not set here and keeps the bool default, false.
        /// </summary>
        public RecvMessageCommandLineArgs()
        {
            Host = "localhost";
            Port = 3001;
            Show = false;
        }

        [CommandLineSwitch("Show", "Show or echo back message")]
        public bool Show { get; set; }

        [CommandLineSwitch("Host", "Hostname to connect to the remote server")]
        public string Host { get; set; }

        [CommandLineSwitch("Port", "Port number")]
        public int Port { get; set; }

        [CommandLineSwitch("EnableEchoBack", "Echo message back")]
        public bool EnableEchoBack { get; set; }
    }
}
