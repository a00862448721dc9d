using System;

namespace SyvaRel
{
    /// <summary>
    /// The start. It shows no window: the logic serves phones until the program is ended.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main()
        {
            settings mySettings = new settings();
            logic myLogic = new logic(mySettings);
            myLogic.serve();
        }
    }
}
