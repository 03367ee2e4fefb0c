/*
 * Turns touches on twelve touch-button commands into remote events sent through SPADPlugin, and
 * serves each button's image from the plugin. Each concrete subclass only passes a fixed ID to the
 * abstract base. The base constructor uses that ID as the command name and as ButtonID, and
 * registers the instance with SPADPlugin.RegisterImageMap. ProcessTouchEvent maps each touch type
 * to an event string for that ID, and also sends swipes and double taps under the shared ID
 * "LPDB_G". Slide events go through a per-instance direction and timestamp, so a continuous slide
 * reports each direction once. GetCommandImage fetches the picture by ID, and RaiseImageChanged
 * asks the host to redraw it.
 */
using System;
using System.Collections.Concurrent;

using SPAD.Interfaces.Remote;

namespace Loupedeck.SPADPlugin.Actions
{
    /// <summary>
    /// Each subclass exists only to give the shared base a fixed ID. That ID is both the command
    /// name and the source ID of the button-specific remote events this button sends.
    /// </summary>
    public class TouchButton_1_1 : TouchButtons
    {
        public TouchButton_1_1() : base("EGSD_1_1")
        {
        }
    }
    public class TouchButton_1_2 : TouchButtons
    {
        public TouchButton_1_2() : base("EGSD_1_2")
        {
        }
    }
    public class TouchButton_1_3 : TouchButtons
    {
        public TouchButton_1_3() : base("EGSD_1_3")
        {
        }
    }
    public class TouchButton_1_4 : TouchButtons
    {
        public TouchButton_1_4() : base("EGSD_1_4")
        {
        }
    }

    public class TouchButton_2_1 : TouchButtons
    {
        public TouchButton_2_1() : base("EGSD_2_1")
        {
        }
    }
    public class TouchButton_2_2 : TouchButtons
    {
        public TouchButton_2_2() : base("EGSD_2_2")
        {
        }
    }
    public class TouchButton_2_3 : TouchButtons
    {
        public TouchButton_2_3() : base("EGSD_2_3")
        {
        }
    }
    public class TouchButton_2_4 : TouchButtons
    {
        public TouchButton_2_4() : base("EGSD_2_4")
        {
        }
    }

    public class TouchButton_3_1 : TouchButtons
    {
        public TouchButton_3_1() : base("EGSD_3_1")
        {
        }
    }
    public class TouchButton_3_2 : TouchButtons
    {
        public TouchButton_3_2() : base("EGSD_3_2")
        {
        }
    }
    public class TouchButton_3_3 : TouchButtons
    {
        public TouchButton_3_3() : base("EGSD_3_3")
        {
        }
    }
    public class TouchButton_3_4 : TouchButtons
    {
        public TouchButton_3_4() : base("EGSD_3_4")
        {
        }
    }

    public abstract class TouchButtons : PluginDynamicCommand, ISPADImageAction
    {
        /// <summary>
        /// Holds the last reported slide direction. None means the next slide that crosses the
        /// threshold is reported whatever its direction.
        /// </summary>
        enum SwipeDirection
        {
            None = 0,
            LEFT = 1,
            RIGHT = 2,
            UP = 3,
            DOWN = 4,
        }

        public string ButtonID { get; set; } = "NONE";

        /// <summary>
        /// Together with _LastSwipeTick, this suppresses repeated slide reports in the same
        /// direction during one motion.
        /// </summary>
        private SwipeDirection _LastSwipeDirection = SwipeDirection.None;
        /// <summary>
        /// Timestamp of the last slide event that moved more than the threshold, in the units of
        /// DeviceTouchEvent.TimeStamp.
        /// </summary>
        private long _LastSwipeTick;

        private BitmapImage _CurrentImage = null;

        /// <summary>
        /// Registration happens in the constructor and passes this instance along with the ID and
        /// the full type name.
        /// </summary>
        public TouchButtons(string name) : base(name, null, "Touch Buttons", (DeviceType)(-1))
        {
            this.ButtonID = name;
            SPADPlugin.RegisterImageMap(this.ButtonID, this.GetType().FullName, false, this);
        }


        /// <summary>
        /// Shows the raw ID regardless of action parameter or image size.
        /// </summary>
        protected override string GetCommandDisplayName(string actionParameter, PluginImageSize imageSize)
        {
            return this.ButtonID;
        }

        protected override void RunCommand(string actionParameter)
        {
            base.RunCommand(actionParameter);
        }

