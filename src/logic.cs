using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Windows.Forms;

namespace SyvaRel
{
    /// <summary>
    /// Serves one phone at a time over TCP and routes its 6-byte packets. With no profile active,
    /// a digit key picks a profile from the menu and every other packet goes to the mouse. With a
    /// profile active, every packet goes to the application.
    /// </summary>
    public class logic
    {
        private settings mySettings;
        private application myApplication;
        private input myInput;
        private RemoteController myRemoteController;
        /// <summary>
        /// The profile names in the order of the menu last shown to the phone.
        /// </summary>
        private String[] profiles;
        private bool appLoaded;
        /// <summary>
        /// True once the connected phone has sent its first packet, which gives phoneId.
        /// </summary>
        private bool connected;
        private byte phoneId;

        private const int PACKET_SIZE = 6;
        private const int KIND_KEY = 5;
        private const int PIC_WIDTH = 176;
        private const int PIC_HEIGHT = 208;

        public logic(settings s)
        {
            mySettings = s;
            myApplication = new application(s, this);
            myInput = new input(this, s);
        }

        /// <summary>
        /// Listens at the address and port of the settings and serves each phone in turn. It
        /// never returns.
        /// </summary>
        public void serve()
        {
            TcpListener listener = new TcpListener(IPAddress.Parse(mySettings.Address), mySettings.Port);
            listener.Start();
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                try
                {
                    servePhone(client.GetStream());
                }
                catch (IOException)
                {
                    // The link broke; the phone is gone as if it had closed it.
                }
                client.Close();
                connected = false;
                appLoaded = false;
                myApplication.endExecution();
            }
        }

        private void servePhone(NetworkStream stream)
        {
            byte[] data = new byte[PACKET_SIZE];
            int pick;

            myRemoteController = new RemoteController(stream);
            myApplication.registerRemoteController(myRemoteController);
            showMenu();
            while (readPacket(stream, data))
            {
                if (!connected)
                {
                    phoneId = data[0];
                    connected = true;
                }
                if (appLoaded)
                {
                    ExecuteData executeData = new ExecuteData();
                    executeData.Action = data[1];
                    executeData.Key = ((char)data[4]).ToString();
                    myApplication.execute(data, executeData);
                }
                else
                {
                    pick = data[4] - '0';
                    if (data[1] == KIND_KEY && pick >= 1 && pick <= profiles.Length)
                    {
                        appLoaded = true;
                        myApplication.setActiveApplication(profiles[pick - 1]);
                    }
                    else
                    {
                        myInput.moveMouse(data, mySettings.Acceleration);
                    }
                }
            }
        }

        /// <summary>
        /// Fills data with the next packet. Returns false when the phone has closed the link.
        /// </summary>
        private static bool readPacket(Stream stream, byte[] data)
        {
            int count = 0;
            int read;
            while (count < data.Length)
            {
                read = stream.Read(data, count, data.Length - count);
                if (read == 0)
                    return false;
                count = count + read;
            }
            return true;
        }

        /// <summary>
        /// Shows the profiles, the names of profiles/*.txt in sorted order, one a line as
        /// "1 Name".
        /// </summary>
        private void showMenu()
        {
            String[] files = Directory.GetFiles("profiles", "*.txt");
            String[] lines = new String[files.Length];
            for (int i = 0; i < files.Length; i++)
            {
                files[i] = Path.GetFileNameWithoutExtension(files[i]);
            }
            Array.Sort(files);
            for (int i = 0; i < files.Length; i++)
            {
                lines[i] = (i + 1) + " " + files[i];
            }
            profiles = files;
            myRemoteController.DisplayText("Profiles", String.Join("\r\n", lines));
        }

        /// <summary>
        /// Leaves the active profile and shows the menu again.
        /// </summary>
        public void unLoad()
        {
            appLoaded = false;
            showMenu();
        }

        public bool isConnected(byte[] data)
        {
            return connected && data[0] == phoneId;
        }

        /// <summary>
        /// Asks the phone for its state. It answers with a packet of kind 3.
        /// </summary>
        public void force()
        {
            myRemoteController.Send(RemoteController.MESSAGE_STATE);
        }

        /// <summary>
        /// Sends the part of the screen around (x, y), moved where needed to stay on the screen.
        /// </summary>
        public void sendDesktopToPhone(int x, int y)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            int left = Math.Max(screen.Left, Math.Min(x - PIC_WIDTH / 2, screen.Right - PIC_WIDTH));
            int top = Math.Max(screen.Top, Math.Min(y - PIC_HEIGHT / 2, screen.Bottom - PIC_HEIGHT));
            Bitmap picture = new Bitmap(PIC_WIDTH, PIC_HEIGHT);
            Graphics g = Graphics.FromImage(picture);
            g.CopyFromScreen(left, top, 0, 0, picture.Size);
            g.Dispose();
            sendPicture(picture);
        }

        /// <summary>
        /// Sends the whole screen, scaled to the phone's picture, with a mark where (x, y) is.
        /// </summary>
        public void sendDesktopFullToPhone(int x, int y)
        {
            Rectangle screen = Screen.PrimaryScreen.Bounds;
            Bitmap desktop = new Bitmap(screen.Width, screen.Height);
            Graphics g = Graphics.FromImage(desktop);
            g.CopyFromScreen(screen.Left, screen.Top, 0, 0, screen.Size);
            g.Dispose();
            Bitmap picture = new Bitmap(PIC_WIDTH, PIC_HEIGHT);
            g = Graphics.FromImage(picture);
            g.DrawImage(desktop, 0, 0, PIC_WIDTH, PIC_HEIGHT);
            g.FillRectangle(Brushes.Red, (x - screen.Left) * PIC_WIDTH / screen.Width - 1, (y - screen.Top) * PIC_HEIGHT / screen.Height - 1, 3, 3);
            g.Dispose();
            desktop.Dispose();
            sendPicture(picture);
        }

        /// <summary>
        /// Sends picture as a PNG after its length, and disposes of it.
        /// </summary>
        private void sendPicture(Bitmap picture)
        {
            MemoryStream png = new MemoryStream();
            picture.Save(png, ImageFormat.Png);
            picture.Dispose();
            myRemoteController.Send(RemoteController.MESSAGE_PICTURE, BitConverter.GetBytes(IPAddress.HostToNetworkOrder((int)png.Length)), png.ToArray());
        }

        /// <summary>
        /// Starts fileName with parameters. An empty name starts nothing, and a program that
        /// cannot be started is reported.
        /// </summary>
        public void executeExecutable(String fileName, String parameters)
        {
            if (fileName.Length == 0)
                return;
            try
            {
                Process.Start(fileName, parameters);
            }
            catch (System.Exception startException)
            {
                MessageBox.Show("Could not start " + fileName + ": " + startException.Message, application.APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
