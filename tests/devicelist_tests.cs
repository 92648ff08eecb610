/*
 * Tests mt_devicelist through its own child controls and the loopback network. Buttons are clicked
 * through Control.OnClick and the ListView is read row by row. Announcements go out as UDP
 * datagrams to port 1111, a TcpListener on port 100 plays a networked device, and socat supplies a
 * pseudo-terminal pair for a USB one. USB entities come from a temporary text file named by
 * PNP_ENTITIES. pump keeps the Windows Forms message queue running while a test waits, so work the
 * control posts can happen.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using telvaNex;
using Xunit;

namespace telvaNex.Tests
{
    // Drives mt_devicelist as a user does: its buttons are clicked and its list is read.
    public class devicelist_tests
    {
        /// <summary>
        /// Processes window messages every 10 ms until ms milliseconds pass or until returns true;
        /// with no predicate it always waits the full time. A condition that never comes true just
        /// costs the timeout, so callers assert afterwards.
        /// </summary>
        private static void pump(int ms, Func<bool> until = null)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (watch.ElapsedMilliseconds < ms && (until == null || !until()))
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        private static void click(mt_devicelist list, string name)
        {
            Control button = list.Controls[name];
            // OnClick is protected, so it is reached through reflection; it raises Click as a
            // mouse click would, without the pointer on the control.
            typeof(Control).GetMethod("OnClick", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(button, new object[] { EventArgs.Empty });
            Application.DoEvents();
        }

        private static ListView items(mt_devicelist list)
        {
            // Single fails the test if the control holds no ListView or more than one.
            return list.Controls.OfType<ListView>().Single();
        }

        private static string[] row(ListViewItem item)
        {
            // The three columns in order: name, connection type and address, which is the COM port
            // for USB rows.
            return new[] { item.Text, item.SubItems[1].Text, item.SubItems[2].Text };
        }

        private static void announce(params string[] messages)
        {
            using (UdpClient udp = new UdpClient())
            {
                foreach (string m in messages)
                {
                    byte[] bytes = Encoding.UTF8.GetBytes(m);
                    udp.Send(bytes, bytes.Length, "127.0.0.1", 1111);
                }
            }
        }

        // Runs one search: the announcements go out while it listens, then Stop ends it.
        private static void search(mt_devicelist list, int count, params string[] messages)
        {
            // One button both starts and stops a search; the 300 ms pause lets the list start
            // listening before anything is sent.
            click(list, "mt_btn2_search");
            pump(300);
            announce(messages);
            // Waits at most 3 s for count rows, then 200 ms more, since the count can be reached
            // before every datagram is handled.
            pump(3000, () => items(list).Items.Count >= count);
            pump(200);
            click(list, "mt_btn2_search");
            list.UDP_Stop();
            pump(200);
        }

        private static void select_and_click(mt_devicelist list, int index, string text)
        {
            items(list).Items[index].Selected = true;
            Application.DoEvents();
            // Selecting a row sets the connect button to what a click will do, Connect or
            // Disconnect, and that text is checked before clicking.
            Assert.Equal(text, ((mt_btn2)list.Controls["mt_btn2_con"]).text);
            click(list, "mt_btn2_con");
        }

        private static string pnp_file(params string[] lines)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, lines);
            // The Win32_PnpEntity query then yields one entity per non-blank line of this file;
            // the caller deletes it.
            Environment.SetEnvironmentVariable("PNP_ENTITIES", file);
            return file;
        }

        [Fact]
        public void search_lists_announced_and_usb_devices()
        {
            // Only the first line names a CP210x bridge with a COM port. The bridge without a port
            // and the Intel host on COM9 must not become rows.
            string file = pnp_file("Silicon Labs CP210x USB to UART Bridge (COM5)", "Silicon Labs CP210x USB to UART Bridge", "Intel USB 3.0 Host (COM9)");
            mt_devicelist list = new mt_devicelist();
            using (view_tests.show(list))
            {
                // Of seven datagrams, four must not add rows: the repeated MT-100, the BLE MT-300,
                // MT-400 with no ip and the cut-off MT-500. The three kept plus the USB row make
                // four.
                search(list, 3,
                    "{\"model\":\"MT-100\",\"serial\":\"1\",\"ip\":\"10.0.0.7\",\"type\":\"LAN\"}",
                    "{\"model\":\"MT-200\",\"serial\":\"2\",\"ip\":\"10.0.0.8\",\"type\":\"WLAN\"}",
                    "{\"model\":\"MT-100\",\"serial\":\"1\",\"ip\":\"10.0.0.7\",\"type\":\"LAN\"}",
                    "{\"model\":\"MT-300\",\"serial\":\"3\",\"ip\":\"10.0.0.9\",\"type\":\"BLE\"}",
                    "{\"model\":\"MT-400\",\"serial\":\"4\",\"type\":\"LAN\"}",
                    "{\"model\":\"MT-500\",\"ip\":",
                    "{\"model\":\"MT-600\",\"serial\":\"6\",\"ip\":\"10.0.0.10\",\"type\":\"LAN\"}");
                string[][] rows = items(list).Items.Cast<ListViewItem>().Select(row).ToArray();
                Assert.Equal(4, rows.Length);
                // LAN is shown as Ethernet and WLAN as Wifi.
                Assert.Contains(new[] { "MT-100", "Ethernet", "10.0.0.7" }, rows);
                Assert.Contains(new[] { "MT-200", "Wifi", "10.0.0.8" }, rows);
                Assert.Contains(new[] { "MT-600", "Ethernet", "10.0.0.10" }, rows);
                Assert.Contains(new[] { "talnoTia_USB", "USB", "COM5" }, rows);
                Assert.Equal("Search", ((mt_btn2)list.Controls["mt_btn2_search"]).text);
            }
            File.Delete(file);
        }

        [Fact]
        public void connect_and_disconnect_over_tcp_with_link_watch()
        {
            // Clearing the variable leaves no USB rows, so only announced devices are counted.
            Environment.SetEnvironmentVariable("PNP_ENTITIES", null);
            mt_devicelist list = new mt_devicelist();
            // Nothing listens yet: the refused connect fails instead of throwing.
            MethodInfo connect = typeof(mt_devicelist).GetMethod("TCP_Connect", BindingFlags.Instance | BindingFlags.NonPublic);
            Assert.False((bool)connect.Invoke(list, new object[] { "127.0.0.1" }));
            TcpListener device = new TcpListener(IPAddress.Loopback, 100);
            device.Start();
            try
            {
                using (view_tests.show(list))
                {
                    search(list, 2,
                        "{\"model\":\"MT-100\",\"serial\":\"1\",\"ip\":\"127.0.0.1\",\"type\":\"LAN\"}",
                        "{\"model\":\"MT-200\",\"serial\":\"2\",\"ip\":\"10.0.0.8\",\"type\":\"WLAN\"}");
                    int index = items(list).Items.Cast<ListViewItem>().ToList().FindIndex(i => i.Text == "MT-100");
                    Assert.Equal(1, index);

                    select_and_click(list, index, "Connect");
                    Assert.True(list.DeviceIsConnected());
                    Assert.Equal("MT-100", list.Device().Text);
                    // After connecting, the device sits in row 0 and Device returns that same
                    // ListViewItem.
                    Assert.Same(items(list).Items[0], list.Device());
                    // The accept succeeds after Connect returned because the client connection is
                    // already queued on the listener.
                    TcpClient peer = device.AcceptTcpClient();
                    Assert.True(list.TCP_IsConnected());

                    // A new search keeps the connected device at the top.
                    search(list, 2, "{\"model\":\"MT-300\",\"serial\":\"3\",\"ip\":\"10.0.0.9\",\"type\":\"LAN\"}");
                    // MT-200 was not announced again and is gone; MT-300 was, and it follows the
                    // connected device.
                    Assert.Equal(new[] { "MT-100", "MT-300" }, items(list).Items.Cast<ListViewItem>().Select(i => i.Text).ToArray());
                    Assert.Equal("MT-100", list.Device().Text);

                    select_and_click(list, 0, "Disconnect");
                    Assert.False(list.DeviceIsConnected());
                    Assert.Null(list.Device());
                    peer.Close();

                    // The device closes the link: the watch notices it.
                    select_and_click(list, 0, "Connect");
                    Assert.True(list.DeviceIsConnected());
                    peer = device.AcceptTcpClient();
                    // With the link still open 1.5 s later, the list still reports a connection.
                    pump(1500);
                    Assert.True(list.DeviceIsConnected());
                    peer.Close();
                    // Waits up to 5 s for the closed link to be noticed; the button then reads
                    // Connect again.
                    pump(5000, () => !list.DeviceIsConnected());
                    Assert.False(list.DeviceIsConnected());
                    Assert.Equal("Connect", ((mt_btn2)list.Controls["mt_btn2_con"]).text);
                }
            }
            finally
            {
                device.Stop();
            }
        }

        [Fact]
        public void connect_usb_streams_frames_over_the_pty()
        {
            string file = pnp_file("Silicon Labs CP210x USB to UART Bridge (COM5)");
            // socat joins two raw, echo-free pseudo-terminals and links them in the working folder
            // as COM5 and COM5.dev. The list opens COM5 through its USB row, and the test plays
            // the device on COM5.dev.
            Process socat = Process.Start(new ProcessStartInfo("socat", "pty,raw,echo=0,link=COM5 pty,raw,echo=0,link=COM5.dev") { UseShellExecute = false });
            mt_devicelist list = new mt_devicelist();
            try
            {
                // The links appear only once socat has started, so the test waits up to 3 s for
                // both.
                pump(3000, () => File.Exists("COM5") && File.Exists("COM5.dev"));
                using (FileStream dev = new FileStream("COM5.dev", FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1))
                using (view_tests.show(list))
                {
                    search(list, 1);
                    select_and_click(list, 0, "Connect");
                    Assert.True(list.DeviceIsConnected());
                    Assert.True(list.serialPort.IsOpen);

                    // The host streams frames: a frame request goes out, the frame comes back.
                    mt_lib lib = new mt_lib();
                    bool got_frame = false;
                    list.serialPort.DataReceived += (s, e) =>
                    {
                        byte[] buffer = new byte[list.serialPort.BytesToRead];
                        int n = list.serialPort.Read(buffer, 0, buffer.Length);
                        if (lib.parsing(buffer, n)) got_frame = true;
                    };
                    lib.serial_command(list.serialPort);
                    lib.serial_command_debug(list.serialPort, 0x0A);
                    // The device end sees both writes back to back: the six-byte frame request,
                    // then the packet for command 0x0A.
                    byte[] expected = new byte[] { 0xFF, 0xFF, 0x01, 0x10, 0xFE, 0xFE }.Concat(lib.get_command(0x0A)).ToArray();
                    byte[] got = new byte[expected.Length];
                    int read = 0;
                    while (read < got.Length) read += dev.Read(got, read, got.Length - read);
                    Assert.Equal(expected, got);

                    byte[] f = mt_lib_tests.frame(9);
                    dev.Write(f, 0, f.Length);
                    dev.Flush();
                    pump(3000, () => got_frame);
                    Assert.True(got_frame);
                    // packet_buffer holds only the 1010 bytes between the four-byte header and the
                    // two-byte trailer.
                    Assert.Equal(f.Skip(4).Take(1010).ToArray(), lib.packet_buffer);

                    select_and_click(list, 0, "Disconnect");
                    // Disconnecting a USB device leaves the list with no serial port at all.
                    Assert.Null(list.serialPort);
                }
            }
            finally
            {
                socat.Kill();
                socat.WaitForExit();
                File.Delete("COM5");
                File.Delete("COM5.dev");
                File.Delete(file);
            }
        }
    }
}
