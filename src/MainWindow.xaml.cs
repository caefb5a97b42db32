/*
 * Finds USB devices whose description mentions "smart" through devcon and uses pnputil to switch
 * them off and on, so that only one reader is active when pkcs15-tool reads the card's certificate
 * label and serial number. The constructor leaves every found reader disabled, binds the list to
 * the combo box and starts a background loopback TCP server. Choosing a reader disables all
 * readers, enables the chosen one and shows what the card returns. Each TCP client gets the same
 * read as two text lines. Closing the window enables all readers again.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Security.Cryptography.X509Certificates;


namespace MultipleSmartCardServer
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        private Task server;

        /// <summary>
        /// Key is the reader description shown in the list, and Value is the device instance ID
        /// passed to pnputil.
        /// </summary>
        private List<KeyValuePair<string, string>> readers; // description, device_id
        public MainWindow()
        {
            readers = GetReaders();
            foreach (var r in readers)
            {
                DisableDevice(r.Value);
            }
            // Each reader is enabled and then disabled again, so after this loop every reader is
            // disabled and none is active until one is selected.
            foreach (var r in readers)
            {
                EnableDevice(r.Value);
                DisableDevice(r.Value);
            }
            InitializeComponent();
            // Data binding
            ReadersList.ItemsSource = readers;
            // The list shows the description, and SelectedValue yields the device ID that
            // SelectionChanged hands to EnableDevice.
            ReadersList.DisplayMemberPath = "Key";
            ReadersList.SelectedValuePath = "Value";

            StartServer();

        }

        public void EnableDevice(string uid)
        {
            using Process proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = "pnputil",
                ArgumentList = { "/enable-device", uid },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                Verb = "runas"
            };
            proc.Start();
            // Reading to the end of the stream blocks until pnputil closes its output, so the
            // caller continues only after the command has run; the lines are discarded.
            while (!proc.StandardOutput.EndOfStream)
            {
                proc.StandardOutput.ReadLine();
            }
        }


        public void DisableDevice(string uid)
        {
            Trace.WriteLine($"pnputil /disable-device \"{uid}\"");
            using Process proc = new Process();
            proc.StartInfo = new ProcessStartInfo
            {
                FileName = "pnputil",
                ArgumentList = { "/disable-device", uid },
                UseShellExecute = false,
                RedirectStandardOutput = true,
                CreateNoWindow = true,
                Verb = "runas"
            };
            proc.Start();
            while (!proc.StandardOutput.EndOfStream)
            {
                string line = proc.StandardOutput.ReadLine();
                Trace.WriteLine(line);
            }
        }


        /// <summary>
        /// Runs pkcs15-tool --list-info and scans its output. A line with square brackets sets the
        /// certificate label, and a line whose text before the first colon contains "number" sets
        /// the serial. Later matches overwrite earlier ones, and either value stays empty if
        /// nothing matches.
        /// </summary>
        public KeyValuePair<string,string> ReadSmartCard()
        {
            using Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "pkcs15-tool.exe",
                    Arguments = $"--list-info",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true,
                    Verb = "runas"
                }
            };
            string data = "";
            string cert_label = "";
            string serial_num = "";
            proc.Start();

            while (!proc.StandardOutput.EndOfStream)
            {
                string line = proc.StandardOutput.ReadLine();
                if (line.Contains("\t")) {
                    line = line.Replace("\t", "");
                }
                if (line.Contains('[') && line.Contains(']'))
                {
                    // Takes the text strictly between the first '[' and the first ']'. For "X509
                    // Certificate [Auth]", '[' is at 17 and ']' at 22, so the length is 22 - 1 -
                    // 17 = 4 and the result is "Auth".
                    cert_label = line.Substring(line.IndexOf('[') + 1, line.IndexOf(']') - 1 - line.IndexOf('['));
                } else {
                    // The serial is the text between the first and second colon and keeps its
                    // leading space; StartServer trims it before sending, while the text box shows
                    // it as read.
                    string[] split_line = line.Split(":");
                    if (split_line[0].Contains("number")) {
                        serial_num = split_line[1];
                    }
                }
                data += line;
            }
            Trace.WriteLine(data);
            return KeyValuePair.Create(cert_label, serial_num);
        }

        /// <summary>
        /// Runs devcon find USB* and removes all whitespace from each line. A line is kept when its
        /// part after the first colon contains "smart" in any case. "USB\VID_1\2 : Smart Reader"
        /// becomes key "SmartReader" and value "USB\VID_1\2".
        /// </summary>
        public List<KeyValuePair<string, string>> GetReaders()
        {
            using Process proc = new Process
            {
                StartInfo = new ProcessStartInfo
                {
                    FileName = "devcon.exe",
                    Arguments = $"find USB*",
                    UseShellExecute = false,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                }
            };
            List<string> data = new List<string>();
            proc.Start();

            while (!proc.StandardOutput.EndOfStream)
            {
                string line = proc.StandardOutput.ReadLine();
                data.Add(String.Concat(line.Where(c => !Char.IsWhiteSpace(c))));
            }
            List < KeyValuePair<string, string>> out_list = new List<KeyValuePair<string, string>>();
            foreach (var item in data)
            {
                if (item.Contains(":"))
                {
                    string[] split_line = item.Split(":");
                    if (split_line[1].ToLower().Contains("smart"))
                    {
                        out_list.Add(KeyValuePair.Create(split_line[1], split_line[0]));
                    }
                }
            }
            return out_list;
        }

        /// <summary>
        /// Every reader is disabled before the selected one is enabled, so pkcs15-tool sees only
        /// that reader. The handler runs on the UI thread, so the window waits for every pnputil
        /// and pkcs15-tool call.
        /// </summary>
        private void ReadersList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            foreach (var r in readers) // disable all devices
            {
                DisableDevice(r.Value);
            }
            EnableDevice(((ComboBox)sender).SelectedValue.ToString()); // enable only the selected device
            var terminalData = ReadSmartCard();
            Trace.WriteLine(terminalData.ToString());
            Txt_Name.Text = terminalData.Key;
            Txt_SN.Text = terminalData.Value;

        }
        
        private void StartServer()
        {
            // The accept loop runs on a thread pool task and serves one client at a time. Each
            // client triggers a fresh card read from whichever reader is enabled at that moment.
            server = Task.Run(async() => {
                IPAddress localAddr = IPAddress.Loopback;
                TcpListener server = new TcpListener(localAddr, 18880);
                server.Start();

                while (true)
                {
                    Trace.WriteLine("[Server] waiting for clients...");
                    using var client = await server.AcceptTcpClientAsync();
                    try
                    {
                        Trace.WriteLine("[Client] connected...");

                        var data = this.ReadSmartCard();
                        Trace.WriteLine(data.ToString());
                        // The text boxes belong to the UI thread, so they are set through the
                        // Dispatcher.
                        await this.Dispatcher.BeginInvoke(() => { this.Txt_Name.Text = data.Key; });
                        await this.Dispatcher.BeginInvoke(() => { this.Txt_SN.Text = data.Value; });

                        using (NetworkStream networkStream = client.GetStream())
                        using (var writer = new StreamWriter(networkStream) { AutoFlush = true })
                        {
                            // The label goes first and the trimmed serial second, each as its own
                            // line; AutoFlush sends each line as it is written.
                            await writer.WriteLineAsync(data.Key);
                            await writer.WriteLineAsync(data.Value.Trim());
                            Thread.Sleep(500);
                            client.Close();
                        }
                    }
                    catch (Exception ex)
                    {
                        // A failure with one client is logged, and the loop goes on to accept the
                        // next client.
                        Trace.WriteLine($"[Client] failed: {ex.Message}");
                    }
                }
            });
        }

        /// <summary>
        /// Every found reader is enabled again, so they are all active after the window closes.
        /// </summary>
        private void Window_Closed(object sender, EventArgs e)
        {
            foreach (var r in readers)
            {
                EnableDevice(r.Value);
            }
        }
    }
}
