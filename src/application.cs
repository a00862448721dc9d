using System;
using System.Runtime.InteropServices;
using System.IO;
using System.Windows.Forms;

namespace SyvaRel
{
    /// <summary>
    /// Handles remote-control input for the active profile. A profile is a text file under
    /// "profiles/" that maps each phone key to a keystroke string. Input is routed by a small state
    /// machine: no profile, main (keys are forwarded), or help (the help text is shown).
    /// </summary>
    public class application
    {
        /// <summary>
        /// Holds one of the STATE_ values. It starts at STATE_NO_APP, and execute ignores all input
        /// until setActiveApplication moves it to STATE_MAIN.
        /// </summary>
        private int state;
        private const int STATE_NO_APP = 0;
        private const int STATE_MAIN = 1;
        private const int STATE_HELP = 2;

        /// <summary>
        /// Action codes compared against ExecuteData.Action. The values have to match the codes the
        /// remote side produces.
        /// </summary>
        private const int ACTION_DISCONNECT = 3;
        private const int ACTION_FIRE = 4;
        private const int ACTION_KEY = 5;

        internal const String APP_NAME = "Bluetooth Remote Control";
        /// <summary>
        /// A key mapped to this exact text sends nothing. generateSendKeyString returns false for
        /// it.
        /// </summary>
        private const String NONE_METOD = "<None>";
       
        private logic myLogic;
        private settings mySettings;
        /// <summary>
        /// Holds the profile that is currently loaded. keyMapToRAM fills it in place, so a field
        /// missing from the profile file keeps its earlier value.
        /// </summary>
        private KeyMapObj keyMapData;
        private RemoteController myRemoteController;

        [DllImport("user32.dll")]
        static extern short VkKeyScan(char ch);

        [DllImport("user32.dll")]
        static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        [DllImport("user32.dll", SetLastError = true)]
        static extern int FindWindow(string _ClassName, string _WindowName);
        [DllImport("User32.dll")]
        public static extern Int32 SetForegroundWindow(int hWnd);

        private String keyMapName;

        /// <summary>
        /// The caller must call registerRemoteController before setActiveApplication, because
        /// setActiveApplication uses the controller to show the application text.
        /// </summary>
        public application(settings mySettings, logic inLogic)
        {
            this.keyMapData = new KeyMapObj();
            this.mySettings = mySettings;
            this.myLogic = inLogic;
            this.state = STATE_NO_APP;
        }

        public void registerRemoteController(RemoteController remote)
        {
            myRemoteController = remote;
        }

        /// <summary>
        /// The first argument is not used by either handler. With no profile active (STATE_NO_APP),
        /// input is dropped without effect.
        /// </summary>
        public void execute(byte[] data,ExecuteData executeData)
        {

            switch (state)
            {
                case STATE_MAIN:
                    executeMain(data, executeData);
                    break;
                case STATE_HELP:
                    executeHelp(data, executeData);
                    break;
            }
        }

        /// <summary>
        /// Only resets the state. The loaded key map stays in memory until the next
        /// setActiveApplication.
        /// </summary>
        public void endExecution()
        {
            state = STATE_NO_APP;
        }

        /// <summary>
        /// Loads profile s, starts its program if one is set, then shows the profile's application
        /// text. The state is set to main before loading, so a failed load still leaves main active
        /// with whatever data keyMapData held.
        /// </summary>
        public void setActiveApplication(String s)
        {
            state = STATE_MAIN;
            keyMapToRAM(s, this.keyMapData, "",true);
            if (keyMapData.EXECUTABLE.Length > 0)
            {
                int startPos;
                String fileName = keyMapData.EXECUTABLE;
                // The token "%ProgramFolder%" is 15 characters long, so the skip of 15 lands just
                // past it. For example, "%ProgramFolder%\App\app.exe" becomes the Program Files
                // path followed by "\App\app.exe". The remainder is appended directly, so it must
                // start with a backslash.
                startPos = keyMapData.EXECUTABLE.IndexOf("%ProgramFolder%", 0, keyMapData.EXECUTABLE.Length);
                if (startPos != -1)
                {
                    startPos = startPos + 15;
                    fileName = keyMapData.EXECUTABLE.Substring(startPos, keyMapData.EXECUTABLE.Length - startPos);
                    fileName = System.Environment.GetFolderPath(System.Environment.SpecialFolder.ProgramFiles) + fileName;
                }

                // Without the token, the path is passed as the profile gives it.
                myLogic.executeExecutable(fileName, "");
            }

            // Stored for the title of the help display opened by '*'.
            this.keyMapName = s;
            this.myRemoteController.DisplayDialog(keyMapData.APP_TEXT);
        }

