// Stand-in for the device, for the example: no device can be had here. Every second it announces
// itself over UDP to 127.0.0.1:1111; it accepts and holds TCP connections on 127.0.0.1 port 100;
// on the device end of the pty pair (COM5.dev in the working folder, or the first argument) it
// answers each frame request FF FF 01 10 FE FE with one frame FF FF 01 10, 1010 bytes, FE FE: a
// 20 x 50 grid with a round bump that moves across it from frame to frame.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace telvaNex.device
{
    public static class device
    {
        private const int ROW = 20;
        private const int COL = 50;
        private static readonly byte[] request = { 0xFF, 0xFF, 0x01, 0x10, 0xFE, 0xFE };
        private static List<TcpClient> links = new List<TcpClient>();

        public static void Main(string[] args)
        {
            string port = args.Length > 0 ? args[0] : "COM5.dev";
            new Thread(announce) { IsBackground = true }.Start();
            new Thread(hold_links) { IsBackground = true }.Start();
            Console.WriteLine("device: announcing on UDP 1111, TCP on 127.0.0.1:100, serial on " + port);
            serve(port);
        }

        private static void announce()
        {
            byte[] msg = Encoding.UTF8.GetBytes("{\"model\":\"MT-SIM\",\"serial\":\"0001\",\"ip\":\"127.0.0.1\",\"type\":\"LAN\"}");
            using (UdpClient udp = new UdpClient())
            {
                while (true)
                {
                    udp.Send(msg, msg.Length, "127.0.0.1", 1111);
                    Thread.Sleep(1000);
                }
            }
        }

        private static void hold_links()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 100);
            listener.Start();
            while (true) links.Add(listener.AcceptTcpClient());
        }

        // Reads the requests byte by byte and answers each complete one with the next frame.
        private static void serve(string port)
        {
            while (!File.Exists(port)) Thread.Sleep(200);
            using (FileStream serial = new FileStream(port, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
            {
                int matched = 0;
                int frame_num = 0;
                int b;
                while ((b = serial.ReadByte()) >= 0)
                {
                    if (b == request[matched]) matched++;
                    else matched = b == request[0] ? 1 : 0;
                    if (matched == request.Length)
                    {
                        matched = 0;
                        byte[] frame = make_frame(frame_num++);
                        serial.Write(frame, 0, frame.Length);
                        serial.Flush();
                    }
                }
            }
        }

        private static byte[] make_frame(int n)
        {
            byte[] frame = new byte[4 + 1010 + 2];
            frame[0] = 0xFF; frame[1] = 0xFF; frame[2] = 0x01; frame[3] = 0x10;
            // The bump's centre runs along the grid and swings up and down.
            double cx = n % (COL + 10) - 5;
            double cy = ROW / 2.0 + Math.Sin(n / 10.0) * ROW / 3.0;
            for (int r = 0; r < ROW; r++)
            {
                for (int c = 0; c < COL; c++)
                {
                    double d2 = (r - cy) * (r - cy) + (c - cx) * (c - cx);
                    frame[4 + r * COL + c] = (byte)Math.Max(0.0, 127.0 - d2 * 4.0);
                }
            }
            frame[1014] = 0xFE; frame[1015] = 0xFE;
            return frame;
        }
    }
}
