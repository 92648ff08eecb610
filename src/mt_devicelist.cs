/*
 * Finds devices over USB serial ports, UDP announcements and, on a second path, a ping sweep with
 * ARP lookups, and shows them in an owner-drawn list where the user connects to one at a time.
 * Searching runs on several threads: a label animation thread, a WinForms timer that ends the UDP
 * search after ten ticks, and asynchronous UDP and ping callbacks that add rows through Invoke.
 * Connecting reads the selected row's subitems (1 is the type, 2 is the address) and opens a
 * serial port or a TCP client. The control keeps the connected device at row 0 while IsConnected
 * is true: connect moves it there, and new finds go in at index 1. For TCP, a one-second timer
 * watches the socket state and disconnects the row when the socket is no longer Established.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace telvaNex
{
    /// <summary>
    /// One connection is held at a time, described together by IsConnected, row 0 of the list and
    /// either TCP_Client/TCP_Stream or serialPort.
    /// </summary>
    public class mt_devicelist : UserControl
    {
        #region MAC

        public struct MacIpPair
        {
            #region
            public string MacAddress;
            public string IpAddress;
            #endregion
        }
        //ARP
        [DllImport("iphlpapi.dll", ExactSpelling = true)]
        static extern int SendARP(int destinationIP, int sourceIP, Byte[] macAddressByteArray, ref uint physicalAddressLength);
        #endregion
        #region VARIABLE_NETWORK

        //Client
        private System.Net.Sockets.TcpClient TCP_Client;
        /// <summary>
        /// Set by TCP_Connect and written by TCP_Transmit; it stays null until the first successful
        /// TCP connect.
        /// </summary>
        public NetworkStream TCP_Stream;
        /// <summary>
        /// When true, row 0 of the list is the connected device; Device(), listview_DrawItem, the
        /// Connect/Disconnect button and the insert positions for new finds all depend on that.
        /// </summary>
        public bool IsConnected = false;
        private string Server_IP;
        /// <summary>
        /// Every Ethernet and Wifi device is reached on this TCP port; only the address comes from
        /// the list item.
        /// </summary>
        private int Server_Port = 100;

        //UDP Port
        private const int udp_port = 1111;

        //UI
        private mt_listview listview = new mt_listview();
        /// <summary>
        /// Each connection type has its off image at an even index and its on image right after it,
        /// so listview_DrawItem adds 1 to ImageIndex to draw the connected icon.
        /// </summary>
        private ImageList protocol_list = new ImageList();
        private mt_btn2 mt_btn2_search;
        private mt_btn2 mt_btn2_con;
        private Label lb_device;
        private Label lb_search;

        //Item Color
        private Color Color_Normal = Color.FromArgb(37, 37, 37);
        private Color Color_Hover = Color.FromArgb(58, 58, 58);
        private Color Color_Clicked = Color.FromArgb(58, 58, 58);
        /// <summary>
        /// Fill for a row that is hovered and selected at once, state 3 in listview_DrawItem.
        /// </summary>
        private Color Color_HoverClicked = Color.FromArgb(67, 66, 65);
        private Font font_item;
        private Font font_subitem;
        /// <summary>
        /// -1 means no row is under the pointer; the mouse handlers update it and the draw handler
        /// compares row indexes against it.
        /// </summary>
        private int Item_Hover_Now = -1;
        private int Item_Hover_Prev = -1;

        //Thread
        private Thread th_search;
        private Thread get_ip;
        /// <summary>
        /// Limits a UDP search: udp_timer_Tick counts its ticks in udp_timer_count and ends the
        /// search on the tenth.
        /// </summary>
        private System.Windows.Forms.Timer udp_timer;
        int udp_timer_count = 0;

        /// <summary>
        /// Counts the pings still outstanding in load_device_ip_multi; each ping completion signals
        /// it once.
        /// </summary>
        CountdownEvent countdown;
        private int ip_count = 0;
        /// <summary>
        /// p_pingCompleted compares each replying host's ARP result with this string, in the
        /// lowercase, colon-separated form that GetMACAddress returns.
        /// </summary>
        private string stm_mac = "00:80:e1:00:00:00";
        private string esp32_mac_1 = "78:21:84:3d:e7:cd";
        private string esp32_mac_2 = "94:3c:c6:6d:0a:29";
        private string esp32_mac_3 = "78:21:84:3d:e6:2d";
        private List<string> ip_addr = new List<string>();

        //lib
        private mt_lib mtlib = new mt_lib();
        /// <summary>
        /// Created by start_timer after a TCP connect and disposed by stop_timer; it is null when
        /// no TCP watch is running.
        /// </summary>
        System.Windows.Forms.Timer IsConnect_Timer;
        /// <summary>
        /// Port of a USB connection; Device_DisConnect closes it, disposes it and sets it to null.
        /// </summary>
        public SerialPort serialPort;

        //UDP CLIENT
        private UdpClient udp = null;
        /// <summary>
        /// IP addresses already listed during the current UDP search, so a device that announces
        /// itself many times gets one row; load_device_udp clears it at each search start.
        /// </summary>
        List<string> listview_ip = new List<string>();

        private System.ComponentModel.IContainer components = null;
        #endregion
        #region FUNCTION
        /*--------------------------------------------------
         INIT SETTING
         --------------------------------------------------*/
        public mt_devicelist()
        {
            // InitializeComponent has to run first, because init uses lb_search and mt_btn2_con,
            // which it creates.
            InitializeComponent();
            init();
        }
        /// <summary>
        /// Finishes the setup the designer code doesn't do: it styles the control, loads the six
        /// status icons and builds the owner-drawn list, which stays hidden until the first search.
        /// </summary>
        public void init()
        {
            //Main
            this.BackColor = Color_Normal;
            // Connect stays disabled until a row is selected; listview_SelectedIndexChanged
            // enables it.
            lb_search.Visible = false;
            mt_btn2_con.Enabled = false;

            //font
            font_item = new Font("Consolas", 10, FontStyle.Regular);

            //protocol list img size with height
            protocol_list.ImageSize = new Size(30, 30);
            protocol_list.TransparentColor = Color.White;
            protocol_list.Images.Add(Properties.Resources.Ethernet_Off);   //0
            protocol_list.Images.Add(Properties.Resources.Ethernet_On);     //1
            protocol_list.Images.Add(Properties.Resources.USB_OFF);         //2
            protocol_list.Images.Add(Properties.Resources.USB_ON);          //3
            protocol_list.Images.Add(Properties.Resources.Wifi_Off);        //4
            protocol_list.Images.Add(Properties.Resources.Wifi_On);         //5
            protocol_list.ColorDepth = ColorDepth.Depth32Bit;

            //listview
            listview.BackColor = Color_Normal;
            listview.ForeColor = Color.FromArgb(250, 250, 250);
            listview.BorderStyle = BorderStyle.None;

            // With the designer width of 350, the list is 385 pixels wide, while its single column
            // added below spans 350.
            listview.Size = new Size(this.Width + 35, 430);
            listview.Location = new Point(0, 0);

            listview.View = View.Details;
            listview.FullRowSelect = true;
            listview.HeaderStyle = ColumnHeaderStyle.None;
            listview.Font = new Font("Consolas", 9);
            listview.Scrollable = true;

            //set list Height
            Set_List_Height(listview, 60);

            //set listview size column item size
            listview.Columns.Add("Item1", this.Width, HorizontalAlignment.Center);
            // listview_DrawItem paints each whole row and listview_DrawSubItem draws nothing, so a
            // row's address shows only inside the parentheses of its drawn text.
            listview.OwnerDraw = true;
            listview.DrawItem += listview_DrawItem;
            listview.DrawSubItem += listview_DrawSubItem;
            listview.MouseMove += listview_MouseMove;
            listview.MouseLeave += listview_MouseLeave;
            listview.SelectedIndexChanged += listview_SelectedIndexChanged;
            listview.Visible = false;
            this.Controls.Add(listview);
        }

        /// <summary>
        /// Only row 0 while connected offers Disconnect, since that row is the connected device;
        /// any other row offers Connect. The button's Enabled follows the control's own Enabled
        /// state. When the selection is cleared, the button is left as it was.
        /// </summary>
        private void listview_SelectedIndexChanged(object sender, EventArgs e)
        {
            if (listview.SelectedIndices.Count > 0)
            {
                mt_btn2_con.Enabled = this.Enabled;
                if (IsConnected && listview.SelectedIndices[0] == 0)
                {
                    mt_btn2_con.text = "Disconnect";
                }
                else
                {
                    mt_btn2_con.text = "Connect";
                }
                mt_btn2_con.Refresh();
            }
        }

        private void listview_DrawItem(object sender, DrawListViewItemEventArgs e)
        {
            //Item Background Color Fill
            int state = 0;
            // Hover adds 1 to state and selection adds 2, so 3 means both; state 0 fills nothing.
            if (e.Item.Index == Item_Hover_Now) state = state + 1;
            if (e.Item.Selected) state = state + 2;
            switch (state)
            {
                case 1:
                    using (SolidBrush brush = new SolidBrush(Color_Hover)) e.Graphics.FillRectangle(brush, e.Bounds);
                    break;
                case 2:
                    using (SolidBrush brush = new SolidBrush(Color_Clicked)) e.Graphics.FillRectangle(brush, e.Bounds);
                    break;
                case 3:
                    using (SolidBrush brush = new SolidBrush(Color_HoverClicked)) e.Graphics.FillRectangle(brush, e.Bounds);
                    break;
            }
            //Item Image Layout
            Point layout_image = new Point(e.Bounds.Location.X + 15, e.Bounds.Location.Y + 15);
            //Item Text Layout
            Point layout_item = new Point(layout_image.X + 45, e.Bounds.Location.Y + 20);

            //Item Image Draw
            Color font_color;
            //If Connected Draw Line
            if (e.Item.Index == 0 && IsConnected)
            {
                // Row 0 while connected is drawn as the connected device: green text, a grey line
                // along its bottom edge and the on icon at ImageIndex + 1, so a Wifi row with
                // ImageIndex 4 shows image 5.
                font_color = Color.FromArgb(22, 160, 133);
                //Under Line
                using (Pen pen = new Pen(Color.FromArgb(100, 100, 100)))
                    e.Graphics.DrawLine(pen,
                        e.Bounds.Location.X + 5, e.Bounds.Location.Y + e.Bounds.Height - 1,
                        e.Bounds.Location.X + e.Bounds.Width - 7, e.Bounds.Location.Y + e.Bounds.Height - 1);

                e.Graphics.DrawImage(protocol_list.Images[e.Item.ImageIndex + 1], layout_image);
            }
            else
            {
                // Every other row gets white text and its off icon. The text is the item name
                // followed by SubItems[2] in parentheses, so each row needs at least three
                // entries: name, type and address.
                font_color = Color.FromArgb(250, 250, 250);
                //Item Image Draw
                e.Graphics.DrawImage(protocol_list.Images[e.Item.ImageIndex], layout_image);
            }

            //Item Text Draw
            TextRenderer.DrawText(e.Graphics, e.Item.Text + "(" + e.Item.SubItems[2].Text + ")", font_item, layout_item, font_color);
        }

        /// <summary>
        /// Draws nothing for subitems; the address already appears in the row text that
        /// listview_DrawItem draws.
        /// </summary>
        private void listview_DrawSubItem(object sender, DrawListViewSubItemEventArgs e)
        {

        }

        /// <summary>
        /// The list repaints only when the pointer moves onto a different row, not on every move;
        /// over empty space the last hovered row keeps its highlight.
        /// </summary>
        private void listview_MouseMove(object sender, MouseEventArgs e)
        {
            ListViewItem item = listview.GetItemAt(e.X, e.Y);
            if (item != null)
            {
                Item_Hover_Prev = Item_Hover_Now;
                Item_Hover_Now = item.Index;

                if (Item_Hover_Now != Item_Hover_Prev)
                {
                    listview.Refresh();
                }
            }
        }

        /// <summary>
        /// Setting the hover index to -1 removes the hover fill from every row.
        /// </summary>
        private void listview_MouseLeave(object sender, EventArgs e)
        {
            Item_Hover_Now = -1;
            listview.Refresh();
        }
        /// <summary>
        /// A ListView's row height follows the image height of its SmallImageList, so these
        /// 1-pixel-wide images give rows of the requested height (60 from init); the draw handler
        /// takes its icons from protocol_list, not from this list.
        /// </summary>
        private void Set_List_Height(ListView lv, int height)
        {
            ImageList imgList = new ImageList();
            imgList.ImageSize = new Size(1, height);

            imgList.Images.Add(Properties.Resources.Ethernet_Off);   //0
            imgList.Images.Add(Properties.Resources.Ethernet_On);     //1
            imgList.Images.Add(Properties.Resources.USB_OFF);         //2
            imgList.Images.Add(Properties.Resources.USB_ON);          //3
            imgList.Images.Add(Properties.Resources.Wifi_Off);        //4
            imgList.Images.Add(Properties.Resources.Wifi_On);         //5

            lv.SmallImageList = imgList;
        }

        /*--------------------------------------------------
         SEARCH DEVICE
         --------------------------------------------------*/
        private void mt_btn2_search_Click(object sender, EventArgs e)
        {
            // The button's text is the search state: "Search" starts a search and "Stop" ends one.
            // OnReceive and udp_timer_Tick read and reset this same text.
            if (mt_btn2_search.text == "Search")
            {
                listview.Visible = true;
                lb_search.Visible = true;
                lb_device.Visible = false;
                mt_btn2_search.text = "Stop";
                mt_btn2_search.Refresh();
                // The animation thread loops until it is aborted by Stop, by udp_timer_Tick or by
                // the ping sweep.
                th_search = new Thread(searching);
                th_search.Start();
                // Clearing before the scan starts keeps items from the previous search out of the
                // new list; a connected device stays at index 0 and found ones go below it.
                ListViewItem connected = IsConnected ? listview.Items[0] : null;
                listview.Items.Clear();
                if (connected != null) listview.Items.Add(connected);
                // Scans USB ports at once on this thread, then starts the UDP listener and the
                // ten-tick timer.
                load_device_udp();
            }
            else if (mt_btn2_search.text == "Stop")
            {
                this.Invoke(new MethodInvoker(() =>
                {
                    lb_search.Visible = false;
                }));

                mt_btn2_search.text = "Search";
                mt_btn2_search.Refresh();
                // Stop ends the label animation; the UDP socket is closed by OnReceive when the
                // next datagram arrives and finds the text back at "Search".
                if (th_search != null) th_search.Abort();
            }
        }
        /// <summary>
        /// Runs on th_search and adds one dot per 150 ms frame. The first pass shows 1 to 13 dots;
        /// after that, each 13-frame cycle of about 2 seconds shows the bare word and then 1 to 12
        /// dots.
        /// </summary>
        private void searching()
        {
            int len = 0;
            string text = "Searching";
            while (true)
            {
                if (len == 13)
                {
                    len = 0;
                    text = "Searching";
                }
                else text += ".";

                // This loop runs on a worker thread, so label changes go through Invoke, which
                // waits until the UI thread has applied them.
                this.Invoke(new MethodInvoker(() =>
                {
                    lb_search.Text = text;
                }));

                len++;
                Thread.Sleep(150);
            }
        }
        /*--------------------------------------------------
         DEVICE CONNECT
         --------------------------------------------------*/
        private void mt_btn2_con_Click(object sender, EventArgs e)
        {
            if (listview.SelectedItems != null)
            {
                //Connect Button Click
                if (mt_btn2_con.text == "Connect")
                {
                    // Connecting while a device is already connected first disconnects the device
                    // at row 0.
                    if (IsConnected)
                    {
                        IsConnected = false;
                        Device_DisConnect(listview.Items[0]);
                    }

                    //Connect To Device
                    if (Device_Connect())
                    {
                        // On success the selected item moves to row 0, where the rest of the
                        // control expects the connected device; IsConnected is set to true only
                        // after the move.
                        listview.BeginUpdate();
                        //Connect -> Move
                        ListViewItem item = listview.Items[listview.SelectedIndices[0]];
                        listview.Items.Remove(item);
                        listview.Items.Insert(0, item);

                        mt_btn2_con.Enabled = false;
                        listview.Items[listview.SelectedIndices[0]].Selected = false;
                        listview.EndUpdate();
                        IsConnected = true;
                    }
                    else
                    {
                        // Device_Connect has already shown the failure message; the selection is
                        // cleared and Connect stays disabled until the user picks a row again.
                        mt_btn2_con.Enabled = false;
                        listview.Items[listview.SelectedIndices[0]].Selected = false;
                        listview.Refresh();
                    }
                }
                else if (mt_btn2_con.text == "Disconnect")
                {
                    //DisConnect -> Device
                    IsConnected = false;
                    // Disconnect is offered only for row 0 while connected, so the selected item
                    // is the connected device.
                    Device_DisConnect(listview.SelectedItems[0]);

                    listview.BeginUpdate();
                    mt_btn2_con.text = "Connect";
                    mt_btn2_con.Enabled = false;
                    listview.Items[listview.SelectedIndices[0]].Selected = false;
                    listview.EndUpdate();
                }
            }
        }
        /*--------------------------------------------------
         TEST DEVICE INPUT
         --------------------------------------------------*/
        private void test_input()
        {
            listview.Items.Clear();

            listview.BeginUpdate();
            for (int i = 0; i < 7; i++)
            {
                // Each sample is inserted at index 0, so the seven rows end up in reverse order,
                // with MTGOLF_0007 first.
                ListViewItem item = new ListViewItem("MTGOLF_000" + (i + 1).ToString());
                item.SubItems.Add("Ethernet");
                item.SubItems.Add("192.168.0.18");
                item.ImageIndex = 0;
                listview.Items.Insert(0, item);
            }
            listview.EndUpdate();
            if (listview.Items.Count == 0)
            {
                lb_device.Visible = true;
            }
            else
            {
                listview.Visible = false;
                listview.Visible = true;
            }

            lb_search.Visible = false;
            mt_btn2_search.text = "Search";
            mt_btn2_search.Refresh();
            if (th_search != null) th_search.Abort();
        }

        /// <summary>
        /// Runs on the UI thread. On the tenth one-second tick it resets the count, stops the timer
        /// and returns the search UI to idle. The "Search" text then makes OnReceive close the
        /// socket on its next callback.
        /// </summary>
        private void udp_timer_Tick(object sender, EventArgs e)
        {
            udp_timer_count++;
            // udp_timer ticks every 1000 ms, so the UDP search ends after about 10 seconds.
            if (udp_timer_count == 10)
            {
                udp_timer_count = 0;
                udp_timer.Stop();
                udp_timer.Enabled = false;
                if (th_search != null) th_search.Abort();

                this.Invoke(new MethodInvoker(() =>
                {
                    lb_search.Visible = false;
                }));

                this.Invoke(new MethodInvoker(() =>
                {
                    mt_btn2_search.text = "Search";
                    mt_btn2_search.Refresh();
                }));
            }
        }
        /// <summary>
        /// The seen-IP list and tick count are reset before the timer starts; USB rows are added
        /// right away, and UDP rows arrive later from callbacks on other threads.
        /// </summary>
        private void load_device_udp()
        {
            listview_ip.Clear();
            udp_timer_count = 0;
            udp_timer.Enabled = true;
            udp_timer.Start();
            load_device_usb();
            load_device_ip_udp();
        }
        private void load_device_ip_udp()
        {
            UDP_Start();
        }
        /// <summary>
        /// Other discovery path: a USB scan, then a ping sweep on a background thread so that the
        /// wait for replies doesn't block the UI.
        /// </summary>
        private void load_device_ping()
        {
            //Connect USB
            load_device_usb();
            //Connect TCP
            get_ip = new Thread(load_device_ip_multi);
            get_ip.IsBackground = true;
            get_ip.Start();
        }
        private void load_device_ip_multi()
        {
            //Search Button Disable
            this.Invoke(new MethodInvoker(() =>
            {
                mt_btn2_search.Enabled = false;
            }));

            //Ping - CountDown Register
            countdown = new CountdownEvent(1);

            string address;
            string data;
            byte[] buffer;
            PingOptions op;
            Ping pingSender;

            //Set Ethernet Search IP Range 0~255
            for (int i = 0; i < 255; i++)
            {
                address = "192.168.0." + i.ToString();
                data = "a";
                buffer = Encoding.ASCII.GetBytes(data);
                op = new PingOptions(32, true);
                pingSender = new Ping();
                pingSender.PingCompleted += new PingCompletedEventHandler(p_pingCompleted);
                // The address goes along as user state so that p_pingCompleted knows which host
                // answered.
                pingSender.SendAsync(address, 150, buffer, op, address);
                countdown.AddCount();
            }

            //STM32 SoftAP IP
            address = "192.168.100.2";
            data = "a";
            buffer = Encoding.ASCII.GetBytes(data);
            op = new PingOptions(32, true);
            pingSender = new Ping();
            pingSender.PingCompleted += new PingCompletedEventHandler(p_pingCompleted);
            pingSender.SendAsync(address, 150, buffer, op, address);
            countdown.AddCount();

            //ESP32 SoftAP IP
            address = "192.168.4.1";
            data = "a";
            buffer = Encoding.ASCII.GetBytes(data);
            op = new PingOptions(32, true);
            pingSender = new Ping();
            pingSender.PingCompleted += new PingCompletedEventHandler(p_pingCompleted);
            pingSender.SendAsync(address, 150, buffer, op, address);
            countdown.AddCount();

            //Ping End
            countdown.Signal();
            // Blocks this background thread, not the UI thread, until all 257 completions have
            // signalled.
            countdown.Wait();
            if (th_search != null) th_search.Abort();

            //Search Button Enable
            this.Invoke(new MethodInvoker(() =>
             {
                 mt_btn2_search.Enabled = true;
             }));

            //Searching Label Visible False
            this.Invoke(new MethodInvoker(() =>
            {
                lb_search.Visible = false;
            }));

            //Search Button Text Change Search
            this.Invoke(new MethodInvoker(() =>
            {
                mt_btn2_search.text = "Search";
                mt_btn2_search.Refresh();
            }));
        }

        /// <summary>
        /// Called once for each ping. A host that replies is checked against stm_mac through ARP
        /// and against the fixed Wifi address, and a match is inserted at index 0 through Invoke.
        /// Signal runs whether or not the host replied, so load_device_ip_multi can finish.
        /// </summary>
        private void p_pingCompleted(object sender, PingCompletedEventArgs e)
        {
            string ip = (string)e.UserState;
            if (e.Reply != null && e.Reply.Status == IPStatus.Success)
            {
                // On an ARP failure this returns an error text, which can't equal stm_mac, so that
                // host is skipped.
                string mac = GetMACAddress(ip);
                if (mac == stm_mac)
                {
                    //Draw MECU Board
                    ListViewItem item = new ListViewItem("talnoTia_Ethernet");
                    item.SubItems.Add("Ethernet");
                    item.SubItems.Add(ip);
                    item.ImageIndex = 0;
                    this.Invoke(new MethodInvoker(() =>
                    {
                        listview.Items.Insert(0, item);
                    }));
                }
                if (ip == "192.168.4.1")
                {
                    ListViewItem item = new ListViewItem("talnoTia_WIFI");
                    item.SubItems.Add("Wifi");
                    item.SubItems.Add(ip);
                    item.ImageIndex = 4;
                    this.Invoke(new MethodInvoker(() =>
                    {
                        listview.Items.Insert(0, item);
                    }));
                }
            }
            countdown.Signal();
        }

        /// <summary>
        /// Resolves an IPv4 address to a MAC with the Windows SendARP call and formats it as
        /// two-digit lowercase hex bytes joined by colons; bytes 0x0A and 0xFF become "0a:ff". A
        /// nonzero return from SendARP yields the fixed failure text, and IPAddress.Parse throws on
        /// a malformed address.
        /// </summary>
        private string GetMACAddress(string ipAddressString)
        {
            IPAddress ipAddress = IPAddress.Parse(ipAddressString);

            Byte[] macAddressByteArray = new byte[6];
            uint macAddressLength =
                (uint)macAddressByteArray.Length;

            if (SendARP((int)ipAddress.Address, 0,
                macAddressByteArray, ref macAddressLength) != 0)
            {
                return "ARR COMMAND FAILED";
            }

            string[] macAddressStringArray =
                new string[(int)macAddressLength];

            // Only the length that SendARP reports back is formatted, at most the six bytes of the
            // buffer.
            for (int i = 0; i < macAddressLength; i++)
            {
                macAddressStringArray[i] =
                    macAddressByteArray[i].ToString("x2");
            }

            return string.Join(":", macAddressStringArray);
        }
        /// <summary>
        /// Asks WMI for every Plug and Play device name. It adds a USB row for each name that
        /// contains "(COM" and one of two driver substrings, taking the port name from the first
        /// "COM" up to the first ")". For example, "CP210x USB to UART Bridge (COM3)" gives "COM3".
        /// </summary>
        private void load_device_usb()
        {
            ManagementObjectSearcher mSearcher = new ManagementObjectSearcher("Select Name from Win32_PnpEntity");
            foreach (ManagementObject o in mSearcher.Get())
            {
                if (o.GetPropertyValue("Name") != null)
                {
                    string searchName = o.GetPropertyValue("Name").ToString();
                    if (searchName.Contains("(COM"))
                    {
                        if (searchName.Contains("CP210x") || searchName.Contains("USB 직렬"))
                        {
                            int i = searchName.IndexOf("COM");
                            int f = searchName.IndexOf(")");
                            ListViewItem item = new ListViewItem("talnoTia_USB");
                            item.SubItems.Add("USB");
                            item.SubItems.Add(searchName.Substring(i, f - i));
                            item.ImageIndex = 2;
                            listview.Items.Insert(IsConnected ? 1 : 0, item);
                        }
                    }
                }
            }
            mSearcher.Dispose();
        }
        /*--------------------------------------------------
         TCP SERVER START
         --------------------------------------------------*/
        //Device Connect -> Successful Return True
        private bool Device_Connect()
        {
            // Type and address come from subitems 1 and 2 of the first selected row: USB opens the
            // serial port named by the address, while Ethernet and Wifi open TCP to the address on
            // Server_Port.
            bool connected = true;
            string list_type = listview.SelectedItems[0].SubItems[1].Text;
            string list_addr = listview.SelectedItems[0].SubItems[2].Text;

            switch (list_type)
            {
                case "USB":
                    serialPort = new SerialPort();
                    mtlib.serial_init(serialPort, list_addr);
                    try
                    {
                        serialPort.Open();
                    }
                    catch
                    {
                        connected = false;
                    }
                    break;
                case "Ethernet":
                    connected = TCP_Connect(list_addr);
                    break;
                case "Wifi":
                    connected = TCP_Connect(list_addr);
                    break;
                default:
                    break;
            }
            if (!connected) MessageBox.Show("Fail to Connect");

            return connected;
        }
        /// <summary>
        /// For USB, the switch falls through to the serial port cleanup below; Ethernet and Wifi
        /// return after TCP_Disconnect, and any other type returns without doing anything.
        /// </summary>
        private void Device_DisConnect(ListViewItem item)
        {
            string item_type = item.SubItems[1].Text;

            switch (item_type)
            {
                case "USB":
                    break;
                case "Ethernet":
                    TCP_Disconnect();
                    return;
                case "Wifi":
                    TCP_Disconnect();
                    return;
                default:
                    return;
            }
            if (serialPort != null)
            {
                if (serialPort.IsOpen) serialPort.Close();
                serialPort.Dispose();
                serialPort = null;
            }
            return;
        }

        /*--------------------------------------------------
         STATUS CHECK
         --------------------------------------------------*/
        public bool DeviceIsConnected()
        {
            return IsConnected;
        }
        /// <summary>
        /// Returns the connected device's row, which is row 0 while IsConnected is true, or null
        /// otherwise.
        /// </summary>
        public ListViewItem Device()
        {
            if (IsConnected) return listview.Items[0];
            else return null;
        }
        /*-----------------------------------
         START TIMER - CONNECT CHECK
        -----------------------------------*/
        private void start_timer()
        {
            // Polls the TCP connection once a second on the UI thread; TCP_Connect starts it after
            // a successful connect.
            IsConnect_Timer = new System.Windows.Forms.Timer();
            IsConnect_Timer.Interval = 1000;
            IsConnect_Timer.Tick += new EventHandler(IsConnect_Timer_Tick);
            IsConnect_Timer.Enabled = true;
        }
        private void stop_timer()
        {
            if (IsConnect_Timer != null)
            {
                IsConnect_Timer.Tick -= new EventHandler(IsConnect_Timer_Tick);
                IsConnect_Timer.Dispose();
                IsConnect_Timer = null;
            }
        }
        /// <summary>
        /// When the socket is no longer Established, this disconnects row 0, turns the button back
        /// to a disabled Connect and clears the selection; the row stays in the list.
        /// </summary>
        private void IsConnect_Timer_Tick(object sender, EventArgs e)
        {
            if (IsConnected)
            {
                if (!TCP_IsConnected())
                {
                    IsConnected = false;
                    Device_DisConnect(listview.Items[0]);

                    listview.BeginUpdate();
                    mt_btn2_con.text = "Connect";
                    mt_btn2_con.Enabled = false;
                    listview.SelectedItems.Clear();
                    listview.EndUpdate();
                }
            }
        }
        /*-----------------------------------
         TCP - CONNECT
        -----------------------------------*/
        private bool TCP_Connect(string ip)
        {
            bool connected = false;
            Server_IP = ip;

            TCP_Client = new TcpClient();
            // Waits at most 1000 ms for the connection; the watch timer starts only when it
            // succeeds. A refused or unreachable host fails the connect, and a failed client is
            // closed.
            try
            {
                if (TCP_Client.ConnectAsync(Server_IP, Server_Port).Wait(1000))
                {
                    connected = true;
                    TCP_Stream = TCP_Client.GetStream();
                    start_timer();
                }
            }
            catch (AggregateException)
            {
            }
            if (!connected) TCP_Client.Close();
            return connected;
        }
        /*-----------------------------------
         TCP - DISCONNECT
        -----------------------------------*/
        public void TCP_Disconnect()
        {
            // The watch timer is stopped first so that no later tick tests the client after it is
            // closed.
            stop_timer();
            if (TCP_Stream != null) TCP_Stream.Close();
            if (TCP_Client != null) TCP_Client.Close();
        }
        /*-----------------------------------
         TCP - CONNECT CHECK
        -----------------------------------*/
        public bool TCP_IsConnected()
        {
            // Searches the system's active TCP connections for one whose local and remote
            // endpoints match this client's, and returns true only if that connection is
            // Established. No match, or any exception while reading the endpoints, gives false.
            bool established = false;
            IPGlobalProperties ipProp = IPGlobalProperties.GetIPGlobalProperties();
            TcpConnectionInformation[] tcpConn;
            try
            {
                tcpConn = ipProp.GetActiveTcpConnections()
                    .Where(x => x.LocalEndPoint.Equals(TCP_Client.Client.LocalEndPoint)
                        && x.RemoteEndPoint.Equals(TCP_Client.Client.RemoteEndPoint)).ToArray();
            }
            catch
            {
                return false;
            }
            if (tcpConn != null && tcpConn.Length != 0)
            {
                TcpState stateOFConnection = tcpConn.First().State;
                if (stateOFConnection == TcpState.Established) established = true;
                else established = false;
            }
            return established;
        }
        /*-----------------------------------
         TCP - TRANSMIT
        -----------------------------------*/
        public void TCP_Transmit(byte[] packet)
        {
            // Writes the whole packet synchronously; TCP_Stream must have been set by an earlier
            // successful TCP connect.
            TCP_Stream.Write(packet, 0, packet.Length);
        }
        /*-----------------------------------
         TCP - RECEIVED
        -----------------------------------*/
        public void TCP_Received()
        {
            // Loops on the calling thread until IsConnected becomes false, reading whatever data
            // is available into a 2048-byte buffer; each read overwrites the buffer from its
            // start.
            byte[] packet = new byte[2048];
            while (IsConnected)
            {
                if (TCP_Stream.CanRead && TCP_Stream.DataAvailable)
                {
                    int packetsize = TCP_Stream.Read(packet, 0, packet.Length);
                }
            }
        }

        /*-----------------------------------
         UDP
        -----------------------------------*/
        public void UDP_Start()
        {
            // An earlier listener is closed first, since binding port 1111 again while it is still
            // open would fail.
            if (udp != null)
            {
                udp.Close();
                udp = null;
            }

            udp = new UdpClient(udp_port);
            // Receiving is asynchronous: OnReceive runs on a pool thread for each datagram and
            // starts the next receive itself.
            udp.BeginReceive(OnReceive, null);
        }
        private void OnReceive(IAsyncResult ar)
        {
            try
            {
                if (udp != null && mt_btn2_search.text == "Stop")
                {
                    IPEndPoint endpoint = null;
                    var msg = udp.EndReceive(ar, ref endpoint);

                    string device_model = null;
                    string device_serial = null;
                    string device_ip = null;
                    string device_type = null;
                    try
                    {
                        string str = Encoding.UTF8.GetString(msg);
                        JObject json = JObject.Parse(str);
                        device_model = json["model"]?.ToString();
                        device_serial = json["serial"]?.ToString();
                        device_ip = json["ip"]?.ToString();
                        device_type = json["type"]?.ToString();
                    }
                    catch (JsonException)
                    {
                        // Malformed JSON drops the datagram, but the receive below is still
                        // started again.
                        device_model = null;
                        device_ip = null;
                    }

                    if (device_model != null && device_ip != null
                        && (device_type == "WLAN" || device_type == "LAN")
                        && !listview_ip.Contains(device_ip))
                    {
                        listview_ip.Add(device_ip);

                        ListViewItem item = new ListViewItem(device_model);
                        if (device_type == "WLAN") item.SubItems.Add("Wifi");
                        else if (device_type == "LAN") item.SubItems.Add("Ethernet");

                        item.SubItems.Add(device_ip);
                        // Wifi takes the Wifi icon, Ethernet icon 0.
                        item.ImageIndex = device_type == "WLAN" ? 4 : 0;

                        this.Invoke(new MethodInvoker(() =>
                        {
                            // Inserting at index 1 while connected keeps the connected device at
                            // row 0; Invoke is needed because this runs off the UI thread.
                            listview.Items.Insert(IsConnected ? 1 : 0, item);
                        }));
                    }

                    // Starting a new receive after every datagram keeps the listener running until
                    // the search ends.
                    udp.BeginReceive(OnReceive, null);
                }
                else if (udp != null && mt_btn2_search.text == "Search")
                {
                    udp.Close();
                }
            }
            catch (SocketException)
            {
            }
            // The socket was closed by a stop or a new search while this receive was pending.
            catch (ObjectDisposedException)
            {
            }
            catch (ArgumentException)
            {
            }
        }

        /// <summary>
        /// Closes the listener and ignores any error from the close; udp keeps its reference, and
        /// UDP_Start closes it again before rebinding.
        /// </summary>
        public void UDP_Stop()
        {
            try
            {
                if (udp != null)
                {
                    udp.Close();
                }
            }
            catch
            {

            }
        }

        private void mt_btn2_search_Load(object sender, EventArgs e)
        {

        }
        #endregion

        #region Component Designer generated code

        /// <summary>
        /// udp_timer was created with components as its container, so disposing components also
        /// disposes that timer.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout: a 350x476 control with both buttons and the search label along the
        /// bottom. udp_timer's 1000 ms interval, together with the tick count in udp_timer_Tick,
        /// sets the length of a UDP search.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.lb_device = new System.Windows.Forms.Label();
            this.lb_search = new System.Windows.Forms.Label();
            this.mt_btn2_con = new mt_btn2();
            this.mt_btn2_search = new mt_btn2();
            this.udp_timer = new System.Windows.Forms.Timer(this.components);
            this.SuspendLayout();
            // 
            // lb_device
            // 
            this.lb_device.AutoSize = true;
            this.lb_device.FlatStyle = System.Windows.Forms.FlatStyle.Flat;
            this.lb_device.Font = new System.Drawing.Font("Consolas", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lb_device.ForeColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.lb_device.Location = new System.Drawing.Point(95, 189);
            this.lb_device.Name = "lb_device";
            this.lb_device.Size = new System.Drawing.Size(170, 22);
            this.lb_device.TabIndex = 3;
            this.lb_device.Text = "Device Not Found";
            // 
            // lb_search
            // 
            this.lb_search.AutoSize = true;
            this.lb_search.Font = new System.Drawing.Font("Consolas", 9.75F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lb_search.ForeColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.lb_search.Location = new System.Drawing.Point(8, 442);
            this.lb_search.Name = "lb_search";
            this.lb_search.Size = new System.Drawing.Size(70, 15);
            this.lb_search.TabIndex = 4;
            this.lb_search.Text = "Searching";
            // 
            // mt_btn2_con
            // 
            this.mt_btn2_con.BackColor = System.Drawing.Color.FromArgb(37, 37, 37);
            this.mt_btn2_con.Border_Color = System.Drawing.Color.FromArgb(100, 100, 100);
            this.mt_btn2_con.Border_Size = 2;
            this.mt_btn2_con.Content = "Connect";
            this.mt_btn2_con.ForeColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.mt_btn2_con.Hover_Color = System.Drawing.Color.FromArgb(58, 58, 58);
            this.mt_btn2_con.Hover_fontColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.mt_btn2_con.Leave_Color = System.Drawing.Color.FromArgb(37, 37, 37);
            this.mt_btn2_con.Leave_fontColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.mt_btn2_con.Location = new System.Drawing.Point(260, 433);
            this.mt_btn2_con.Name = "mt_btn2_con";
            this.mt_btn2_con.Size = new System.Drawing.Size(86, 36);
            this.mt_btn2_con.TabIndex = 1;
            this.mt_btn2_con.Text_Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mt_btn2_con.Click += new System.EventHandler(this.mt_btn2_con_Click);
            // 
            // mt_btn2_search
            // 
            this.mt_btn2_search.BackColor = System.Drawing.Color.FromArgb(37, 37, 37);
            this.mt_btn2_search.Border_Color = System.Drawing.Color.FromArgb(100, 100, 100);
            this.mt_btn2_search.Border_Size = 2;
            this.mt_btn2_search.Content = "Search";
            this.mt_btn2_search.ForeColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.mt_btn2_search.Hover_Color = System.Drawing.Color.FromArgb(58, 58, 58);
            this.mt_btn2_search.Hover_fontColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.mt_btn2_search.Leave_Color = System.Drawing.Color.FromArgb(37, 37, 37);
            this.mt_btn2_search.Leave_fontColor = System.Drawing.Color.FromArgb(250, 250, 250);
            this.mt_btn2_search.Location = new System.Drawing.Point(170, 433);
            this.mt_btn2_search.Name = "mt_btn2_search";
            this.mt_btn2_search.Size = new System.Drawing.Size(86, 36);
            this.mt_btn2_search.TabIndex = 0;
            this.mt_btn2_search.Text_Font = new System.Drawing.Font("Consolas", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.mt_btn2_search.Load += new System.EventHandler(this.mt_btn2_search_Load);
            this.mt_btn2_search.Click += new System.EventHandler(this.mt_btn2_search_Click);
            // 
            // udp_timer
            // 
            this.udp_timer.Interval = 1000;
            this.udp_timer.Tick += new System.EventHandler(this.udp_timer_Tick);
            // 
            // mt_devicelist
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.FromArgb(37, 37, 37);
            this.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.Controls.Add(this.lb_search);
            this.Controls.Add(this.lb_device);
            this.Controls.Add(this.mt_btn2_con);
            this.Controls.Add(this.mt_btn2_search);
            this.DoubleBuffered = true;
            this.Name = "mt_devicelist";
            this.Size = new System.Drawing.Size(350, 476);
            this.ResumeLayout(false);
            this.PerformLayout();
        }

        #endregion
    }
}