        /// <summary>
        /// Main state. Disconnect unloads the logic and returns to no-profile. Fire sends the FIRE
        /// mapping. A '*' key switches to help instead of being forwarded, so every other key goes
        /// through sendKeyToApp.
        /// </summary>
        private void executeMain(byte[] data, ExecuteData executeData)
        {
            switch (executeData.Action)
            {
                case ACTION_DISCONNECT:
                    {
                        myLogic.unLoad();
                        state=STATE_NO_APP;
                        break;
                    }
                case ACTION_FIRE:
                    {
                        String retur="";
                        bool ok;
                        // retur must start empty, because generateSendKeyString appends to it.
                        ok=this.generateSendKeyString(this.keyMapData.NUM_FIRE,ref retur);
                        if(ok)
                        {
                            SendKeys.SendWait(retur);
                        }
                        break;
                    }
                case ACTION_KEY:
                    {
                        if (executeData.Key == "*")
                        {
                            // The help text is shown before the state changes. While in help, key
                            // presses are not forwarded.
                            this.myRemoteController.DisplayText(keyMapName, keyMapData.HELP_TEXT);
                            state= STATE_HELP;
                        }
                        else
                        {
                            this.sendKeyToApp(executeData);
                        }
                        break;
                    }
            }

        }

        

        /// <summary>
        /// Help state. Only disconnect is handled here, and it returns to the main view rather than
        /// unloading the profile. All other input is ignored until then.
        /// </summary>
        private void executeHelp(byte[] data, ExecuteData executeData)
        {
            switch(executeData.Action)
            {
                case(ACTION_DISCONNECT):
                {
                    this.myRemoteController.DisplayDialog(this.keyMapData.APP_TEXT);
                    state = STATE_MAIN;
                    break;
                }
                      
            }
        }

