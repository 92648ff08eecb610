/*
 * Handles a sensor's data stream: it records frames to CSV and loads them back, frames commands
 * for serial or TCP, parses two kinds of incoming packets and flips frames. Recording is csv_init,
 * then repeated csv_save_matrix or csv_save_array calls, then csv_stop, with csv_lock keeping a
 * write and a close from overlapping. The loaders fill csv_frame and the count, time and rate
 * fields. Both parsers are byte-at-a-time state machines that keep their place in packet_index
 * between calls, so one packet may span several reads. parsing fills packet_buffer with fixed-size
 * frames. parsing_debug checks the checksummed packets that get_command builds and leaves their
 * data for get_data.
 */
using System;
using System.IO;
using System.IO.Ports;

namespace telvaNex
{
    public class mt_lib
    {
        private StreamWriter csv;
        private readonly object csv_lock = new object();
        /// <summary>
        /// Loaded frames: the first index is the frame number, the second the value position within
        /// the flat frame.
        /// </summary>
        public byte[,] csv_frame;

        /// <summary>
        /// Packet layout shared by get_command and parsing_debug: two start bytes, a 16-bit length,
        /// a command byte, the data, then a 16-bit checksum.
        /// </summary>
        private const byte STX1 = 0xFF;     // STX 1st
        private const byte STX2 = 0xFF;     // STX 2nd
        private const int STX1_POS = 0;
        private const int STX2_POS = 1;
        private const int LENH_POS = 2;
        private const int LENL_POS = 3;
        private const int CMD_POS = 4;
        private const int DATA_POS = 5;
        // Commands
        private const byte CMD_ERROR = 0x00;
        /// <summary>
        /// Of these codes, get_command adds data only for CMD_SET_SENCAIL and CMD_SET_UNLOCK. All
        /// others are sent with no data.
        /// </summary>
        private const byte CMD_GET_PING = 0x01;
        private const byte CMD_SET_UNLOCK = 0x02;
        private const byte CMD_SET_RESET = 0x03;
        private const byte CMD_GET_ID = 0x04;
        private const byte CMD_GET_FW = 0x05;
        private const byte CMD_GET_MO = 0x06;
        private const byte CMD_GET_SENNO = 0x07;
        private const byte CMD_GET_SENFREQ = 0x08;
        private const byte CMD_SET_SENCAIL = 0x09;
        private const byte CMD_SET_SENGO = 0x0A;
        private const byte CMD_SET_SENAUTO = 0x0B;
        private const byte CMD_SET_SENSTOP = 0x0C;
        private const byte CMD_SET_SENLATE = 0x0D;

        /// <summary>
        /// Same as parsing_init, except that the parser position is left as it is.
        /// </summary>
        public void init(int row,int col)
        {
            product_row = row;
            product_col = col;
        }
        //packet
        private int packet_index = 0;//packet_num
        /// <summary>
        /// Payload of the last fixed frame: 1010 bytes, exactly positions 4 to 1013 of the frame
        /// parsing reads. The next frame overwrites it in place.
        /// </summary>
        public byte[] packet_buffer = new byte[1010];
        /// <summary>
        /// Length field of the packet being read, high byte first.
        /// </summary>
        private ushort packet_length = 0;//packet_length
        private int product_row = 24;
        private int product_col = 46;
        //file
        public ulong csv_framenum = 0;
        public ulong csv_frametime = 0;
        public ulong csv_framerate = 0;
        public int csv_frame_length = 0;

        //cmd
        private byte[] packet_cmd = new byte[20];
        private int cmd_len = 0;
        //parsing
        public byte error_code = 0;
        /// <summary>
        /// Data byte count of the last packet whose checksum bytes arrived, read by get_data.
        /// </summary>
        private int data_length = 0;
        private byte[] data_buffer = new byte[2000]; // data_length
        /// <summary>
        /// Running sum of the length, command, data and checksum bytes.
        /// </summary>
        private UInt32 checksum = 0;
        /// <summary>
        /// Index where the checksum high byte is expected. It starts at 2 and gets the length
        /// added, so a length of 3 puts it at 5, right after the command byte. It goes back to 2
        /// and 3 after each packet or error.
        /// </summary>
        private ushort CSUMH_POS = 2;//stext2 is set 0 before init
        private ushort CSUML_POS = 3;//stext2 is set 0 before init
        /// <summary>
        /// Command byte, held until the packet completes.
        /// </summary>
        private byte save_cmd = 0;

