/*
 * Drives a WPF window that sends a test print job to a printer over USB, serial, Ethernet or
 * parallel port and finds network printers by UDP broadcast. Button handlers only build Message
 * objects and queue them to UdpThread for discovery or WorkThread for writes, naming MsgThread as
 * the reply target. Those two threads post results and progress to MsgThread, which applies each
 * one on the UI thread through the Dispatcher. Window_Loaded fills the lists, restores saved
 * settings and starts all three threads; Window_Closing saves the settings and stops them.
 */
using System;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.IO.Ports;
using System.Globalization;

namespace PrinterTesting
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Builds the resource node as assembly name dot class name, e.g.
        /// "PrinterTesting.MainWindow" if the assembly is named PrinterTesting, the same node the
        /// Window overload of GetThemeRes derives; the nested threads use it because they have no
        /// Window to pass.
        /// </summary>
        public static String ThemeNode
        {
            get
            {
                Type type = typeof(MainWindow);
                return string.Join(".", type.Assembly.GetName().Name, type.Name);
            }
        }

        /// <summary>
        /// Codes in Message.what, shared by the window and the nested threads; the trailing notes
        /// list the fields each code carries. MSG_SCAN_IPPRINTER serves as both request and reply,
        /// where result true means one printer was found and false means the scan ended.
        /// </summary>
        const int MSG_SCAN_IPPRINTER = 1000;    //bool result   string str1    string str2
        const int MSG_WRITE = 1001;             //bool result   byte[] data
        const int MSG_SHOWINFO = 1002;          //string str1  Brush obj1

        /// <summary>
        /// Indexed by the combo boxes' SelectedIndex, so saved indices must stay inside them; e.g.
        /// baud index 3 gives 9600 and parity index 2 gives Parity.Even.
        /// </summary>
        int[] BaudrateTable = new[] { 1200, 2400, 4800, 9600, 19200, 38400, 57600, 115200 };
        Parity[] ParityTable = new[] { Parity.None, Parity.Odd, Parity.Even };

        /// <summary>
        /// Created and started in Window_Loaded: MsgThread only takes replies, the other two take
        /// requests and send replies back to it.
        /// </summary>
        private MsgThread msgThread;
        private UdpThread udpThread;
        private WorkThread workThread;

        public MainWindow()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Item sources are set before LoadConfig so the restored SelectedIndex values point at
        /// real entries, and the threads are created before the closing search call because it
        /// queues to udpThread with msgThread as the reply target.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            //0 中文  1 英文
            if ("zh-cn".Equals(System.Globalization.CultureInfo.InstalledUICulture.Name.ToLower()))
            {
                MelroFen.Localization.ThemeManager.Theme = MelroFen.Localization.ThemeManager.SupportedThemes[0];
            }
            else
            {
                // Reached for every installed UI culture other than zh-cn, compared in lower case.
                MelroFen.Localization.ThemeManager.Theme = MelroFen.Localization.ThemeManager.SupportedThemes[1];
            }

            cbxComBaudrate.ItemsSource = BaudrateTable;
            cbxComParity.ItemsSource = ParityTable;
            LoadConfig();
            cbxLPTPort.ItemsSource = com.tornerio.ParallelPort.EnumrateParallelPort();
            cbxUSBPort.ItemsSource = com.tornerio.USBPrinting.EnumrateUsbPort();
            // USB printers are enumerated again on every drop-down open so devices connected after
            // start-up appear.
            cbxUSBPort.DropDownOpened += cbxUSBPort_DropDownOpened;
            msgThread = new MsgThread(this);
            msgThread.Start();
            udpThread = new UdpThread();
            udpThread.Start();
            workThread = new WorkThread();
            workThread.Start();
            // Null sender and args are harmless because the handler never reads them.
            btnSearchIPPrinter_Click(null, null);
        }

        void cbxUSBPort_DropDownOpened(object sender, EventArgs e)
        {
            cbxUSBPort.ItemsSource = com.tornerio.USBPrinting.EnumrateUsbPort();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            SaveConfig();
            msgThread.Stop();
            udpThread.Stop();
            workThread.Stop();
        }

        /// <summary>
        /// Loads a text file, decoded as UTF-8, into the content box; GeneratePrintBytes then
        /// prints that text instead of the built-in font test.
        /// </summary>
        private void btnSelectPrintFile_Click(object sender, RoutedEventArgs e)
        {
            System.Windows.Forms.OpenFileDialog dialog = new System.Windows.Forms.OpenFileDialog();
            //设置文件类型
            dialog.Filter = "TXT（*.txt）|*.txt";

            //设置默认文件类型显示顺序
            dialog.FilterIndex = 0;

            //保存对话框是否记忆上次打开的目录
            dialog.RestoreDirectory = false;

            if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
            {
                tbxContent.Text = com.tornerio.FileUtils.ReadStringFromFile(dialog.FileName, new System.Text.UTF8Encoding());
            }
        }

        /// <summary>
        /// Hands DataUtils.ArraysToBytes the port's icon bytes followed either by
        /// TestData.FontCheckTest, when the content box is null or empty, or by a fixed 22-byte
        /// command prefix, the UTF-8 encoding of the text and a fixed 13-byte suffix. Because the
        /// text is UTF-8, non-ASCII characters such as Chinese take several bytes each.
        /// </summary>
        byte[] GeneratePrintBytes(byte[] dataicon, string strcontent)
        {
            if (string.IsNullOrEmpty(strcontent))
            {
                return com.tornerio.DataUtils.ArraysToBytes(dataicon, TestData.FontCheckTest);
            }
            else
            {
                byte[] cmdInit = new byte[] { 0x1B, 0x40, 0x1B, 0x21, 0x00, 0x1B, 0x70, 0x00, 0xFF, 0xFF, 0x1B, 0x70, 0x01, 0xFF, 0xFF, 0x1B, 0x4A, 0x10, 0x0D, 0x1B, 0x39, 0x01 };
                byte[] content = System.Text.Encoding.UTF8.GetBytes(strcontent);
                byte[] cmdB = new byte[] { 0x1B, 0x4A, 0x60, 0x0D, 0x0A, 0x0D, 0x0A, 0x0D, 0x0A, 0x1B, 0x69, 0x1B, 0x40 };
                return com.tornerio.DataUtils.ArraysToBytes(dataicon, cmdInit, content, cmdB);
            }
        }

        /// <summary>
        /// Refills the list from the serial ports present at each opening; the text is read before
        /// Items.Clear and written back after it, so the current entry survives even when that port
        /// is no longer listed.
        /// </summary>
        private void cbxComPort_DropDownOpened(object sender, EventArgs e)
        {
            ComboBox cbx = sender as ComboBox;
            string oldvalue = cbx.Text;

            cbx.Items.Clear();
            cbx.Text = oldvalue;

            string[] coms = SerialPort.GetPortNames();
            if (coms != null)
            {
                for (int i = 0; i < coms.Length; i++)
                {
                    cbx.Items.Add(coms[i]);
                }
            }
        }

        /// <summary>
        /// Every check handler fills only the Message fields its port needs and queues it to
        /// workThread, naming msgThread for replies, so the write runs off the UI thread.
        /// </summary>
        private void btnCheckUsb_Click(object sender, RoutedEventArgs e)
        {
            Message msg = new Message();

            msg.what = MSG_WRITE;
            msg.port = "usb";
            msg.usbport = cbxUSBPort.Text;
            msg.data = GeneratePrintBytes(TestData.USB_ICON, tbxContent.Text);

            workThread.SendMessage(msg, msgThread);
        }

        private void btnCheckCom_Click(object sender, RoutedEventArgs e)
        {
            Message msg = new Message();

            msg.what = MSG_WRITE;
            msg.port = "comport";
            msg.comport = cbxComPort.Text;
            // Indices map straight into the tables, e.g. baud index 4 sends 19200 and parity index
            // 1 sends Parity.Odd.
            msg.combaudrate = BaudrateTable[cbxComBaudrate.SelectedIndex];
            msg.comparity = ParityTable[cbxComParity.SelectedIndex];
            msg.data = GeneratePrintBytes(TestData.SERIAL_ICON, tbxContent.Text);

            workThread.SendMessage(msg, msgThread);
        }

        private void btnCheckEth_Click(object sender, RoutedEventArgs e)
        {
            Message msg = new Message();

            msg.what = MSG_WRITE;
            msg.port = "ethernet";
            msg.ipaddress = cbxPrinterIPAddress.Text;
            // Port text that does not parse as an integer is ignored, leaving ipport unset, and
            // the job is still queued.
            try
            {
                msg.ipport = int.Parse(tbxPrinterIPPort.Text);
            }
            catch (Exception)
            { }
            msg.data = GeneratePrintBytes(TestData.LAN_ICON, tbxContent.Text);

            workThread.SendMessage(msg, msgThread);
        }

        private void btnSearchIPPrinter_Click(object sender, RoutedEventArgs e)
        {
            // Stays disabled until MsgThread receives the scan-finished reply with result false;
            // clearing the list first keeps addresses from an earlier scan out of the new results.
            btnSearchIPPrinter.IsEnabled = false;

            cbxPrinterIPAddress.Items.Clear();

            Message msg = new Message();
            msg.what = MSG_SCAN_IPPRINTER;

            udpThread.SendMessage(msg, msgThread);
        }

        private void btnCheckLpt_Click(object sender, RoutedEventArgs e)
        {
            Message msg = new Message();

            msg.what = MSG_WRITE;
            msg.port = "lpt";
            msg.lptport = cbxLPTPort.Text;
            msg.data = GeneratePrintBytes(TestData.PARALLEL_ICON, tbxContent.Text);

            workThread.SendMessage(msg, msgThread);
        }

        /// <summary>
        /// Queues one job per ticked port in the order USB, serial, Ethernet, parallel; WorkThread
        /// runs them one at a time as it takes them from its channel.
        /// </summary>
        private void btnAutoCheck_Click(object sender, RoutedEventArgs e)
        {
            if ((bool)chkbxUSBPort.IsChecked)
                btnCheckUsb_Click(null, null);
            if ((bool)chkbxCOMPort.IsChecked)
                btnCheckCom_Click(null, null);
            if ((bool)chkbxETHPort.IsChecked)
                btnCheckEth_Click(null, null);
            if ((bool)chkbxLPTPort.IsChecked)
                btnCheckLpt_Click(null, null);
        }

        /// <summary>
        /// Combo box choices are stored as index strings, which LoadConfig turns back with
        /// int.Parse; each key here must match its counterpart there.
        /// </summary>
        private void SaveConfig()
        {
            com.tornerio.CFGUtils.SaveConfig("ComPort", cbxComPort.Text);
            com.tornerio.CFGUtils.SaveConfig("ComBaudrateSelectIndex", cbxComBaudrate.SelectedIndex + "");
            com.tornerio.CFGUtils.SaveConfig("ComParitySelectIndex", cbxComParity.SelectedIndex + "");

            com.tornerio.CFGUtils.SaveConfig("PrinterIPAddress", cbxPrinterIPAddress.Text);
            com.tornerio.CFGUtils.SaveConfig("PrinterIPPort", tbxPrinterIPPort.Text);

            com.tornerio.CFGUtils.SaveConfig("LPTPort", cbxLPTPort.Text);

            com.tornerio.CFGUtils.SaveConfig("USBPort", cbxUSBPort.Text);
        }

        /// <summary>
        /// With the fallback strings passed here, "4" selects 19200 baud, "0" selects Parity.None
        /// and the IP port shows "9100". A stored index that is not an integer makes int.Parse
        /// throw during Window_Loaded.
        /// </summary>
        private void LoadConfig()
        {
            cbxComPort.Text = com.tornerio.CFGUtils.GetConfig("ComPort", "");
            cbxComBaudrate.SelectedIndex = int.Parse(com.tornerio.CFGUtils.GetConfig("ComBaudrateSelectIndex", "4"));
            cbxComParity.SelectedIndex = int.Parse(com.tornerio.CFGUtils.GetConfig("ComParitySelectIndex", "0"));

            cbxPrinterIPAddress.Text = com.tornerio.CFGUtils.GetConfig("PrinterIPAddress", "");
            tbxPrinterIPPort.Text = com.tornerio.CFGUtils.GetConfig("PrinterIPPort", "9100");

            cbxLPTPort.Text = com.tornerio.CFGUtils.GetConfig("LPTPort", "");

            cbxUSBPort.Text = com.tornerio.CFGUtils.GetConfig("USBPort", "");
        }

        /// <summary>
        /// Receives replies from the worker threads and runs UIHandleMessage on the window's
        /// dispatcher thread, since WPF controls may only be changed from the thread that owns
        /// them. Dispatcher.Invoke is synchronous, so each reply is applied before the next one is
        /// taken from the channel.
        /// </summary>
        class MsgThread : ChildThread
        {
            private MainWindow wnd;

            private delegate void UIHandleMessageDelegate(Message msg);
            private UIHandleMessageDelegate uiHandleMessageDelegate;

            public MsgThread(MainWindow wnd)
            {
                this.wnd = wnd;
                uiHandleMessageDelegate = UIHandleMessage;
            }

            protected override void HandleMessage(Message msg)
            {
                base.HandleMessage(msg);

                // An exception from Invoke, including one thrown inside UIHandleMessage, is
                // printed and dropped so the receive loop keeps going.
                try
                {
                    wnd.Dispatcher.Invoke(uiHandleMessageDelegate, msg);
                }
                catch (Exception e)
                {
                    System.Console.WriteLine(e.Message);
                }
            }

            /// <summary>
            /// Runs on the UI thread. A scan reply with result true adds one address; result false
            /// re-enables the search button. Messages with other codes, such as returned MSG_WRITE
            /// jobs, match no case and change nothing.
            /// </summary>
            protected void UIHandleMessage(Message msg)
            {
                switch (msg.what)
                {
                    case MSG_SCAN_IPPRINTER:
                        if (msg.result)
                        {
                            wnd.cbxPrinterIPAddress.Items.Add(msg.str1);
                        }
                        else
                        {
                            wnd.btnSearchIPPrinter.IsEnabled = true;
                        }
                        break;
                    case MSG_SHOWINFO:
                        // The hh format is a 12-hour clock, so the label shows the text followed
                        // by something like "    03:07:09:042".
                        wnd.lblInfobar.Content = msg.str1 + DateTime.Now.ToString("    hh:mm:ss:fff");
                        // obj1 must hold a Brush or the cast throws, which HandleMessage then
                        // catches.
                        wnd.lblInfobar.Foreground = (Brush)msg.obj1;
                        break;
                }
            }
        }

        /// <summary>
        /// Takes discovery requests one at a time from its channel, posting each printer it finds
        /// and then an end-of-scan reply to the thread named in target.
        /// </summary>
        class UdpThread : ChildThread
        {
            protected override void HandleMessage(Message msg)
            {
                base.HandleMessage(msg);

                switch (msg.what)
                {
                    case MSG_SCAN_IPPRINTER:
                        {
                            // Broadcasts one request from the local address bound to port 52520,
                            // then reads replies until a receive fails; the 1000 ms receive
                            // timeout throws a SocketException, so reaching the catch is the usual
                            // way the loop ends.
                            System.Net.Sockets.UdpClient udpClient = null;

                            try
                            {
                                System.Net.IPAddress localIpAddress = com.tornerio.IPUtils.GetIPAddress(System.Net.Dns.GetHostName());
                                System.Net.IPEndPoint localIpEndPoint = new System.Net.IPEndPoint(localIpAddress, 52520);
                                System.Net.IPEndPoint remoteIpEndPoint = new System.Net.IPEndPoint(System.Net.IPAddress.Parse("255.255.255.255"), 3289);
                                byte[] DiscoveryRequest = new byte[] {	//'E','P','S','O','N','P'
                                                                      0x45,0x50,0x53,0x4F,0x4E,0x50,
                                                                      //Command Code 0x0000
                                                                      0x00,0x00,
                                                                      //Reserved 6bytes
                                                                      0x00,0x00,0x00,0x00,0x00,0x00};
                                udpClient = new System.Net.Sockets.UdpClient(localIpEndPoint);
                                udpClient.Client.SendTimeout = udpClient.Client.ReceiveTimeout = 1000;
                                udpClient.Send(DiscoveryRequest, DiscoveryRequest.Length, remoteIpEndPoint);

                                while (true)
                                {
                                    // Receive replaces remoteIpEndPoint with each sender's
                                    // endpoint, which is where the address in str1 comes from.
                                    byte[] responseBytes = udpClient.Receive(ref remoteIpEndPoint);
                                    // Only 68-byte replies whose first six bytes read as the
                                    // expected ASCII tag count; anything else is skipped and the
                                    // loop waits for the next datagram.
                                    if (responseBytes.Length == 68)
                                        if ("EPSONp".Equals(System.Text.Encoding.ASCII.GetString(responseBytes, 0, 6)))
                                        {
                                            Message message = new Message();
                                            message.what = MSG_SCAN_IPPRINTER;
                                            message.result = true;
                                            message.str1 = remoteIpEndPoint.Address.ToString();
                                            message.str2 = "";
                                            // str2 holds the six bytes at offsets 54 to 59 as
                                            // upper-case hex pairs joined by dashes, e.g. 0x00
                                            // 0x26 0xAB 0x01 0x02 0x03 becomes
                                            // "00-26-AB-01-02-03".
                                            int index = 54;
                                            message.str2 += string.Format("{0:X2}-", responseBytes[index++]);
                                            message.str2 += string.Format("{0:X2}-", responseBytes[index++]);
                                            message.str2 += string.Format("{0:X2}-", responseBytes[index++]);
                                            message.str2 += string.Format("{0:X2}-", responseBytes[index++]);
                                            message.str2 += string.Format("{0:X2}-", responseBytes[index++]);
                                            message.str2 += string.Format("{0:X2}", responseBytes[index++]);
                                            // Each printer is reported as soon as it answers, so
                                            // the address list fills while the scan is still
                                            // running.
                                            if (target != null)
                                                target.SendMessage(message, null);
                                        }
                                }
                            }
                            catch (Exception e)
                            {
                                System.Console.Write(e.ToString());
                            }
                            finally
                            {
                                if (udpClient != null)
                                    udpClient.Close();
                            }

                            // Sent after the try block however it ended, so MsgThread can
                            // re-enable the search button.
                            Message message2 = new Message();
                            message2.what = MSG_SCAN_IPPRINTER;
                            message2.result = false;
                            if (target != null)
                                target.SendMessage(message2, null);
                        }
                        break;
                }
            }

            public UdpThread()
            {}
        }

        /// <summary>
        /// Runs MSG_WRITE jobs one at a time, reporting start, per-slice progress and outcome
        /// through ShowInfo, then sends the same Message with result set back to target. A port
        /// string other than the four names sends no status and returns result false.
        /// </summary>
        class WorkThread : ChildThread
        {
            protected override void HandleMessage(Message msg)
            {
                switch (msg.what)
                {
                    case MSG_WRITE:
                        {
                            msg.result = false;
                            if ("comport".Equals(msg.port))
                            {
                                // Concatenating with "" turns the object resource into a string,
                                // and a null resource into an empty one.
                                ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "writingcom") + "", Brushes.Black);
                                msg.result = WriteToComPort(msg.comport, msg.combaudrate, msg.comparity, msg.data);
                                if (msg.result)
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "complete") + "", Brushes.Black);
                                }
                                else
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "failed") + "", Brushes.Red);
                                }
                            }
                            else if ("ethernet".Equals(msg.port))
                            {
                                ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "writingenet") + "", Brushes.Black);
                                msg.result = WriteToEthernet(msg.ipaddress, msg.ipport, msg.data);
                                if (msg.result)
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "complete") + "", Brushes.Black);
                                }
                                else
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "failed") + "", Brushes.Red);
                                }
                            }
                            else if ("usb".Equals(msg.port))
                            {
                                ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "writingusb") + "", Brushes.Black);
                                msg.result = WriteToUsb(msg.usbport,msg.data);
                                if (msg.result)
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "complete") + "", Brushes.Black);
                                }
                                else
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "failed") + "", Brushes.Red);
                                }
                            }
                            else if ("lpt".Equals(msg.port))
                            {
                                ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "writinglpt") + "", Brushes.Black);
                                msg.result = WriteToLpt(msg.lptport, msg.data);
                                if (msg.result)
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "complete") + "", Brushes.Black);
                                }
                                else
                                {
                                    ShowInfo(ThemeResExt.GetThemeRes(MainWindow.ThemeNode, "failed") + "", Brushes.Red);
                                }
                            }

                            if (target != null)
                                target.SendMessage(msg, null);
                        }
                        break;
                }
            }

            /// <summary>
            /// Opens the port at 8 data bits and one stop bit, then writes slices of at most 1024
            /// bytes, calling WaitMs(100) and reporting progress after each. Returns true only when
            /// every byte went out; a short write breaks out with false, and any exception is
            /// swallowed as false. E.g. 2500 bytes go out as 1024, 1024 and 452 with progress
            /// 41.0%, 81.9% and 100.0%.
            /// </summary>
            private bool WriteToComPort(string port, int baudrate, Parity parity, byte[] buffer)
            {
                bool ret = false;

                try
                {
                    com.tornerio.ComPort comPort = new com.tornerio.ComPort();
                    if (comPort.Open(port, baudrate, parity, 8, StopBits.One))
                    {
                        int offset = 0;
                        int left = buffer.Length;

                        while (true)
                        {
                            // An empty buffer counts as success without any write.
                            if (left == 0)
                            {
                                ret = true;
                                break;
                            }
                            byte[] newbuffer = new byte[left > 1024 ? 1024 : left];
                            Array.Copy(buffer, offset, newbuffer, 0, newbuffer.Length);
                            if (comPort.Write(newbuffer, 0, newbuffer.Length) != newbuffer.Length)
                                break;
                            int writed = newbuffer.Length;
                            com.tornerio.DateUtils.WaitMs(100);

                            offset += writed;
                            left -= writed;
                            ShowInfo(string.Format("{0:P1}", 1.0 * offset / buffer.Length), Brushes.Black);
                        }
                        comPort.Close();
                    }
                }
                catch (Exception)
                {
                }

                return ret;
            }

            /// <summary>
            /// Connects with TcpClient and writes 1024-byte slices with a WaitMs(100) after each.
            /// There is no short-write check because NetworkStream.Write sends the whole slice or
            /// throws; any exception, including a failed connection, closes the client and returns
            /// false, while an empty buffer connects and returns true.
            /// </summary>
            private bool WriteToEthernet(string ipaddress, int ipport, byte[] buffer)
            {
                System.Net.Sockets.TcpClient tcpClient = null;
                try
                {
                    tcpClient = new System.Net.Sockets.TcpClient(ipaddress, ipport);
                    System.Net.Sockets.NetworkStream networkStream = tcpClient.GetStream();

                    int offset = 0;
                    int left = buffer.Length;

                    while (true)
                    {
                        if (left == 0)
                        {
                            break;
                        }
                        byte[] newbuffer = new byte[left > 1024 ? 1024 : left];
                        Array.Copy(buffer, offset, newbuffer, 0, newbuffer.Length);
                        networkStream.Write(newbuffer, 0, newbuffer.Length);
                        com.tornerio.DateUtils.WaitMs(100);

                        int writed = newbuffer.Length;

                        offset += writed;
                        left -= writed;
                        ShowInfo(string.Format("{0:P1}", 1.0 * offset / buffer.Length), Brushes.Black);
                    }

                    networkStream.Close();
                    tcpClient.Close();
                    return true;
                }
                catch (Exception)
                {
                    if (tcpClient != null)
                        tcpClient.Close();
                }

                return false;
            }

            /// <summary>
            /// Same slicing as the serial writer with a 10 ms wait: false if the port fails to open
            /// or a slice is written short. It has no try block, so an exception from ParallelPort
            /// reaches the caller instead of becoming false.
            /// </summary>
            private bool WriteToLpt(string name, byte[] buffer)
            {
                bool ret = false;
                com.tornerio.ParallelPort lptPort = new com.tornerio.ParallelPort();
                if (lptPort.Open(name))
                {
                    int offset = 0;
                    int left = buffer.Length;

                    while (true)
                    {
                        if (left == 0)
                        {
                            ret = true;
                            break;
                        }
                        byte[] newbuffer = new byte[left > 1024 ? 1024 : left];
                        Array.Copy(buffer, offset, newbuffer, 0, newbuffer.Length);
                        if (lptPort.Write(newbuffer, 0, newbuffer.Length) != newbuffer.Length)
                            break;
                        int writed = newbuffer.Length;
                        com.tornerio.DateUtils.WaitMs(10);

                        offset += writed;
                        left -= writed;
                        ShowInfo(string.Format("{0:P1}", 1.0 * offset / buffer.Length), Brushes.Black);
                    }
                    lptPort.Close();
                }
                return ret;
            }

            /// <summary>
            /// Mirrors WriteToLpt through the USB printing class, including the 10 ms wait and the
            /// lack of a try block.
            /// </summary>
            private bool WriteToUsb(string name, byte[] buffer)
            {
                bool ret = false;
                com.tornerio.USBPrinting usbPort = new com.tornerio.USBPrinting();
                if (usbPort.Open(name))
                {
                    int offset = 0;
                    int left = buffer.Length;

                    while (true)
                    {
                        if (left == 0)
                        {
                            ret = true;
                            break;
                        }
                        byte[] newbuffer = new byte[left > 1024 ? 1024 : left];
                        Array.Copy(buffer, offset, newbuffer, 0, newbuffer.Length);
                        if (usbPort.Write(newbuffer, 0, newbuffer.Length) != newbuffer.Length)
                            break;
                        int writed = newbuffer.Length;
                        com.tornerio.DateUtils.WaitMs(10);

                        offset += writed;
                        left -= writed;
                        ShowInfo(string.Format("{0:P1}", 1.0 * offset / buffer.Length), Brushes.Black);
                    }
                    usbPort.Close();
                }
                return ret;
            }


            /// <summary>
            /// Sends status text and its colour to MsgThread as MSG_SHOWINFO; with no target set
            /// the status is dropped. Writers call it once per slice, so a 10240-byte buffer gives
            /// ten progress updates.
            /// </summary>
            private void ShowInfo(string info, Brush color)
            {
                if (target != null)
                {
                    Message message = new Message();
                    message.what = MSG_SHOWINFO;
                    message.str1 = info;
                    message.obj1 = color;
                    target.SendMessage(message, null);
                }
            }
        }
    }
}
