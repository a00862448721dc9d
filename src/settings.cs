using System;
using System.Configuration;

namespace SyvaRel
{
    /// <summary>
    /// The program's settings, read from the appSettings of its App.config.
    /// </summary>
    public class settings
    {
        /// <summary>
        /// 1 sends pictures of the desktop to the phone, any other value sends none.
        /// </summary>
        public int ShowDesktop;
        /// <summary>
        /// The acceleration level that mouse steps are scaled by; 0 leaves them unchanged.
        /// </summary>
        public int Acceleration;
        /// <summary>
        /// Where the program listens for the phone's link.
        /// </summary>
        public String Address;
        public int Port;

        public settings()
        {
            ShowDesktop = Int32.Parse(ConfigurationManager.AppSettings["ShowDesktop"]);
            Acceleration = Int32.Parse(ConfigurationManager.AppSettings["Acceleration"]);
            Address = ConfigurationManager.AppSettings["Address"];
            Port = Int32.Parse(ConfigurationManager.AppSettings["Port"]);
        }
    }
}