        public void csv_init(string path, string filename)
        {
            string hour = string.Format("{0:D2}", DateTime.Now.Hour);
            string minute = string.Format("{0:D2}", DateTime.Now.Minute);
            string second = string.Format("{0:D2}", DateTime.Now.Second);
            //file, folder init

            DirectoryInfo di = new DirectoryInfo(path);
            // Create also makes any missing parent folders.
            if (!di.Exists)
            {
                di.Create();
            }

            // The file name is built with a backslash separator. An existing file of the same name
            // is overwritten.
            csv = new StreamWriter(path + "\\" + filename + ".csv");
        }

        public void csv_save_matrix(byte[] data, int row, int col, uint time)
        {
            // csv_lock is held while a frame is being written so csv_stop waits for it to finish.
            lock (csv_lock)
            {
                if (csv != null)
                {
                    // Format: one line with the time, then one line per row, each value followed
                    // by a comma. A 2x3 frame at time 500 writes "500", "1,2,3," and "4,5,6,".
                    // data must hold row * col values.
                    csv.WriteLine(time.ToString());
                    int k = 0;
                    for (int i = 0; i < row; i++)
                    {
                        for (int j = 0; j < col; j++)
                        {
                            if (j == (col - 1)) csv.WriteLine(data[k].ToString() + ','); else csv.Write(data[k].ToString() + ',');
                            k++;
                        }
                    }
                }
            }
        }

        public void csv_save_array(byte[] data, uint time)
        {
            lock (csv_lock)
            {
                if (csv != null)
                {
                    // Format: one line per frame, time first and every value followed by a comma,
                    // as in "500,1,2,3,".
                    csv.Write(time.ToString() + ',');
                    int num = data.Length;
                    for (int i = 0; i < num; i++)
                    {
                        if (i == (num - 1)) csv.WriteLine(data[i].ToString() + ','); else csv.Write(data[i].ToString() + ',');
                    }
                }
            }
        }

        public void csv_stop()
        {
            // Waits until any frame write in progress has finished before closing; frames saved
            // after that are dropped.
            lock (csv_lock)
            {
                if (csv != null)
                {
                    csv.Close();
                    csv.Dispose();
                    csv = null;
                }
            }
        }

        public void csv_delete(string path, string filename)
        {
            lock (csv_lock)
            {
                // The writer is closed under the lock so that the file is no longer held open when
                // it is deleted.
                if (csv != null)
                {
                    csv.Close();
                    csv = null;
                }
            }
            if (Directory.Exists(path))
            {
                DirectoryInfo di = new DirectoryInfo(path);
                // Only an exact name match with ".csv" in this folder is removed. Other files and
                // the folder stay.
                foreach (FileInfo file in di.GetFiles())
                {
                    if (file.Name == filename + ".csv")
                    {
                        file.Delete();
                    }
                }
            }
        }

