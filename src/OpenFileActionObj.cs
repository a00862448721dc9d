using System;

namespace SyvaRel
{
    /// <summary>
    /// An open-file action, as application.openFileActionToRam reads it and
    /// application.openFileActionSave writes it.
    /// </summary>
    public class OpenFileActionObj
    {
        public String NAME = "";
        public String PATH = "";
        public String PARAMETERS = "";
    }
}