        /// <summary>
        /// True only if the profile names an executable and Interaction.AppActivateProcessName
        /// reports success for that name.
        /// </summary>
        private Boolean isAppRunning()
        {
            if (keyMapData.EXECUTABLE.Length > 0)
            {
                if (Interaction.AppActivateProcessName(keyMapData.EXECUTABLE))
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Maps a phone key code to its profile field and sends the resulting keystrokes to the
        /// foreground window. SendWait blocks until the keys are processed. Codes not listed here
        /// are ignored.
        /// </summary>
        private void sendKeyToApp(ExecuteData executeData)
        {
            String retur="";
            bool ok;

            switch (executeData.Key)
            {
                case("0"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM0,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("1"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM1,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("2"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM2,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("3"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM3,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("4"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM4,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("5"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM5,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("6"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM6,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("7"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM7,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("8"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM8,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("9"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM9,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("*"):
                    ok=this.generateSendKeyString(this.keyMapData.KEY_STAR,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("#"):
                    ok=this.generateSendKeyString(this.keyMapData.KEY_POUND,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("c"):
                    ok=this.generateSendKeyString(this.keyMapData.KEY_CLEAR,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case(">"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM_RIGHT,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("<"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM_LEFT,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("^"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM_UP,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("v"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM_DOWN,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;
                case("f"):
                    ok=this.generateSendKeyString(this.keyMapData.NUM_FIRE,ref retur);
                    if(ok)
                    { SendKeys.SendWait(retur);}
                    break;             
            }

        }

        /// <summary>
        /// Turns a profile value such as "Ctrl + Shift + S" into SendKeys syntax. That example
        /// becomes "^(+(s))": the skip after Ctrl is 7 (4 for the word plus 3 for " + "), which
        /// leaves "Shift + S". The skip after Shift is 8, which leaves "S". The key is then
        /// lowercased and one ")" is added per modifier. Each modifier found re-cuts the text from
        /// its own position, so the key must follow the last modifier, and the modifiers are
        /// expected in the order Ctrl, Shift, Alt with " + " separators. The result is appended to
        /// returnText.
        /// </summary>
        private Boolean generateSendKeyString(String text, ref String returnText)
        {
            int test;
            String inText= text;
            Boolean ctrl = false;
            Boolean shift = false;
            Boolean alt = false;
            Boolean keysToSend;

            // A "<None>" value returns false and leaves returnText unchanged, so the caller sends
            // nothing.
            if (!text.Equals(NONE_METOD))
            {
                test = text.IndexOf("Ctrl",0,text.Length);
                if(test != -1)
                {
                    test = test + 7;
                    inText = text.Substring(test,text.Length-test);
                    returnText = returnText + "^(";
                    ctrl = true;
                }
                test = text.IndexOf("Shift", 0, text.Length);
                if (test != -1)
                {
                    test = test + 8;
                    inText = text.Substring(test, text.Length - test);
                    returnText = returnText + "+(";
                    shift = true;
                }
                test = text.IndexOf("Alt", 0, text.Length);
                if (test != -1)
                {
                    test = test + 6;
                    inText = text.Substring(test, text.Length - test);
                    returnText = returnText + "%(";
                    alt = true;
                }

                inText = inText.Trim();
                inText = this.keyToValidSendData(inText);
                returnText = returnText + inText;
                if (ctrl)
                { returnText = returnText + ")"; }
                if (shift)
                { returnText = returnText + ")"; }
                if (alt)
                { returnText = returnText + ")"; }
                returnText.Trim();
                keysToSend = true;
            }
            else
            {
                keysToSend = false;
            }
            return keysToSend;
        }

        /// <summary>
        /// Converts a key name from the profile into a SendKeys token. A name with no entry here is
        /// passed through in lower case. The lowercasing matters because an upper-case letter in
        /// SendKeys is sent with Shift held.
        /// </summary>
        private String keyToValidSendData(String key)
        {
            String result="";
            switch (key)
            {
                case (RemoteController.ARROW_UP):
                    result = "{UP}";
                    break;
                case (RemoteController.ARROW_DOWN):
                    result = "{DOWN}";
                    break;
                case (RemoteController.ARROW_LEFT):
                    result = "{LEFT}";
                    break;
                case (RemoteController.ARROW_RIGHT):
                    result = "{RIGHT}";
                    break;
                case (RemoteController.PAGE_UP):
                    result = "{PGUP}";
                    break;
                case (RemoteController.PAGE_DOWN):
                    result = "{PGDN}";
                    break;
                case (RemoteController.HOME):
                    result = "{HOME}";
                    break;
                case (RemoteController.END):
                    result = "{END}";
                    break;
                case (RemoteController.INSERT):
                    result = "{INSERT}";
                    break;
                case (RemoteController.DEL):
                    result = "{DELETE}";
                    break;
                case (RemoteController.TAB):
                    result = "{TAB}";
                    break;
                case (RemoteController.BACKSPACE):
                    result = "{BACKSPACE}";
                    break;
                case (RemoteController.PRINT_SCREEN):
                    result = "{PRTSC}";
                    break;
                case (RemoteController.SPACE):
                    // SendKeys sends a space character as itself, so it needs no braces.
                    result = " ";
                    break;
                case (RemoteController.ENTER):
                    result = "{ENTER}";
                    break;
                case (RemoteController.ESCAPE):
                    result = "{ESC}";
                    break;
                case (RemoteController.F1):
                    result = "{F1}";
                    break;
                case (RemoteController.F2):
                    result = "{F2}";
                    break;
                case (RemoteController.F3):
                    result = "{F3}";
                    break;
                case (RemoteController.F4):
                    result = "{F4}";
                    break;
                case (RemoteController.F5):
                    result = "{F5}";
                    break;
                case (RemoteController.F6):
                    result = "{F6}";
                    break;
                case (RemoteController.F7):
                    result = "{F7}";
                    break;
                case (RemoteController.F8):
                    result = "{F8}";
                    break;
                case (RemoteController.F9):
                    result = "{F9}";
                    break;
                case (RemoteController.F10):
                    result = "{F10}";
                    break;
                case (RemoteController.F11):
                    result = "{F11}";
                    break;
                case (RemoteController.F12):
                    result = "{F12}";
                    break;
                case (RemoteController.LEFT_PAREN):
                    result = "{(}";
                    break;
                case (RemoteController.RIGHT_PAREN):
                    result = "{)}";
                    break;
                case (RemoteController.PLUS):
                    // In SendKeys a bare "+" means Shift, so the braces are needed to send the
                    // literal character.
                    result = "{+}";
                    break;
                default:
                    result = key;
                    result = result.ToLower();
                    break;

            }

            return result;
        }

        /// <summary>
        /// Rewrites a profile. The template lines come either from the existing file (inFile) or
        /// from mapValue, which must be "\r\n"-separated. Each recognised key line is replaced with
        /// the value from obj. Comment lines ("#") and lines starting with "[" are kept as they
        /// are, and any other line is dropped. The result is written to
        /// "profiles/&lt;obj.NAME&gt;.txt". When inFile is set, the old file is deleted first, so a
        /// changed NAME renames the profile.
        /// </summary>
        public static void saveKeyMap(String oldFileName, KeyMapObj obj, String mapValue, Boolean inFile)
        {
            String fileName = "";
            FileStream stream = null;
            StreamReader reader=null;
            String textToWrite="";
            String inText="";
            String newText="";
            int test;
            Boolean keepLine;
            
            try
            {	
                if (inFile)
                {
                    // Paths are relative to the current working directory.
                    fileName = "profiles/" + oldFileName + ".txt";
                    if (File.Exists(fileName))
                    {
                        stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    }
                    else
                    {
                        MessageBox.Show("Could not open the KeyMap " + oldFileName + "!", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    reader = new StreamReader(stream);
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    // A null result means end of input, whether it comes from ReadLine here or
                    // from readNextLine below.
                    inText = reader.ReadLine();
                }
                else
                {
                    readNextLine(ref inText, ref mapValue);
                }

                // Every key test searches anywhere in the line, not just at its start, and a later
                // match overwrites newText. A line containing several patterns is therefore
                // rewritten by the last one tested. The order of these checks is part of the
                // behaviour.
                while (inText != null)
                {
                    newText = inText;
                    keepLine = false;
                    test = inText.IndexOf("EXECUTABLE=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "EXECUTABLE=" + obj.EXECUTABLE;
                        keepLine = true;
                    }
                    test = inText.IndexOf("CLASSNAME=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "CLASSNAME=" + obj.CLASSNAME;
                        keepLine = true;
                    }
                    // TEXT and HELP are multi-line blocks ending at a line containing "[End]". The
                    // old block lines are consumed and discarded, and a single block with obj's
                    // text is written in their place. An input that ends before any "[End]" leaves
                    // inText null, and the following IndexOf then throws, which is reported by the
                    // catch below.
                    test = inText.IndexOf("TEXT=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "TEXT=" + obj.APP_TEXT;
                        Boolean run = true;
                        while (run)
                        {
                            if (inFile)
                            {
                                inText = reader.ReadLine();
                            }
                            else
                            {
                                readNextLine(ref inText, ref mapValue);
                            }
                            test = inText.IndexOf("[End]", 0, inText.Length);
                            if (test != -1)
                            {
                                // The "[End]" marker goes out inside newText, with a blank line
                                // after it. The "[End]" line itself stays in inText and is matched
                                // against the remaining keys.
                                newText = newText + "\r\n[End]\r\n";
                                run = false;
                            }
                        }
                        keepLine = true;
                    }
                    test = inText.IndexOf("HELP=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "HELP=" + obj.HELP_TEXT;
                        Boolean run = true;
                        while (run)
                        {
                            if (inFile)
                            {
                                inText = reader.ReadLine();
                            }
                            else
                            {
                                readNextLine(ref inText, ref mapValue);
                            }
                            test = inText.IndexOf("[End]", 0, inText.Length);
                            if (test != -1)
                            {
                                newText = newText + "\r\n[End]\r\n";
                                run = false;
                            }
                        }
                        keepLine = true;
                    }

                    test = inText.IndexOf("TITLE=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "TITLE=" + obj.TITLE;
                        keepLine = true;
                    }

                    
                    
                    test = inText.IndexOf("RIGHT=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "RIGHT=" + obj.NUM_RIGHT;
                        keepLine = true;
                    }
                    test = inText.IndexOf("LEFT=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "LEFT=" + obj.NUM_LEFT;
                        keepLine = true;
                    }
                    test = inText.IndexOf("UP=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "UP=" + obj.NUM_UP;
                        keepLine = true;
                    }
                    test = inText.IndexOf("DOWN=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "DOWN=" + obj.NUM_DOWN;
                        keepLine = true;
                    }
                    test = inText.IndexOf("FIRE=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "FIRE=" + obj.NUM_FIRE;
                        keepLine = true;
                    }
                    test = inText.IndexOf("0=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "0="+obj.NUM0;
                        keepLine = true;
                    }
                    test = inText.IndexOf("1=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "1=" + obj.NUM1;
                        keepLine = true;
                    }
                    test = inText.IndexOf("2=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "2=" + obj.NUM2;
                        keepLine = true;
                    }
                    test = inText.IndexOf("3=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "3=" + obj.NUM3;
                        keepLine = true;
                    }
                    test = inText.IndexOf("4=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "4=" + obj.NUM4;
                        keepLine = true;
                    }
                    test = inText.IndexOf("5=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "5=" + obj.NUM5;
                        keepLine = true;
                    }
                    test = inText.IndexOf("6=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "6=" + obj.NUM6;
                        keepLine = true;
                    }
                    test = inText.IndexOf("7=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "7=" + obj.NUM7;
                        keepLine = true;
                    }
                    test = inText.IndexOf("8=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "8=" + obj.NUM8;
                        keepLine = true;
                    }
                    test = inText.IndexOf("9=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "9=" + obj.NUM9;
                        keepLine = true;
                    }
                    test = inText.IndexOf("STAR=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "STAR=" + obj.KEY_STAR;
                        keepLine = true;
                    }
                    test = inText.IndexOf("HASH=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "HASH=" + obj.KEY_POUND;
                        keepLine = true;
                    }
                    test = inText.IndexOf("CLEAR=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "CLEAR=" + obj.KEY_CLEAR;
                        keepLine = true;
                    }

                    // Only lines that matched no key reach this check. Comments and section lines
                    // are kept unchanged, and every other unmatched line is left out of the
                    // output.
                    if (!keepLine)
                    {
                        if (inText.StartsWith("#"))
                        {
                            keepLine = true;
                        }
                        if (inText.StartsWith("["))
                        {
                            keepLine = true;
                        }
                        if (inText.StartsWith("[End]"))
                        {
                            // An unmatched "[End]" line gets a blank line after it, the same
                            // spacing used for the rewritten blocks.
                            newText = newText + "\r\n";
                        }
                    }

                    if (keepLine)
                    {
                        textToWrite = textToWrite + newText + "\r\n";  
                    }
                    
                    if (inFile)
                    {
                        inText = reader.ReadLine();
                    }
                    else
                    {
                        readNextLine(ref inText, ref mapValue);
                    }
                }

                // The source file is closed before deletion because it is still open for reading.
                // It is deleted before the new file is created, so a failure between the two steps
                // leaves no profile on disk.
                if (inFile)
                {
                    reader.Close();
                    stream.Close();
                    File.Delete(fileName);
                }

                fileName = "profiles/" + obj.NAME + ".txt";
                // File.Create truncates any existing file with this name.
                stream = File.Create(fileName);

                StreamWriter streamwriter = new StreamWriter(stream);
                streamwriter.Flush();
                streamwriter.BaseStream.Seek(0, SeekOrigin.Begin);
                // The output always starts with an empty line. The text that follows already ends
                // in "\r\n", and WriteLine adds one more.
                streamwriter.WriteLine();
                streamwriter.WriteLine(textToWrite);
                streamwriter.Flush();
                streamwriter.Close();
                stream.Close();

			}
			catch (System.Exception saveException)
			{
                // The file is closed here too, so a failed rewrite leaves no file open.
                if (stream != null)
                {
                    stream.Close();
                }
                MessageBox.Show("Could not save key map: "+saveException.ToString(), APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
			}
        }

        /// <summary>
        /// Fills obj from a profile, either the file "profiles/&lt;keyMapName&gt;.txt" or
        /// mapPayload when isInFile is false. Blank lines and lines starting with "#" are skipped.
        /// Values are cut at a fixed offset equal to the key's length, for example 11 for
        /// "EXECUTABLE=", so a key must begin its line even though the match is searched anywhere
        /// in the line. Fields without a line are left as they were in obj.
        /// </summary>
        public static void keyMapToRAM(String keyMapName, KeyMapObj obj, String mapPayload, Boolean isInFile)
        {
            String fileName="";
            String inText = "";
            int startPos;
            FileStream stream=null;

            try
            {
                // Get keymap settings from given file
                StreamReader reader=null;
                if (isInFile)
                {
                    fileName = "profiles/" + keyMapName + ".txt";
                    if (File.Exists(fileName))
                    {
                        stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    }
                    else
                    {
                        MessageBox.Show("Could not open the KeyMap " + keyMapName + "!", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }
                    reader = new StreamReader(stream);
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    inText = reader.ReadLine();
                }
                else
                {
                    readNextLine(ref inText, ref mapPayload);
                }

                // NAME comes from the argument, not from the file contents.
                obj.NAME = keyMapName;
                while (inText != null)
                {
                    if ((!inText.StartsWith("#")) && (inText.Length > 0))
                    {
                        startPos = inText.IndexOf("EXECUTABLE=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.EXECUTABLE = inText.Substring(11, inText.Length - 11);
                            obj.EXECUTABLE = obj.EXECUTABLE.Trim();
                        }

                        startPos = inText.IndexOf("CLASSNAME=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.CLASSNAME = inText.Substring(10, inText.Length - 10);
                            obj.CLASSNAME = obj.CLASSNAME.Trim();
                        }

                        startPos = inText.IndexOf("TITLE=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.TITLE = inText.Substring(6, inText.Length - 6);
                            obj.TITLE = obj.TITLE.Trim();
                        }

                        // The text after "TEXT=" is the first line of the block. Further lines are
                        // joined with "\r\n" until a line contains "[End]". The "[End]" line is
                        // not added to the text, but it stays in inText for the key checks below.
                        startPos = inText.IndexOf("TEXT=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.APP_TEXT = inText.Substring(5, inText.Length - 5);
                            if (isInFile)
                            {
                                inText = reader.ReadLine();
                            }
                            else
                            {
                                readNextLine(ref inText, ref mapPayload);
                            }
                            startPos = inText.IndexOf("[End]", 0, inText.Length);
                            // If the input ends before "[End]", inText becomes null and IndexOf
                            // throws. The error is then shown by the catch below and obj is left
                            // partly filled.
                            while (startPos == -1)
                            {
                                obj.APP_TEXT = obj.APP_TEXT + "\r\n" + inText;
                                if (isInFile)
                                {
                                    inText = reader.ReadLine();
                                }
                                else
                                {
                                    readNextLine(ref inText, ref mapPayload);
                                }
                                startPos = inText.IndexOf("[End]", 0, inText.Length);
                            }
                        }

                        startPos = inText.IndexOf("HELP=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.HELP_TEXT = inText.Substring(5, inText.Length - 5);
                            if (isInFile)
                            {
                                inText = reader.ReadLine();
                            }
                            else
                            {
                                readNextLine(ref inText, ref mapPayload);
                            }
                            startPos = inText.IndexOf("[End]", 0, inText.Length);
                            while (startPos == -1)
                            {
                                obj.HELP_TEXT = obj.HELP_TEXT + "\r\n" + inText;
                                if (isInFile)
                                {
                                    inText = reader.ReadLine();
                                }
                                else
                                {
                                    readNextLine(ref inText, ref mapPayload);
                                }
                                startPos = inText.IndexOf("[End]", 0, inText.Length);
                            }
                        }

                        startPos = inText.IndexOf("RIGHT=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM_RIGHT = inText.Substring(6, inText.Length - 6);
                            obj.NUM_RIGHT = obj.NUM_RIGHT.Trim();
                        }

                        startPos = inText.IndexOf("LEFT=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM_LEFT = inText.Substring(5, inText.Length - 5);
                            obj.NUM_LEFT = obj.NUM_LEFT.Trim();
                        }

                        // "UP=" is checked after the earlier keys on the same line. Because the
                        // value is cut at a fixed 3 characters, a line matched by a longer key and
                        // also containing "UP=" overwrites NUM_UP with a shifted value.
                        startPos = inText.IndexOf("UP=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM_UP = inText.Substring(3, inText.Length - 3);
                            obj.NUM_UP = obj.NUM_UP.Trim();
                        }

                        startPos = inText.IndexOf("DOWN=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM_DOWN = inText.Substring(5, inText.Length - 5);
                            obj.NUM_DOWN = obj.NUM_DOWN.Trim();
                        }

                        startPos = inText.IndexOf("FIRE=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM_FIRE = inText.Substring(5, inText.Length - 5);
                            obj.NUM_FIRE = obj.NUM_FIRE.Trim();
                        }

                        // Digit keys are two characters long ("0=" to "9="), so any line whose
                        // value contains, for example, "5=" also sets NUM5 from that line's text,
                        // starting at offset 2.
                        startPos = inText.IndexOf("0=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM0 = inText.Substring(2, inText.Length - 2);
                            obj.NUM0 = obj.NUM0.Trim();
                        }

                        startPos = inText.IndexOf("1=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM1 = inText.Substring(2, inText.Length - 2);
                            obj.NUM1 = obj.NUM1.Trim();
                        }

                        startPos = inText.IndexOf("2=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM2 = inText.Substring(2, inText.Length - 2);
                            obj.NUM2 = obj.NUM2.Trim();
                        }

                        startPos = inText.IndexOf("3=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM3 = inText.Substring(2, inText.Length - 2);
                            obj.NUM3 = obj.NUM3.Trim();
                        }

                        startPos = inText.IndexOf("4=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM4 = inText.Substring(2, inText.Length - 2);
                            obj.NUM4 = obj.NUM4.Trim();
                        }

                        startPos = inText.IndexOf("5=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM5 = inText.Substring(2, inText.Length - 2);
                            obj.NUM5 = obj.NUM5.Trim();
                        }

                        startPos = inText.IndexOf("6=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM6 = inText.Substring(2, inText.Length - 2);
                            obj.NUM6 = obj.NUM6.Trim();
                        }

                        startPos = inText.IndexOf("7=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM7 = inText.Substring(2, inText.Length - 2);
                            obj.NUM7 = obj.NUM7.Trim();
                        }

                        startPos = inText.IndexOf("8=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM8 = inText.Substring(2, inText.Length - 2);
                            obj.NUM8 = obj.NUM8.Trim();
                        }

                        startPos = inText.IndexOf("9=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NUM9 = inText.Substring(2, inText.Length - 2);
                            obj.NUM9 = obj.NUM9.Trim();
                        }

                        startPos = inText.IndexOf("STAR=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.KEY_STAR = inText.Substring(5, inText.Length - 5);
                            obj.KEY_STAR = obj.KEY_STAR.Trim();
                        }

                        startPos = inText.IndexOf("HASH=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.KEY_POUND = inText.Substring(5, inText.Length - 5);
                            obj.KEY_POUND = obj.KEY_POUND.Trim();
                        }

                        startPos = inText.IndexOf("CLEAR=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.KEY_CLEAR = inText.Substring(6, inText.Length - 6);
                            obj.KEY_CLEAR = obj.KEY_CLEAR.Trim();
                        }
                    }

                    if (isInFile)
                    {
                        inText = reader.ReadLine();
                    }
                    else
                    {
                        readNextLine(ref inText, ref mapPayload);
                    }
                }

                // When reading from a payload there is no stream to close.
                if (isInFile)
                {
                    reader.Close();
                    stream.Close();
                }
			}
			catch (System.Exception readException)
			{
                // The file is closed here too, so a profile that fails to load is not left open.
                if (stream != null)
                {
                    stream.Close();
                }
                MessageBox.Show("Error reading " + fileName + ": " + readException.ToString(), APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Console.WriteLine(readException.Message);
			}
        }

        /// <summary>
        /// Same rewrite scheme as saveKeyMap, for an open-file action with NAME, PATH and
        /// PARAMETERS lines. Unlike saveKeyMap, every line is kept, and lines that are not
        /// recognised are written unchanged. The output goes to "profiles/&lt;obj.NAME&gt;.txt",
        /// and when inFile is set the old file is deleted first.
        /// </summary>
        public static void openFileActionSave(String name, OpenFileActionObj obj, String payload, Boolean inFile)
        {
            String fileName = "";
            FileStream stream = null;
            StreamReader reader = null;

            String textToWrite = "";
            String inText = "";
            String newText = "";
            int test;

            try
            {
               
                if (inFile)
                {
                    fileName = "profiles/" + name + ".txt";
                    if (File.Exists(fileName))
                    {
                        stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                    }
                    else
                    {
                        MessageBox.Show("Could not open the File action!", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                        return;
                    }

                    reader = new StreamReader(stream);
                    reader.BaseStream.Seek(0, SeekOrigin.Begin);
                    inText = reader.ReadLine();
                }
                else
                {
                    // payload is passed by reference and consumed line by line here. Only the
                    // local copy changes; the caller's string does not.
                    readNextLine(ref inText, ref payload);
                }

                while (inText != null)
                {
                    newText = inText;
                    
                    // The tests search anywhere in the line, and the last match wins. A line such
                    // as "PARAMETERS=..." does not contain "NAME=" or "PATH=", so the three keys
                    // do not collide on lines made of key and value alone.
                    test = inText.IndexOf("NAME=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "NAME=" + obj.NAME;
                    }
                    test = inText.IndexOf("PATH=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "PATH=" + obj.PATH;
                    }
                    test = inText.IndexOf("PARAMETERS=", 0, inText.Length);
                    if (test != -1)
                    {
                        newText = "PARAMETERS=" + obj.PARAMETERS;
                    }
                    
                        textToWrite = textToWrite + newText + "\r\n";

                    if (inFile)
                    {
                        inText = reader.ReadLine();
                    }
                    else
                    {
                        readNextLine(ref inText, ref payload);
                    }
                }

                if (inFile)
                {
                    reader.Close();
                    stream.Close();
                    File.Delete(fileName);
                }

                fileName = "profiles/" + obj.NAME + ".txt";
                stream = File.Create(fileName);

                StreamWriter streamwriter = new StreamWriter(stream);
                streamwriter.Flush();
                streamwriter.BaseStream.Seek(0, SeekOrigin.Begin);
                // The output starts with a blank line, the same layout as saveKeyMap.
                streamwriter.WriteLine();
                streamwriter.WriteLine(textToWrite);
                streamwriter.Flush();
                streamwriter.Close();
                stream.Close();

            }
            catch (System.Exception saveException)
            {
                MessageBox.Show("Could not save File action: " + saveException.ToString(), APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Reads an open-file action, always from "profiles/&lt;name&gt;.txt". Blank lines and "#"
        /// lines are skipped, and values are cut at the key length (5 for NAME and PATH, 11 for
        /// PARAMETERS). NAME is taken from the file here, unlike keyMapToRAM, where it comes from
        /// the argument.
        /// </summary>
        public static void openFileActionToRam(String name, OpenFileActionObj obj)
        {
            String fileName="";
            String inText;
            int startPos;

            try
            {
                // Get open file action settings from given file
                
                fileName = "profiles/" + name + ".txt";
                FileStream stream;
                if (File.Exists(fileName))
                {
                    stream = new FileStream(fileName, FileMode.Open, FileAccess.Read);
                }
                else
                {
                    MessageBox.Show("Could not open the open file action " + name + "!", APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
                StreamReader reader = new StreamReader(stream);
                reader.BaseStream.Seek(0, SeekOrigin.Begin);
                inText = reader.ReadLine();

                while (inText != null)
                {
                    if ((!inText.StartsWith("#")) && (inText.Length > 0))
                    {
                        startPos = inText.IndexOf("NAME=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.NAME = inText.Substring(5, inText.Length - 5);
                            obj.NAME = obj.NAME.Trim();
                        }

                        startPos = inText.IndexOf("PATH=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.PATH = inText.Substring(5, inText.Length - 5);
                            obj.PATH = obj.PATH.Trim();
                        }

                        startPos = inText.IndexOf("PARAMETERS=", 0, inText.Length);
                        if (startPos != -1)
                        {
                            obj.PARAMETERS = inText.Substring(11, inText.Length - 11);
                            obj.PARAMETERS = obj.PARAMETERS.Trim();
                        }
                    }

                    inText = reader.ReadLine();
                }

                reader.Close();
                stream.Close();

            }
            catch (System.Exception readException)
            {
                MessageBox.Show("Error reading " + fileName + ": " + readException.ToString(), APP_NAME, MessageBoxButtons.OK, MessageBoxIcon.Information);
                Console.WriteLine(readException.Message);
            }
        }

        /// <summary>
        /// Splits off the text before the first "\r\n" into nextLine and removes it, with the
        /// separator, from content. Only lines ending in "\r\n" are returned. For example,
        /// "A\r\nB" gives "A" and leaves "B", and the next call returns null, so trailing text
        /// without a separator is never returned. A null or empty content also yields null, which
        /// ends the callers' loops.
        /// </summary>
        public static void readNextLine(ref String nextLine, ref String content)
        {
            try
            {
                int pos = content.IndexOf("\r\n", 0, content.Length);
                if (pos != -1)
                {
                    nextLine = content.Substring(0, pos);
                    // The skip of 2 is the length of "\r\n".
                    content = content.Substring(pos + 2, content.Length - (pos + 2));
                }
                else
                {
                    nextLine = null;
                }
            }
            catch (Exception)
            {
                nextLine = null;
            }
        }

    }
}