        public bool csv_load_array(string filename, int length)
        {
            csv_frame_length = length;
            int total_row = 0;
            //Read Frame
            try
            {
                // The whole file is read once only to count its lines, one per frame. A missing
                // file or folder raises a subclass of IOException and returns false. Other
                // exceptions propagate.
                total_row = File.ReadAllLines(filename).Length;
            }
            catch (IOException)
            {
                return false;
            }

            StreamReader reader = new StreamReader(filename);
            csv_framenum = (ulong)total_row;
            csv_frame = new byte[csv_framenum, length];

            ulong frame_index = 0;
            //read from file, copy to array
            while (!reader.EndOfStream)
            {
                string Line = reader.ReadLine();
                string[] split_string = Line.Split(',');
                // The trailing comma yields an empty last field, which the loop bound skips.
                // "500,1,2,3," gives time 500 and values 1, 2, 3 at positions 0 to 2, since each
                // value shifts down by one. Convert throws on text that is not a number in range.
                for (int j = 0; j < (split_string.Length - 1); j++)
                {
                    if (j == 0) csv_frametime = Convert.ToUInt64(split_string[j]);
                    else csv_frame[frame_index, j - 1] = Convert.ToByte(split_string[j]);
                }
                frame_index++;
                // Stops once the counted frames are filled, so nothing past the counted lines is
                // read.
                if (frame_index == csv_framenum)
                {
                    break;
                }
            }
            // Only the last frame's time is kept. Dividing by 1000 turns it into thousands of time
            // units, so 300 frames ending at 10000 give 300 / 10 = 30; under 1000 counts as one.
            csv_frametime = csv_frametime / 1000;
            csv_framerate = csv_framenum / Math.Max(csv_frametime, 1UL);
            //close
            reader.Close();
            return true;
        }

        public bool csv_load_matrix(string filename, int row, int col)
        {
            int total_row = 0;
            //Read Frame
            try
            {
                total_row = File.ReadAllLines(filename).Length;
            }
            catch (IOException)
            {
                return false;
            }

            int length = row * col;
            csv_frame_length = length;
            StreamReader reader = new StreamReader(filename);
            csv_framenum = (ulong)total_row;
            csv_frame = new byte[csv_framenum, length];

            ulong frame_index = 0, line_index = 0, value_index = 0;
            //total frame num
            ulong move_num = (uint)(row + 1);
            csv_framenum = (uint)total_row / move_num;

            //read from file, copy to array
            while (!reader.EndOfStream)
            {
                string Line = reader.ReadLine();

                // line_index counts lines within the current frame, and 0 is the time line.
                if (line_index == 0)//if time line
                {
                    csv_frametime = Convert.ToUInt64(Line);
                }
                else
                {
                    string[] split_string = Line.Split(',');
                    for (int j = 0; j < (split_string.Length - 1); j++)
                    {
                        // value_index runs on across the row lines, so the rows of one frame are
                        // concatenated into a single flat frame.
                        csv_frame[frame_index, value_index] = Convert.ToByte(split_string[j]);
                        value_index = value_index + 1;
                    }
                }
                line_index = line_index + 1;
                // After the last row of a frame, the counters go back to the time line of the next
                // frame.
                if (line_index == move_num)
                {
                    line_index = 0;
                    value_index = 0;
                    frame_index = frame_index + 1;
                    if (frame_index == csv_framenum)
                    {
                        break;
                    }
                }
            }
            // Same conversion to a rate as in csv_load_array.
            csv_frametime = csv_frametime / 1000;
            csv_framerate = csv_framenum / Math.Max(csv_frametime, 1UL);
            //close
            reader.Close();
            return true;
        }

        //for protocol
        public void serial_init(SerialPort serial, string port)
        {
            // Sets 921600 baud, 8 data bits, one stop bit and no parity, with DTR raised. The port
            // is configured here but not opened.
            serial.PortName = port;
            serial.BaudRate = 921600;
            serial.DataBits = 8;
            serial.StopBits = StopBits.One;
            serial.Parity = Parity.None;
            serial.ReceivedBytesThreshold = 1;
            serial.DtrEnable = true;
            serial.ReadBufferSize = 65536;
            // Resets the parser so the next byte is matched as a first start byte.
            packet_index = 0;
        }

        public void parsing_init(int row, int col)
        {
            product_row = row;
            product_col = col;
            packet_index = 0;
        }

        public void serial_command(SerialPort serial)
        {
            // Carries the same four header bytes and two trailing 0xFE bytes that parsing expects
            // around a frame, with no payload between them.
            byte[] cmd = new byte[6] { 
                0xFF, 0xFF, //magicword
                0x01, 0x10, //length
                0xFE, 0xFE, //cmd
                };
            if (serial.IsOpen && serial != null)
            {
                serial.Write(cmd, 0, cmd.Length);
            }
        }