        protected override Boolean ProcessTouchEvent(string actionParameter, DeviceTouchEvent touchEvent)
        {
            // Tap and ShortPress both send PRESSSHORT, so the receiver cannot tell them apart.
            // Event types not listed send nothing, but they are still logged and reported as
            // handled.
            switch (touchEvent.EventType)
            {
                case Loupedeck.DeviceTouchEventType.Release:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, "RELEASE"));
                    break;
                case Loupedeck.DeviceTouchEventType.LongPress:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, "PRESSLONG"));
                    break;
                case Loupedeck.DeviceTouchEventType.Press:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, "PRESS"));
                    break;
                case Loupedeck.DeviceTouchEventType.Tap:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, "PRESSSHORT"));
                    break;
                case Loupedeck.DeviceTouchEventType.ShortPress:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, "PRESSSHORT"));
                    break;
                // A DeltaX of zero counts as LEFT, because only a strictly positive X picks RIGHT.
                // Likewise, on vertical flicks a DeltaY of zero counts as DOWN.
                case Loupedeck.DeviceTouchEventType.FlickH:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, $"SWIPE_{(touchEvent.DeltaX > 0 ? "RIGHT" : "LEFT")}"));
                    // The same swipe is also sent under the shared ID LPDB_G, so one listener can
                    // react to swipes on any touch button.
                    SPADPlugin.SendRemoteEvent(new RemoteEvent("LPDB_G", $"SWIPE_{(touchEvent.DeltaX > 0 ? "RIGHT" : "LEFT")}"));
                    break;
                case Loupedeck.DeviceTouchEventType.FlickV:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, $"SWIPE_{(touchEvent.DeltaY < 0 ? "UP" : "DOWN")}"));
                    SPADPlugin.SendRemoteEvent(new RemoteEvent("LPDB_G", $"SWIPE_{(touchEvent.DeltaY < 0 ? "UP" : "DOWN")}"));
                    break;
                case Loupedeck.DeviceTouchEventType.Slide:
                    // If more than 200 timestamp units have passed since the last qualifying
                    // slide, the stored direction is cleared so a new gesture reports again.
                    // Example: X slides at 1000 (+15), 1050 (+20) and 1300 (+12) send RIGHT at
                    // 1000 and nothing at 1050, since the direction is unchanged. They send RIGHT
                    // again at 1300, because 1300 > 1050 + 200.
                    if (touchEvent.TimeStamp > this._LastSwipeTick + 200)
                        this._LastSwipeDirection = SwipeDirection.None;

                    // X movement over 10 is checked first, so a diagonal slide counts as
                    // horizontal. The tick is refreshed on every qualifying slide, even when
                    // nothing is sent, which keeps a long slide in one direction silent.
                    if (Math.Abs(touchEvent.DeltaX) > 10)
                    {
                        this._LastSwipeTick = touchEvent.TimeStamp;
                        var d = (touchEvent.DeltaX > 0 ? SwipeDirection.RIGHT : SwipeDirection.LEFT);
                        if ( d != this._LastSwipeDirection)
                        {
                            this._LastSwipeDirection = d;
                            SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, $"SWIPE_{(touchEvent.DeltaX > 0 ? "RIGHT" : "LEFT")}"));
                            SPADPlugin.SendRemoteEvent(new RemoteEvent("LPDB_G", $"SWIPE_{(touchEvent.DeltaX > 0 ? "RIGHT" : "LEFT")}"));
                        }
                    }
                    else
                    if (Math.Abs(touchEvent.DeltaY) > 10)
                    {
                        // Reached only when X movement is 10 or less. Negative DeltaY means UP,
                        // and switching between axes within the window still reports because the
                        // stored direction differs.
                        this._LastSwipeTick = touchEvent.TimeStamp;
                        var d = (touchEvent.DeltaY < 0 ? SwipeDirection.UP : SwipeDirection.DOWN);
                        if (d != this._LastSwipeDirection)
                        {
                            this._LastSwipeDirection = d;

                            SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, $"SWIPE_{(touchEvent.DeltaY < 0 ? "UP" : "DOWN")}"));
                            SPADPlugin.SendRemoteEvent(new RemoteEvent("LPDB_G", $"SWIPE_{(touchEvent.DeltaY < 0 ? "UP" : "DOWN")}"));
                        }
                    }
                    break;
                case Loupedeck.DeviceTouchEventType.DoubleTap:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(this.ButtonID, "DOUBLETAP"));
                    SPADPlugin.SendRemoteEvent(new RemoteEvent("LPDB_G", "DOUBLETAP"));
                    break;
            }

            // Every event type is logged, including ones the switch ignores, and returning true
            // marks the touch as handled.
            PluginLog.Info($"ProcessTouchEvent {this.ButtonID} {touchEvent.DeviceId} {touchEvent.ControlId} {touchEvent.EventType} {touchEvent.DeltaX} {touchEvent.DeltaY}");

            return true;
        }

        /// <summary>
        /// The returned image is looked up from SPADPlugin by ButtonID on each request.
        /// </summary>
        protected override BitmapImage GetCommandImage(string actionParameter, PluginImageSize imageSize)
        {
            PluginLog.Verbose($"GetCommandImage TouchButton {this.ButtonID} {imageSize} {this._CurrentImage.IsValid()}");
            return SPADPlugin.GetButtonImage(this.ButtonID);
        }


        /// <summary>
        /// Calls ActionImageChanged so the host requests this command's image again through
        /// GetCommandImage.
        /// </summary>
        public void RaiseImageChanged()
        {
            PluginLog.Verbose("UpdateImage " + this.ButtonID);
            this.ActionImageChanged();
        }
    }

}
