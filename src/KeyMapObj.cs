using System;

namespace SyvaRel
{
    /// <summary>
    /// One profile, as application.keyMapToRAM fills it and application.saveKeyMap writes it.
    /// Every field starts empty, so a field that the profile lacks reads as "".
    /// </summary>
    public class KeyMapObj
    {
        public String NAME = "";
        public String EXECUTABLE = "";
        public String CLASSNAME = "";
        public String TITLE = "";
        public String APP_TEXT = "";
        public String HELP_TEXT = "";
        public String NUM0 = "";
        public String NUM1 = "";
        public String NUM2 = "";
        public String NUM3 = "";
        public String NUM4 = "";
        public String NUM5 = "";
        public String NUM6 = "";
        public String NUM7 = "";
        public String NUM8 = "";
        public String NUM9 = "";
        public String NUM_UP = "";
        public String NUM_DOWN = "";
        public String NUM_LEFT = "";
        public String NUM_RIGHT = "";
        public String NUM_FIRE = "";
        public String KEY_STAR = "";
        public String KEY_POUND = "";
        public String KEY_CLEAR = "";
    }
}