        public bool parsing(byte[] buffer, int size)
        {
            bool result = false;
            // Frame layout: FF FF 01 10, then 1010 payload bytes, then FE FE, 1016 bytes in all.
            for (int i = 0; i < size; i++)
            {
                if (packet_index == 0 && buffer[i] == 0xFF)
                {
                    packet_index++;
                }
                else if (packet_index == 1 && buffer[i] == 0xFF)
                {
                    packet_index++;
                }
                else if (packet_index == 2 && buffer[i] == 0x01)
                {
                    packet_index++;
                }
                else if (packet_index == 3 && buffer[i] == 0x10)
                {
                    packet_index++;
                }
                else if (packet_index > 3 && packet_index < (4 + 1024 - 14))//protocol_length = product_size 
                {
                    // packet_index - 4 runs from 0 to 1009, which fills packet_buffer exactly.
                    packet_buffer[packet_index - 4] = buffer[i];
                    packet_index++;
                }

                else if (packet_index == (4 + 1024 - 14) && buffer[i] == 0xFE)
                {
                    packet_index++;
                }
                else if (packet_index == ((4 + 1024 - 14) + 1) && buffer[i] == 0xFE)
                {
                    packet_index = 0;
                    // true means at least one frame completed in this buffer. Bytes after it start
                    // the next frame.
                    result = true;
                }
                else
                {
                    // An unexpected byte drops the partial frame and the rest of this buffer. The
                    // mismatching byte itself is not tried as a new start.
                    packet_index = 0;//reset
                    break;
                }
            }
            return result;
        }

        public byte[] get_command(int flag)
        {
            UInt32 check = 0;
            ushort l = 0;
            int pos = 0;
            int pos2 = 0;
            byte[] data = new byte[20];
            packet_cmd[STX1_POS] = STX1;
            packet_cmd[STX2_POS] = STX2;
            packet_cmd[CMD_POS] = (byte)flag;

            // l counts the command byte, the data bytes and the two checksum bytes: 3 by default,
            // 4 for SENCAIL with one data byte 0x01, and 11 for UNLOCK with eight zero data bytes.
            switch (packet_cmd[CMD_POS])
            {
                case CMD_SET_SENCAIL:
                    l = 0x04;
                    data[0] = 0x01;
                    break;
                case CMD_SET_UNLOCK:
                    l = 0x0B;
                    for (int i = 0; i < l - 3; i++) data[i] = 0x00;
                    break;
                default:
                    l = 0x03;
                    break;
            }
            // pos and pos2 index the checksum bytes, and the whole packet is l + 4 bytes.
            pos = 0x2 + l; //protocol gcd
            pos2 = 0x3 + l;
            packet_cmd[LENH_POS] = (byte)((l & 0xff) >> 8);
            packet_cmd[LENL_POS] = (byte)(l & 0xff);
            for (int i = DATA_POS; i < pos; i++) packet_cmd[i] = data[i - DATA_POS];
            // The checksum is the sum of the length, command and data bytes, bitwise inverted. For
            // ping (0x01) the sum is 0 + 3 + 1 = 4, whose inverted low 16 bits are 0xFFFB, so the
            // packet is FF FF 00 03 01 FF FB. Adding the checksum back gives 0xFFFF, which
            // parsing_debug tests.
            for (int i = LENH_POS; i < pos; i++) check += packet_cmd[i];
            check = ~check;
            packet_cmd[pos] = (byte)((check & 0xFFFF) >> 8);
            packet_cmd[pos2] = (byte)(check & 0xFF);
            cmd_len = l + 4; //stx + stx + l ~ ecd
            byte[] packet_command = new byte[cmd_len];
            // A fresh copy is returned so packet_cmd can be reused on the next call.
            for (int i = 0; i < cmd_len; i++) packet_command[i] = packet_cmd[i];
            return packet_command;
        }

