using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace SyvaRel
{
    public class input
    {
        private logic myLogic;
        private settings mySettings;
        /// <summary>
        /// Holds PHONE_BUSY or PHONE_READY. It is read and written only under mut, together with
        /// update, pic_mode and changingMode.
        /// </summary>
        private int readyToSendPic;//true when screenshot or zoom has been sent and phone is ready, used for synchronization with phone
        private bool update;//true when we want to update but the phone does not have the correct image to display it
        private int pic_mode;//represents the current type of image, full a for full screenshot and zoom
        private const int PHONE_BUSY = 0;
        private const int PHONE_READY = 1;
        private const int PIC_FULL = 0;
        private const int PIC_ZOOM = 1;
        private bool changingMode;//true when user is changing mode, used for synchronization with phone
        /// <summary>
        /// After this many packets since the last reset, every mouse move also calls
        /// myLogic.force().
        /// </summary>
        private const int LIMIT_COUNT = 60; 
        private int limit; //number of mouse movements, limit constant used in synchronization

        public input(logic l, settings s)
        {
            myLogic = l;
            mySettings = s;
            readyToSendPic = PHONE_READY;
            update = false;
            pic_mode = PIC_ZOOM;
            changingMode = false;
        }

        /// <summary>
        /// Handles one phone packet. data[1] is the packet kind, data[4] the key and data[5] the
        /// step multiplier. Packets shorter than six bytes throw IndexOutOfRange. acc is the
        /// acceleration level, and 0 leaves the step unchanged.
        /// </summary>
        public void moveMouse(Byte[] data, int acc)
        {
            int moveX=0;//x distance cursor moved
            int moveY=0;//y distance cursor moved

            Win32.POINTAPI p;
            p.x = 0;
            p.y = 0;
            Win32.GetCursorPos(ref p);
            // Counts every packet handled since the last reset, not only moves; once it reaches
            // LIMIT_COUNT each further mouse move calls myLogic.force() until a "phone ready
            // state" packet resets it to zero.
            limit++;
            switch (data[1])
            {
                case 1://mouse packet
                    //move mouse
                    switch (data[4])//GameMove action's value.
                    {
                        case 0://right click
                            // Clicks are dropped, and the picture is not refreshed, unless myLogic
                            // accepts the packet as coming from the connected phone.
                            if (!myLogic.isConnected(data))
                                return;
                            DoRButtonClick();
                            break;
                        case 1://up left
                            moveX--;
                            moveY--;
                            break;
                        case 2://up
                        case 12:
                            moveY--;
                            break;
                        case 3://up right
                            moveX++;
                            moveY--;
                            break;
                        case 4://left
                        case 10:
                            moveX--;
                            break;
                        case 5://left click
                        case 14:
                        case 15:
                            if (!myLogic.isConnected(data))
                                return;
                            DoLButtonClick();
                            break;
                        case 6://right
                        case 11:
                            moveX++;
                            break;
                        case 7://down left
                            moveX--;
                            moveY++;
                            break;
                        case 8://down
                        case 13:
                            moveY++;
                            break;
                        case 9://down right
                            moveX++;
                            moveY++;
                            break;
                        // Key 16 moves nothing but still falls through, so it can trigger a
                        // picture refresh and the force check.
                        case 16:
                            break;
                        case 17://toggle picture mode
                            mut.WaitOne();
                            // While a mode change waits for the phone's ready packet, further
                            // toggles are ignored, so one ready packet matches one toggle.
                            if (!changingMode)
                            {
                                if (pic_mode == PIC_ZOOM)
                                    pic_mode = PIC_FULL;
                                else
                                    pic_mode = PIC_ZOOM;
                                if (mySettings.ShowDesktop == 1)
                                {
                                    // Only one picture is in flight at a time. If the phone is
                                    // busy, update remembers that a fresh picture is owed once it
                                    // reports ready.
                                    if (readyToSendPic == PHONE_READY)
                                    {
                                        sendPicToPhone();
                                        readyToSendPic = PHONE_BUSY;
                                        update = false;
                                    }
                                    else  
                                        update = true;
                                }
                                changingMode = true;
                            }
                            mut.ReleaseMutex();
                            return;
                        default:
                            return;
                    }
                    //scale for slow
                    moveX *= data[5];
                    moveY *= data[5];
                    //scale for acceleration
                    moveX *= (acc + 1);
                    moveY *= (acc + 1);
                    // Coordinates are not clamped. Windows keeps the cursor on screen.
                    Win32.SetCursorPos(p.x + moveX, p.y + moveY);
                    mut.WaitOne();
                    // The picture is sent or queued after the cursor moves, so it shows the
                    // cursor where this move left it.
                    if (mySettings.ShowDesktop == 1)
                    {
                        if (readyToSendPic == PHONE_READY)
                        {
                            sendPicToPhone();
                            readyToSendPic = PHONE_BUSY;
                            update = false;
                        }
                        else
                            update = true;
                    }
                    mut.ReleaseMutex();
                    if(limit >= LIMIT_COUNT)
                    {
                        myLogic.force();
                    }
                    break;
                // The phone has finished showing the last picture. A queued update is sent at
                // once, and the state stays busy.
                case 2://phone ready for screen
                    mut.WaitOne();
                    changingMode = false;
                    if (update == true)
                    {
                        sendPicToPhone();
                        readyToSendPic = PHONE_BUSY;
                        update = false;
                    }
                    else
                    {
                        readyToSendPic = PHONE_READY;
                    }
                    mut.ReleaseMutex();
                    return;
                case 3://phone ready state
                    mut.WaitOne();
                    resetMouseController();
                    mut.ReleaseMutex();
                    break;
                default:
                    return;
            }
        }

        /// <summary>
        /// Reads the cursor afresh rather than using the position from moveMouse, so the image is
        /// centred on where the cursor is at send time.
        /// </summary>
        private void sendPicToPhone()
        {
            Win32.POINTAPI p;
            p.x = 0;
            p.y = 0;
            Win32.GetCursorPos(ref p);
            if (pic_mode == PIC_ZOOM)
                myLogic.sendDesktopToPhone(p.x, p.y);
            else
                myLogic.sendDesktopFullToPhone(p.x, p.y);
        }

        /// <summary>
        /// Returns to the state after connecting: phone ready, no mode change pending, and the
        /// counter cleared. The caller must hold mut.
        /// </summary>
        public void resetMouseController()
        {
            readyToSendPic = PHONE_READY;
            changingMode = false;
            limit = 0;
        }

        private void DoRButtonClick()
        {
            Win32.Input[] aInputs = new Win32.Input[2];

            aInputs[0].type = Win32.INPUT_MOUSE;
            // Without MOUSEEVENTF_MOVE or MOUSEEVENTF_ABSOLUTE in dwFlags, dx and dy are not
            // applied, so the click lands at the current cursor.
            aInputs[0].dx = 100;                         // Position
            aInputs[0].dy = 100;
            aInputs[0].mouseData = 0;
            aInputs[0].dwFlags = Win32.MOUSEEVENTF_RIGHTDOWN;
            aInputs[0].time = 0;
            aInputs[0].dwExtra = 0;

            aInputs[1].type = Win32.INPUT_MOUSE;
            aInputs[1].dx = 100;
            aInputs[1].dy = 100;
            aInputs[1].mouseData = 0;
            aInputs[1].dwFlags = Win32.MOUSEEVENTF_RIGHTUP;
            aInputs[1].time = 0;
            aInputs[1].dwExtra = 0;

            // Down and up go in one SendInput call, so the pair is injected together and no other
            // input comes between them.
            Win32.SendInput(2, aInputs, Marshal.SizeOf(aInputs[0].GetType()));
        }

        private void DoLButtonClick()
        {
            Win32.Input[] aInputs = new Win32.Input[2];

            aInputs[0].type = Win32.INPUT_MOUSE;
            aInputs[0].dx = 100;                         // Position
            aInputs[0].dy = 100;
            aInputs[0].mouseData = 0;
            aInputs[0].dwFlags = Win32.MOUSEEVENTF_LEFTDOWN;
            aInputs[0].time = 0;
            aInputs[0].dwExtra = 0;

            aInputs[1].type = Win32.INPUT_MOUSE;
            aInputs[1].dx = 100;
            aInputs[1].dy = 100;
            aInputs[1].mouseData = 0;
            aInputs[1].dwFlags = Win32.MOUSEEVENTF_LEFTUP;
            aInputs[1].time = 0;
            aInputs[1].dwExtra = 0;

            Win32.SendInput(2, aInputs, Marshal.SizeOf(aInputs[0].GetType()));
        }
        /// <summary>
        /// Static, so it is shared by every input instance. It is a Mutex rather than a lock
        /// statement, but it still guards only within this process.
        /// </summary>
        private static Mutex mut = new Mutex();
    }
}
