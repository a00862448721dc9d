using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace SyvaRel.Tests
{
    /// <summary>
    /// Serves phones with logic, as Program does, on a free loopback port, and plays the phone
    /// over a TcpClient.
    /// </summary>
    public class PhoneTests : WorkingFolder
    {
        /// <summary>
        /// Message kinds sent to the program sit in the second byte of each six-byte packet that
        /// Send writes.
        /// </summary>
        private const byte ID = 1;
        private const byte MOUSE = 1;
        private const byte READY = 2;
        private const byte BACK = 3;
        private const byte FIRE = 4;
        private const byte KEY = 5;
        /// <summary>
        /// Profiles are listed by name, so Alpha is 1 although the constructor writes Beta first.
        /// Menu lines are joined with \r\n.
        /// </summary>
        private const String MENU = "text: Profiles|1 Alpha\r\n2 Beta";

        private settings mySettings = new settings();

        public PhoneTests()
        {
            // Beta's TEXT spans two lines, which come back joined as "Beta\r\nkeys". Key 4 is
            // mapped to <None>, which KeysReachTheFocusedWindow relies on.
            WriteProfile("Beta", "TEXT=Beta\nkeys\n[End]\nHELP=Beta help\n[End]\n1=H\n2=Shift + I\n3=Space\n4=<None>\nFIRE=Shift + 1\n");
            WriteProfile("Alpha", "TEXT=Alpha\n[End]\n");
            // Binding to port 0 lets the system pick a free port. The listener is stopped again so
            // that logic can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            mySettings.Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }

        private Phone Serve()
        {
            // Settings have to be changed before this call, as MouseMovesAndClicks and
            // StateIsAskedForAfterSixtyPackets do.
            logic myLogic = new logic(mySettings);
            Thread server = new Thread(myLogic.serve);
            server.IsBackground = true;
            server.Start();
            // The server thread may not be listening yet, so Phone retries until it connects.
            return new Phone(mySettings.Port);
        }

        [Fact]
        public void PickingAProfileStartsItsProgramAndShowsItsText()
        {
            String started = Path.GetFullPath("started");
            File.WriteAllText("start", "#!/bin/sh\ntouch " + started + "\n");
            // 493 is octal 0755, which lets the shell script run.
            chmod("start", 493);
            WriteProfile("Beta", "EXECUTABLE=" + Path.GetFullPath("start") + "\nTEXT=Beta\nkeys\n[End]\n");
            using (Phone phone = Serve())
            {
                Assert.Equal(MENU, phone.Read());
                // '0' and '3' have no profile behind them and send nothing back, so the next
                // message is Beta's dialog.
                phone.Send(ID, KEY, '0');
                phone.Send(ID, KEY, '3');
                phone.Send(ID, KEY, '2');
                Assert.Equal("dialog: Beta\r\nkeys", phone.Read());
            }
            // The program may start only after the link is closed, so this waits up to 10 s (100 ×
            // 100 ms) for its mark.
            for (int i = 0; i < 100 && !File.Exists(started); i++)
            {
                Thread.Sleep(100);
            }
            Assert.True(File.Exists(started));
        }

        [Fact]
        public void KeysReachTheFocusedWindow()
        {
            TextBox box = null;
            ManualResetEvent focused = new ManualResetEvent(false);
            Thread window = new Thread(delegate ()
            {
                Form form = new Form();
                box = new TextBox();
                form.Controls.Add(box);
                form.Activated += delegate { box.Focus(); focused.Set(); };
                form.Shown += delegate { form.Activate(); };
                Application.Run(form);
            });
            window.IsBackground = true;
            window.Start();
            Assert.True(focused.WaitOne(10000));
            using (Phone phone = Serve())
            {
                phone.Read();
                phone.Send(ID, KEY, '2');
                phone.Read();
                // With Beta's keys, 1, 2, 4 and 3 type "h", "I", nothing and a space.
                phone.Send(ID, KEY, '1');
                phone.Send(ID, KEY, '2');
                phone.Send(ID, KEY, '4');
                phone.Send(ID, KEY, '3');
                phone.Send(ID, KEY, '*');
                phone.Read();
                // This '1' is pressed while the help text is shown. It must type nothing, or the
                // box would hold "hI h!".
                phone.Send(ID, KEY, '1');
                phone.Send(ID, BACK, 0);
                phone.Read();
                // FIRE is Shift + 1, which completes "hI !".
                phone.Send(ID, FIRE, 0);
                String text = "";
                for (int i = 0; i < 100 && text != "hI !"; i++)
                {
                    Thread.Sleep(100);
                    // The box belongs to the window thread, so it is read through Invoke.
                    text = (String)box.Invoke(new Func<String>(() => box.Text));
                }
                Assert.Equal("hI !", text);
                box.Invoke(new MethodInvoker(box.FindForm().Close));
            }
        }

        [Fact]
        public void HelpAndBack()
        {
            using (Phone phone = Serve())
            {
                phone.Read();
                phone.Send(ID, KEY, '2');
                Assert.Equal("dialog: Beta\r\nkeys", phone.Read());
                phone.Send(ID, KEY, '*');
                Assert.Equal("text: Beta|Beta help", phone.Read());
                phone.Send(ID, BACK, 0);
                Assert.Equal("dialog: Beta\r\nkeys", phone.Read());
                // A second BACK leaves the profile for the menu.
                phone.Send(ID, BACK, 0);
                Assert.Equal(MENU, phone.Read());
                phone.Send(ID, KEY, '1');
                Assert.Equal("dialog: Alpha", phone.Read());
            }
        }

        [Fact]
        public void AnEndedLinkLeavesTheProfile()
        {
            using (Phone phone = Serve())
            {
                phone.Read();
                phone.Send(ID, KEY, '2');
                phone.Read();
            }
            // The same server takes a new link, and that link starts at the menu again.
            using (Phone phone = new Phone(mySettings.Port))
            {
                Assert.Equal(MENU, phone.Read());
                phone.Send(ID, KEY, '1');
                Assert.Equal("dialog: Alpha", phone.Read());
            }
        }

        [Fact]
        public void AProgramThatCannotStartIsReported()
        {
            WriteProfile("Gamma", "EXECUTABLE=%ProgramFolder%/no/such/program\nTEXT=Gamma\n[End]\n");
            using (Phone phone = Serve())
            {
                // Gamma adds a third entry, so the menu no longer matches MENU and is not checked.
                phone.Read();
                phone.Send(ID, KEY, '3');
                Form message = null;
                for (int i = 0; i < 100 && message == null; i++)
                {
                    Thread.Sleep(100);
                    // The failure is shown as a form in this process, found here by its caption.
                    foreach (Form form in Application.OpenForms)
                    {
                        if (form.Text == "Bluetooth Remote Control")
                            message = form;
                    }
                }
                Assert.NotNull(message);
                message.Invoke(new MethodInvoker(message.Close));
                Assert.Equal("dialog: Gamma", phone.Read());
            }
        }

        [Fact]
        public void MouseMovesAndClicks()
        {
            // With ShowDesktop at 0, mouse packets bring back no picture that Read would otherwise
            // return first.
            mySettings.ShowDesktop = 0;
            mySettings.Acceleration = 1;
            Win32.SetCursorPos(100, 100);
            String log = Path.GetFullPath("stderr.txt");
            // Standard error is sent to a file so that the SendInput lines logged there can be
            // checked. The saved descriptor restores it in finally.
            int saved = dup(2);
            // 577 is O_WRONLY | O_CREAT | O_TRUNC with the Linux values 1 + 64 + 512, and 420 is
            // octal 0644.
            int file = open(log, 577, 420);
            dup2(file, 2);
            close(file);
            try
            {
                using (Phone phone = Serve())
                {
                    phone.Read();
                    phone.Send(ID, MOUSE, 9, 2);
                    phone.Send(ID, MOUSE, 1, 1);
                    // This packet carries id 7, not ID.
                    phone.Send(7, MOUSE, 0, 1);
                    phone.Send(ID, MOUSE, 5, 1);
                    // The link stays open until the click has been logged, because closing it
                    // first could cut the test short.
                    for (int i = 0; i < 100 && !File.ReadAllText(log).Contains("SendInput"); i++)
                    {
                        Thread.Sleep(100);
                    }
                }
            }
            finally
            {
                dup2(saved, 2);
                close(saved);
            }
            Win32.POINTAPI p = new Win32.POINTAPI();
            Win32.GetCursorPos(ref p);
            Assert.Equal(102, p.x);
            Assert.Equal(102, p.y);
            String[] clicks = Array.FindAll(File.ReadAllLines(log), line => line.Contains("SendInput"));
            // Type 0 is a mouse input, and flags 0x2 and 0x4 are left button down and left button
            // up, so exactly one click was sent.
            Assert.Equal(new String[] { "user32: SendInput 2 type 0 flags 0x2 type 0 flags 0x4" }, clicks);
        }

        [Fact]
        public void OnePictureAtATime()
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            Win32.SetCursorPos(screen.Width / 2, screen.Height / 2);
            using (Phone phone = Serve())
            {
                phone.Read();
                phone.Send(ID, MOUSE, 17, 1);
                Assert.Equal("picture", phone.Read());
                // 88 and 104 are the centre of the 176 × 208 picture, with the cursor placed at
                // the centre of the screen.
                Assert.Equal(new Size(176, 208), phone.Picture.Size);
                Assert.Equal(Color.Red.ToArgb(), phone.Picture.GetPixel(88, 104).ToArgb());
                // After a picture, mouse packets send no further picture until READY arrives. The
                // picture that is held back comes with READY.
                phone.Send(ID, MOUSE, 6, 1);
                phone.Send(ID, MOUSE, 17, 1);
                phone.Send(ID, READY, 0);
                Assert.Equal("picture", phone.Read());
                Assert.Equal(Color.Red.ToArgb(), phone.Picture.GetPixel(88, 104).ToArgb());
                phone.Send(ID, MOUSE, 6, 1);
                // No READY has come since the last picture, so the key's dialog is the next
                // message, not a picture.
                phone.Send(ID, KEY, '1');
                Assert.Equal("dialog: Alpha", phone.Read());
                phone.Send(ID, BACK, 0);
                phone.Read();
                phone.Send(ID, READY, 0);
                Assert.Equal("picture", phone.Read());
                // A READY sent before any movement lets the next mouse packet bring a picture at
                // once.
                phone.Send(ID, READY, 0);
                phone.Send(ID, MOUSE, 6, 1);
                Assert.Equal("picture", phone.Read());
            }
        }

        [Fact]
        public void StateIsAskedForAfterSixtyPackets()
        {
            mySettings.ShowDesktop = 0;
            using (Phone phone = Serve())
            {
                phone.Read();
                // These 59 mouse packets and the one at the menu make sixty. The key and BACK in
                // between must not bring the request forward, or it would arrive before Alpha's
                // dialog or the menu.
                for (int i = 0; i < 59; i++)
                {
                    phone.Send(ID, MOUSE, 16, 1);
                }
                phone.Send(ID, KEY, '1');
                Assert.Equal("dialog: Alpha", phone.Read());
                phone.Send(ID, BACK, 0);
                Assert.Equal(MENU, phone.Read());
                phone.Send(ID, MOUSE, 16, 1);
                Assert.Equal("state", phone.Read());
                // After the state request, the next mouse packet does not ask again, so Alpha's
                // dialog follows.
                phone.Send(ID, BACK, 0);
                phone.Send(ID, MOUSE, 16, 1);
                phone.Send(ID, KEY, '1');
                Assert.Equal("dialog: Alpha", phone.Read());
            }
        }

        [DllImport("libc")]
        private static extern int dup(int fd);

        [DllImport("libc")]
        private static extern int dup2(int fd, int fd2);

        [DllImport("libc")]
        private static extern int open(String path, int flags, int mode);

        [DllImport("libc")]
        private static extern int close(int fd);

        [DllImport("libc")]
        private static extern int chmod(String path, int mode);

        /// <summary>
        /// The phone's end of the link. Read gives each message from the program as text.
        /// </summary>
        private class Phone : IDisposable
        {
            /// <summary>
            /// Send and Read both use this one connection's stream.
            /// </summary>
            private TcpClient client = new TcpClient();
            private BinaryReader reader;
            public Bitmap Picture;

            public Phone(int port)
            {
                for (int i = 0; !client.Connected; i++)
                {
                    try
                    {
                        client.Connect(IPAddress.Loopback, port);
                    }
                    catch (SocketException)
                    {
                        // After 51 failed attempts, roughly 5 s, the last SocketException is
                        // passed on.
                        if (i == 50)
                            throw;
                        Thread.Sleep(100);
                    }
                }
                // A missing message fails the test after 10 s instead of hanging it.
                client.ReceiveTimeout = 10000;
                reader = new BinaryReader(client.GetStream());
            }

            public void Send(byte id, byte kind, int value, byte multiplier = 0)
            {
                // Bytes 2 and 3 are always zero. value is cut to one byte, which holds the key
                // characters and mouse values used here.
                client.GetStream().Write(new byte[] { id, kind, 0, 0, (byte)value, multiplier }, 0, 6);
            }

            public String Read()
            {
                switch (reader.ReadByte())
                {
                    case 1:
                        return "dialog: " + utf();
                    case 2:
                        return "text: " + utf() + "|" + utf();
                    case 3:
                        // The picture's length comes first, as a big-endian Int32.
                        Picture = new Bitmap(new MemoryStream(reader.ReadBytes(IPAddress.NetworkToHostOrder(reader.ReadInt32()))));
                        return "picture";
                    case 4:
                        return "state";
                }
                // An unknown kind leaves its payload unread, so later reads would be out of step.
                return "unknown";
            }

            private String utf()
            {
                // The length is two bytes, high byte first. C# evaluates the operands left to
                // right, so bytes 0x01 0x02 give 258.
                return Encoding.UTF8.GetString(reader.ReadBytes(reader.ReadByte() << 8 | reader.ReadByte()));
            }

            public void Dispose()
            {
                client.Close();
            }
        }
    }
}