        public void serial_command_debug(SerialPort serial, int flag)
        {
            if (serial.IsOpen && serial != null)
            {
                // Nothing is sent while the port is closed.
                byte[] packet_command = get_command(flag);
                serial.Write(packet_command, 0, packet_command.Length);
            }
        }

        public void tcp_command(System.Net.Sockets.NetworkStream tcp, int flag)
        {
            if (tcp.CanWrite && tcp != null)
            {
                // Sends the same packet as the serial path, over the network stream.
                byte[] packet_command = get_command(flag);
                tcp.Write(packet_command, 0, packet_command.Length);
            }
        }

        public byte parsing_debug(byte[] buffer, int size)// received
        {
            // Returns the command byte when a packet completes with a matching checksum, 0 on any
            // error (error_code says which), and 0xFF while no packet finished in this buffer.
            byte result = 0xff;
            for (int i = 0; i < size; i++)
            {
                if (packet_index == STX1_POS && buffer[i] == STX1)
                {
                    packet_index++;
                }
                else if (packet_index == STX2_POS && buffer[i] == STX2)
                {
                    packet_index++;
                }
                else if (packet_index == LENH_POS)
                {
                    checksum += buffer[i];
                    packet_length = (ushort)(buffer[i] << 8);
                    packet_index++;
                }
                else if (packet_index == LENL_POS)
                {
                    checksum += buffer[i];
                    packet_length += buffer[i];
                    // The length covers command, data and checksum, so the data part is length - 3
                    // and must not exceed the 2000-byte data_buffer.
                    if (packet_length > data_buffer.Length + 3)// length ~ ecd, data part must fit data_buffer
                    {
                        result = 0;//error code
                        error_code = 1;
                        packet_index = 0;
                        packet_length = 0;
                        CSUMH_POS = 0x02;
                        CSUML_POS = 0x03;
                        checksum = 0;
                        break;
                    }
                    // With length 4, the checksum high byte lands at 6 and the low byte at 7, and
                    // the one data byte at 5.
                    CSUMH_POS += packet_length;
                    CSUML_POS += packet_length;
                    packet_index++;
                }
                else if (packet_index == CMD_POS)
                {
                    checksum += buffer[i];
                    save_cmd = buffer[i];
                    packet_index++;
                }
                else if (packet_index >= DATA_POS && packet_index < CSUMH_POS)
                {
                    checksum += buffer[i];
                    data_buffer[packet_index - DATA_POS] = buffer[i];
                    packet_index++;
                }
                else if (packet_index == CSUMH_POS && CSUMH_POS != 0)
                {
                    // The high checksum byte is added shifted so it lines up with bits 8 to 15 of
                    // the sum.
                    checksum += (UInt32)buffer[i] << 8;
                    packet_index++;
                }
                else if (packet_index == CSUML_POS && CSUML_POS != 0)
                {
                    checksum += buffer[i];
                    // Must be computed before CSUMH_POS is reset. With length 4, this is 6 - 5 = 1
                    // data byte.
                    data_length = CSUMH_POS - DATA_POS;
                    packet_index = 0;
                    packet_length = 0;
                    CSUMH_POS = 0x02;
                    CSUML_POS = 0x03;
                    result = save_cmd;//save_cmd move
                    // The low 16 bits come to 0xFFFF only when the sender stored the inverted sum,
                    // as get_command does.
                    if ((checksum & 0xFFFF) != 0xFFFF)
                    {
                        checksum = 0;//reset
                        result = 0;//error code
                        error_code = 2;
                    }
                    checksum = 0;//reset
                }
                else
                {
                    // Any byte that fits no state, such as a wrong start byte, ends the packet as
                    // an error and drops the rest of this buffer.
                    result = 0;//error code
                    error_code = 1;
                    packet_index = 0;
                    packet_length = 0;
                    CSUMH_POS = 0x02;
                    CSUML_POS = 0x03;
                    checksum = 0;
                    break;
                }
            }
            return result;
        }

