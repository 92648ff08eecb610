/*
 * Tests mt_lib against packets built in this file. Frames are fed to the parser whole, in pieces
 * and with a corrupted byte, and get_command's packets are checked byte by byte. The CSV recorder
 * writes into a fresh temporary folder and is read back both as text and through its loaders.
 * Parallel test runs are turned off for the whole assembly, so tests sharing UDP port 1111, TCP
 * port 100, PNP_ENTITIES or the COM5 links never overlap.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using telvaNex;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace telvaNex.Tests
{
    public class mt_lib_tests
    {
        /// <summary>
        /// Header FF FF 01 10, then 1010 payload bytes of i × 7 + seed cut to the low byte, then
        /// trailer FE FE. With seed 3, byte 0 is 3 and byte 37 is 262 − 256 = 6.
        /// </summary>
        public static byte[] frame(byte seed)
        {
            byte[] f = new byte[1016];
            f[0] = 0xFF; f[1] = 0xFF; f[2] = 0x01; f[3] = 0x10;
            for (int i = 0; i < 1010; i++) f[4 + i] = (byte)(i * 7 + seed);
            f[1014] = 0xFE; f[1015] = 0xFE;
            return f;
        }

        [Fact]
        public void parsing_takes_a_frame_split_over_buffers()
        {
            mt_lib lib = new mt_lib();
            byte[] f = frame(3);
            // Pieces of 2, 600 and 414 bytes make up the 1016; only the last piece completes the
            // frame, and packet_buffer then holds the payload alone.
            Assert.False(lib.parsing(f.Take(2).ToArray(), 2));
            Assert.False(lib.parsing(f.Skip(2).Take(600).ToArray(), 600));
            byte[] rest = f.Skip(602).ToArray();
            Assert.True(lib.parsing(rest, rest.Length));
            Assert.Equal(f.Skip(4).Take(1010).ToArray(), lib.packet_buffer);
        }

        [Fact]
        public void parsing_restarts_on_a_wrong_byte()
        {
            mt_lib lib = new mt_lib();
            byte[] f = frame(5);
            // The first FE is replaced: the frame is dropped and its tail does not finish it.
            Assert.False(lib.parsing(f.Take(1014).ToArray(), 1014));
            Assert.False(lib.parsing(new byte[] { 0x00, 0xFE }, 2));
            Assert.False(lib.parsing(new byte[] { 0xFE, 0xFE }, 2));
            // After the broken frame, a whole good frame still parses, so the parser went back to
            // waiting for a header.
            Assert.True(lib.parsing(f, f.Length));
        }

        [Fact]
        public void get_command_builds_packets_with_inverted_sum()
        {
            mt_lib lib = new mt_lib();
            // The length field counts command, data and two checksum bytes. The checksum is the
            // 16-bit complement of the sum of the length, command and data bytes: for 0x09, 0x00 +
            // 0x04 + 0x09 + 0x01 = 0x0E, and ~0x0E is 0xFFF1.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x03, 0x01, 0xFF, 0xFB }, lib.get_command(0x01));
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x04, 0x09, 0x01, 0xFF, 0xF1 }, lib.get_command(0x09));
            // Command 0x02 carries eight zero data bytes, so its length is 1 + 8 + 2 = 11, which
            // is 0x0B.
            Assert.Equal(new byte[] { 0xFF, 0xFF, 0x00, 0x0B, 0x02, 0, 0, 0, 0, 0, 0, 0, 0, 0xFF, 0xF2 }, lib.get_command(0x02));
        }

        [Fact]
        public void parsing_debug_takes_a_command_back()
        {
            mt_lib lib = new mt_lib();
            byte[] p = lib.get_command(0x09);
            // A packet cut after three bytes returns 0xFF; the remaining bytes complete it and
            // return the command.
            Assert.Equal(0xFF, lib.parsing_debug(p, 3));
            Assert.Equal(0x09, lib.parsing_debug(p.Skip(3).ToArray(), p.Length - 3));
            Assert.Equal(new byte[] { 0x01 }, lib.get_data());

            p = lib.get_command(0x05);
            Assert.Equal(0x05, lib.parsing_debug(p, p.Length));
            // After the 0x05 packet get_data is null, whereas after 0x09 it held the single data
            // byte.
            Assert.Null(lib.get_data());
        }

        [Fact]
        public void parsing_debug_reports_errors()
        {
            mt_lib lib = new mt_lib();
            byte[] p = lib.get_command(0x01);
            // Flipping the low bit of the last checksum byte breaks the sum: the result is 0 and
            // error_code is 2.
            p[6] ^= 0x01;
            Assert.Equal(0, lib.parsing_debug(p, p.Length));
            Assert.Equal(2, lib.error_code);

            // The length field 0x07D4 is 2004, which is refused with error_code 1.
            byte[] too_long = { 0xFF, 0xFF, 0x07, 0xD4, 0x01 };
            Assert.Equal(0, lib.parsing_debug(too_long, too_long.Length));
            Assert.Equal(1, lib.error_code);

            // The parser is back at its start: a good packet follows.
            p = lib.get_command(0x0A);
            Assert.Equal(0x0A, lib.parsing_debug(p, p.Length));
        }

        [Fact]
        public void tcp_command_writes_the_packet()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
                    using (TcpClient peer = listener.AcceptTcpClient())
                    {
                        mt_lib lib = new mt_lib();
                        lib.tcp_command(client.GetStream(), 0x0A);
                        byte[] got = new byte[7];
                        int n = 0;
                        // A read that gets no data fails after 5 s instead of stalling the run.
                        peer.ReceiveTimeout = 5000;
                        while (n < got.Length) n += peer.GetStream().Read(got, n, got.Length - n);
                        Assert.Equal(lib.get_command(0x0A), got);
                    }
                }
            }
            finally
            {
                listener.Stop();
            }
        }

        private static string folder()
        {
            string path = Path.Combine(Path.GetTempPath(), "mt_lib_" + Guid.NewGuid().ToString("N"));
            return path;
        }

        [Fact]
        public void csv_records_matrix_and_array_then_deletes()
        {
            string path = folder();
            mt_lib lib = new mt_lib();
            lib.csv_init(path, "m");
            // A matrix record is its time line, then one line per row, each value followed by a
            // comma.
            lib.csv_save_matrix(new byte[] { 1, 2, 3, 4, 5, 6 }, 2, 3, 1500);
            lib.csv_stop();
            string file = Path.Combine(path, "m.csv");
            Assert.Equal(new[] { "1500", "1,2,3,", "4,5,6," }, File.ReadAllLines(file));

            lib.csv_init(path, "a");
            // An array file has one line per frame: the time, then the values, each followed by a
            // comma.
            lib.csv_save_array(new byte[] { 7, 8 }, 10);
            lib.csv_save_array(new byte[] { 9, 0 }, 20);
            lib.csv_stop();
            Assert.Equal(new[] { "10,7,8,", "20,9,0," }, File.ReadAllLines(Path.Combine(path, "a.csv")));

            lib.csv_delete(path, "m");
            Assert.False(File.Exists(file));
            Assert.True(File.Exists(Path.Combine(path, "a.csv")));

            // A frame that arrives after a stop or a delete is dropped.
            lib.csv_save_array(new byte[] { 1 }, 30);
            lib.csv_save_matrix(new byte[] { 1 }, 1, 1, 30);
            Assert.Equal(new[] { "10,7,8,", "20,9,0," }, File.ReadAllLines(Path.Combine(path, "a.csv")));
            lib.csv_init(path, "d");
            lib.csv_delete(path, "d");
            lib.csv_save_array(new byte[] { 1 }, 30);

            // A stop waits for the frame being saved on the receive thread.
            lib.csv_init(path, "r");
            Exception failed = null;
            bool saving = true;
            Thread receive = new Thread(() =>
            {
                try { while (saving) lib.csv_save_array(new byte[1010], 1); }
                catch (Exception e) { failed = e; }
            });
            receive.Start();
            Thread.Sleep(100);
            lib.csv_stop();
            Thread.Sleep(50);
            saving = false;
            receive.Join();
            Assert.Null(failed);
            // A 1010-byte frame gives the time, 1010 values and an empty field after the last
            // comma: 1012 fields. Every line having that count shows the stop never cut a line
            // short.
            Assert.All(File.ReadAllLines(Path.Combine(path, "r.csv")), line => Assert.Equal(1012, line.Split(',').Length));
            Directory.Delete(path, true);
        }

        [Fact]
        public void csv_replays_what_was_recorded()
        {
            string path = folder();
            mt_lib lib = new mt_lib();
            lib.csv_init(path, "a");
            lib.csv_save_array(new byte[] { 1, 2, 3 }, 500);
            lib.csv_save_array(new byte[] { 4, 5, 6 }, 1000);
            lib.csv_stop();
            lib.csv_init(path, "m");
            lib.csv_save_matrix(new byte[] { 1, 2, 3, 4, 5, 6 }, 2, 3, 1000);
            lib.csv_save_matrix(new byte[] { 6, 5, 4, 3, 2, 1 }, 2, 3, 2000);
            lib.csv_save_matrix(new byte[] { 9, 9, 9, 9, 9, 9 }, 2, 3, 3000);
            lib.csv_stop();

            mt_lib replay = new mt_lib();
            Assert.True(replay.csv_load_array(Path.Combine(path, "a.csv"), 3));
            // Frames at 500 and 1000 give 2 frames at rate 2; the matrix frames at 1000, 2000 and
            // 3000 below give 3 frames at rate 1.
            Assert.Equal(2UL, replay.csv_framenum);
            Assert.Equal(2UL, replay.csv_framerate);
            // csv_frame is indexed by frame then value, so flattened it lists the frames in
            // recorded order.
            Assert.Equal(new byte[] { 1, 2, 3, 4, 5, 6 }, replay.csv_frame.Cast<byte>().ToArray());

            Assert.True(replay.csv_load_matrix(Path.Combine(path, "m.csv"), 2, 3));
            Assert.Equal(3UL, replay.csv_framenum);
            Assert.Equal(1UL, replay.csv_framerate);
            Assert.Equal(6, replay.csv_frame_length);
            Assert.Equal(new byte[] { 6, 5, 4, 3, 2, 1 }, Enumerable.Range(0, 6).Select(i => replay.csv_frame[1, i]).ToArray());
            Assert.Equal(9, replay.csv_frame[2, 5]);

            Assert.False(replay.csv_load_array(Path.Combine(path, "none.csv"), 3));
            Assert.False(replay.csv_load_matrix(Path.Combine(path, "none.csv"), 2, 3));

            // Recordings that end before time 1000 load too.
            lib.csv_init(path, "s");
            lib.csv_save_array(new byte[] { 1, 2, 3 }, 100);
            lib.csv_save_array(new byte[] { 4, 5, 6 }, 900);
            lib.csv_stop();
            Assert.True(replay.csv_load_array(Path.Combine(path, "s.csv"), 3));
            // Frames at 100 and 900 still give rate 2, and a single frame at 900 gives rate 1.
            Assert.Equal(2UL, replay.csv_framerate);
            lib.csv_init(path, "t");
            lib.csv_save_matrix(new byte[] { 1, 2, 3, 4, 5, 6 }, 2, 3, 900);
            lib.csv_stop();
            Assert.True(replay.csv_load_matrix(Path.Combine(path, "t.csv"), 2, 3));
            Assert.Equal(1UL, replay.csv_framerate);
            Directory.Delete(path, true);
        }

        [Fact]
        public void mirror_array_flips_a_frame()
        {
            mt_lib lib = new mt_lib();
            byte[] data = { 1, 2, 3, 4, 5, 6 };
            // Mode 0 returns the input array itself, not a copy.
            Assert.Same(data, lib.mirror_array(data, 2, 3, 0));
            // With rows 1 2 3 and 4 5 6, mode 1 swaps the rows, mode 2 reverses each row and mode
            // 3 does both.
            Assert.Equal(new byte[] { 4, 5, 6, 1, 2, 3 }, lib.mirror_array(data, 2, 3, 1));
            Assert.Equal(new byte[] { 3, 2, 1, 6, 5, 4 }, lib.mirror_array(data, 2, 3, 2));
            Assert.Equal(new byte[] { 6, 5, 4, 3, 2, 1 }, lib.mirror_array(data, 2, 3, 3));
        }
    }
}
