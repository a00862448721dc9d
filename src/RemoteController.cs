using System;
using System.IO;
using System.Text;

namespace SyvaRel
{
    /// <summary>
    /// The phone's side of the link, as the program writes to it. Every message is one byte, one
    /// of the MESSAGE_ codes, then its body. Strings go as Java's DataOutputStream.writeUTF
    /// writes them and numbers big-endian. The key names are those that profiles use.
    /// </summary>
    public class RemoteController
    {
        public const String ARROW_UP = "Up";
        public const String ARROW_DOWN = "Down";
        public const String ARROW_LEFT = "Left";
        public const String ARROW_RIGHT = "Right";
        public const String PAGE_UP = "Page Up";
        public const String PAGE_DOWN = "Page Down";
        public const String HOME = "Home";
        public const String END = "End";
        public const String INSERT = "Insert";
        public const String DEL = "Delete";
        public const String TAB = "Tab";
        public const String BACKSPACE = "Backspace";
        public const String PRINT_SCREEN = "Print Screen";
        public const String SPACE = "Space";
        public const String ENTER = "Enter";
        public const String ESCAPE = "Escape";
        public const String F1 = "F1";
        public const String F2 = "F2";
        public const String F3 = "F3";
        public const String F4 = "F4";
        public const String F5 = "F5";
        public const String F6 = "F6";
        public const String F7 = "F7";
        public const String F8 = "F8";
        public const String F9 = "F9";
        public const String F10 = "F10";
        public const String F11 = "F11";
        public const String F12 = "F12";
        public const String LEFT_PAREN = "(";
        public const String RIGHT_PAREN = ")";
        public const String PLUS = "+";

        public const byte MESSAGE_DIALOG = 1;
        public const byte MESSAGE_TEXT = 2;
        public const byte MESSAGE_PICTURE = 3;
        public const byte MESSAGE_STATE = 4;

        private Stream myStream;

        public RemoteController(Stream stream)
        {
            myStream = stream;
        }

        public void DisplayDialog(String text)
        {
            Send(MESSAGE_DIALOG, utf(text));
        }

        public void DisplayText(String title, String text)
        {
            Send(MESSAGE_TEXT, utf(title), utf(text));
        }

        /// <summary>
        /// Writes one message: its code, then the parts of its body in order, in a single write.
        /// </summary>
        public void Send(byte message, params byte[][] body)
        {
            MemoryStream packet = new MemoryStream();
            packet.WriteByte(message);
            foreach (byte[] part in body)
            {
                packet.Write(part, 0, part.Length);
            }
            myStream.Write(packet.GetBuffer(), 0, (int)packet.Length);
        }

        /// <summary>
        /// The UTF-8 length as two big-endian bytes, then the UTF-8 bytes.
        /// </summary>
        private static byte[] utf(String text)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(text);
            byte[] result = new byte[bytes.Length + 2];
            result[0] = (byte)(bytes.Length >> 8);
            result[1] = (byte)bytes.Length;
            bytes.CopyTo(result, 2);
            return result;
        }
    }
}
