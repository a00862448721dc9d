using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace SyvaRel.Tests
{
    public class ProfileTests : WorkingFolder
    {
        /// <summary>
        /// Lines inside a saved profile end in \r\n on every platform. Only the start and end of
        /// the read text use the platform newline.
        /// </summary>
        private static readonly String NL = Environment.NewLine;

        [Fact]
        public void SaveKeyMapRewritesTheFileUnderTheNewName()
        {
            WriteProfile("Old", "# comment\nEXECUTABLE=old.exe\nTEXT=Old text\nsecond line\n[End]\n1=Old\nstray line\n");
            KeyMapObj obj = new KeyMapObj();
            obj.NAME = "New";
            obj.EXECUTABLE = "new.exe";
            obj.APP_TEXT = "New text";
            obj.NUM1 = "Ctrl + N";

            // The final true makes the call read the old file. The comment is kept, the two-line
            // text becomes one line, the stray line is dropped and "Old" is deleted.
            application.saveKeyMap("Old", obj, "", true);

            Assert.False(File.Exists("profiles/Old.txt"));
            Assert.Equal(NL + "# comment\r\nEXECUTABLE=new.exe\r\nTEXT=New text\r\n[End]\r\n\r\n1=Ctrl + N\r\n" + NL, ReadProfile("New"));
        }

        [Fact]
        public void SaveKeyMapFillsATemplate()
        {
            KeyMapObj obj = new KeyMapObj();
            obj.NAME = "Made";
            obj.TITLE = "Made";
            obj.HELP_TEXT = "Help";
            obj.NUM_UP = "Up";
            obj.KEY_CLEAR = "Backspace";

            // With false the template string is used, and only the keys it names are written, so
            // UP and CLEAR appear.
            application.saveKeyMap("", obj, "# profile\r\nTITLE=\r\nHELP=\r\n[End]\r\nUP=\r\nCLEAR=\r\n", false);

            Assert.Equal(NL + "# profile\r\nTITLE=Made\r\nHELP=Help\r\n[End]\r\n\r\nUP=Up\r\nCLEAR=Backspace\r\n" + NL, ReadProfile("Made"));
        }

        [Fact]
        public void KeyMapToRAMReadsAFile()
        {
            WriteProfile("Editor", "# comment\nEXECUTABLE=app.exe\nTEXT=Hello\nWorld\n[End]\nHELP=Help\n[End]\n0=Space\nFIRE=Enter\nHASH=Shift + 3\n");
            KeyMapObj obj = new KeyMapObj();

            // File keys are named differently from the fields: TEXT is APP_TEXT, FIRE is NUM_FIRE
            // and HASH is KEY_POUND. NAME comes from the first argument.
            application.keyMapToRAM("Editor", obj, "", true);

            Assert.Equal("Editor", obj.NAME);
            Assert.Equal("app.exe", obj.EXECUTABLE);
            Assert.Equal("Hello\r\nWorld", obj.APP_TEXT);
            Assert.Equal("Help", obj.HELP_TEXT);
            Assert.Equal("Space", obj.NUM0);
            Assert.Equal("Enter", obj.NUM_FIRE);
            Assert.Equal("Shift + 3", obj.KEY_POUND);
        }

        [Fact]
        public void KeyMapToRAMReadsAPayloadAndKeepsWhatItLacks()
        {
            KeyMapObj obj = new KeyMapObj();
            obj.NUM9 = "kept";

            // Fields the payload does not mention keep their earlier values.
            application.keyMapToRAM("Payload", obj, "TEXT=One\r\nTwo\r\n[End]\r\nUP=Up\r\n", false);

            Assert.Equal("Payload", obj.NAME);
            Assert.Equal("One\r\nTwo", obj.APP_TEXT);
            Assert.Equal("Up", obj.NUM_UP);
            Assert.Equal("kept", obj.NUM9);
        }

        [Fact]
        public void OpenFileActionSaveRewritesEveryLine()
        {
            WriteProfile("Old", "NAME=Old\nPATH=/old\nPARAMETERS=-a\nother line\n");
            OpenFileActionObj obj = new OpenFileActionObj();
            obj.NAME = "Act";
            obj.PATH = "/bin/act";
            obj.PARAMETERS = "-b";

            // Unlike saveKeyMap, lines this call does not know are kept.
            application.openFileActionSave("Old", obj, "", true);

            Assert.False(File.Exists("profiles/Old.txt"));
            Assert.Equal(NL + "NAME=Act\r\nPATH=/bin/act\r\nPARAMETERS=-b\r\nother line\r\n" + NL, ReadProfile("Act"));
        }

        [Fact]
        public void OpenFileActionToRamReadsTheFile()
        {
            WriteProfile("Act", "# comment\n\nNAME=Act\nPATH=/bin/act\nPARAMETERS=-b\n");
            OpenFileActionObj obj = new OpenFileActionObj();

            // Comments and blank lines are skipped.
            application.openFileActionToRam("Act", obj);

            Assert.Equal("Act", obj.NAME);
            Assert.Equal("/bin/act", obj.PATH);
            Assert.Equal("-b", obj.PARAMETERS);
        }

        [Fact]
        public void ReadNextLineReturnsOnlyEndedLines()
        {
            String line = "";
            String rest = "A\r\nB";

            application.readNextLine(ref line, ref rest);
            Assert.Equal("A", line);
            Assert.Equal("B", rest);
            // "B" has no line ending, so no line is returned.
            application.readNextLine(ref line, ref rest);
            Assert.Null(line);
        }

        [Fact]
        public void AppActivateProcessNameFindsOnlyRunningProcesses()
        {
            // The test's own process is always running under its name.
            Assert.True(Interaction.AppActivateProcessName(Process.GetCurrentProcess().ProcessName));
            Assert.False(Interaction.AppActivateProcessName("no process has this name"));
        }

        [Fact]
        public void AppActivateFindsNoWindowWithAnUnknownCaption()
        {
            Assert.False(Interaction.AppActivate("no window has this caption"));
        }
    }
}
