using System;

namespace SyvaRel
{
    /// <summary>
    /// One phone packet as application.execute takes it: Action is the packet kind, one of
    /// application's ACTION_ codes, and Key the key character as a one-character string.
    /// </summary>
    public class ExecuteData
    {
        public int Action;
        public String Key;
    }
}