        public byte[] get_data()
        {
            // Copies the data bytes of the last packet whose checksum bytes arrived. data_length
            // is set before the checksum test. Returns null when that packet carried no data, such
            // as one with length 3.
            byte[] data_array = null;
            if (data_length > 0)
            {
                data_array = new byte[data_length];
                for (int i = 0; i < data_length; i++)
                    data_array[i] = data_buffer[i];
            }
            return data_array;//usually [1024] is available, command is shorter than (product_row*product_col)
        }

        // 1D array to 2D array(column first)
        private byte[,] convert_array2D(byte[] data, int product_row, int product_col)
        {
            // Fills the grid row by row, so data must hold at least row * col bytes.
            int index = 0;
            byte[,] s = new byte[product_row, product_col];
            for (int j = 0; j < product_row; j++)
            {
                for (int i = 0; i < product_col; i++)
                {
                    s[j, i] = data[index++];
                }
            }
            return s;
        }


        // 1D array Mirroring
        public byte[] mirror_array(byte[] data, int product_row, int product_col, int mirror)
        {
            // The result has data.Length bytes. Modes 1 to 3 write only the first row * col of
            // them and leave any rest at 0. Any mode outside 0 to 3 returns all zeros.
            byte[] mirror_data = new byte[data.Length];
            byte[,] buffer = convert_array2D(data, product_row, product_col);
            byte[,] mirror_buffer = new byte[product_row, product_col];
            if (mirror == 0) // not use
            {
                // Mode 0 returns the caller's own array, not a copy, so changing the result
                // changes the input.
                mirror_data = data;
            }
            else if (mirror == 1) // U/D Flip
            {
                // Row j moves to row row - 1 - j. For a 2x3 input 1,2,3,4,5,6 the result is
                // 4,5,6,1,2,3.
                for (int j = 0; j < product_row; j++)//change position
                {
                    for (int i = 0; i < product_col; i++)
                    {
                        mirror_buffer[product_row - 1 - j, i] = buffer[j, i];
                    }
                }
                int index = 0;
                for (int j = 0; j < product_row; j++)
                {
                    for (int i = 0; i < product_col; i++)
                    {
                        mirror_data[index] = mirror_buffer[j, i];
                        index++;
                    }
                }
            }
            else if (mirror == 2) // L/R Flip
            {
                // Column i moves to column col - 1 - i, turning 1,2,3,4,5,6 into 3,2,1,6,5,4.
                for (int i = 0; i < product_col; i++) //change position
                {
                    for (int j = 0; j < product_row; j++)
                    {
                        mirror_buffer[j, product_col - 1 - i] = buffer[j, i];
                    }
                }
                int index = 0;
                for (int j = 0; j < product_row; j++)
                {
                    for (int i = 0; i < product_col; i++)
                    {
                        mirror_data[index] = mirror_buffer[j, i];
                        index++;
                    }
                }
            }
            else if (mirror == 3) // U/D and L/R Flip
            {
                // Rows are flipped, then columns, which is a half turn: 1,2,3,4,5,6 becomes
                // 6,5,4,3,2,1.
                for (int j = 0; j < product_row; j++)//change position
                {
                    for (int i = 0; i < product_col; i++)
                    {
                        mirror_buffer[product_row - 1 - j, i] = buffer[j, i];
                    }
                }
                byte[,] mirror_buffer2 = new byte[product_row, product_col];
                for (int i = 0; i < product_col; i++)
                {
                    for (int j = 0; j < product_row; j++)
                    {
                        mirror_buffer2[j, product_col - 1 - i] = mirror_buffer[j, i];
                    }
                }
                int index = 0;
                for (int j = 0; j < product_row; j++)
                {
                    for (int i = 0; i < product_col; i++)
                    {
                        mirror_data[index] = mirror_buffer2[j, i];
                        index++;
                    }
                }
            }
            return mirror_data;
        }
    }
}
