/*
 * Forwards Loupedeck encoder turns and presses to SPAD.neXt and shows the images SPAD.neXt sends
 * back. Each Encoders subclass registers its tag with SPADPlugin.RegisterImageMap. When an image
 * for that tag arrives, the plugin calls RaiseImageChanged, and the image getters then read it
 * through SPADPlugin.GetButtonImage. EncodersButtons covers presses for the same six LPDE tags.
 * SPADButton, which Buttons also uses, turns press, repeat and release into remote events.
 */
using System;

using SPAD.Interfaces.Remote;

namespace Loupedeck.SPADPlugin.Actions
{
    /// <summary>
    /// Base for the six fixed encoder classes. name is both the SPAD tag and the image-map key, x =
    /// 1 gives Left and any other x gives Right, and y is the encoder number.
    /// </summary>
    public abstract class Encoders: PluginDynamicAdjustment, ISPADImageAction
    {
        private string EncoderID { get; set; } = "NONE";

        private BitmapImage _CurrentImage = null;

        public Encoders(string name, int x, int y) : base(name, null, "Encoders", false, (DeviceType)(-1))
        {
            this.EncoderID = name;

            this.Description = $"{(x == 1 ? "Left" : "Right")} Encoder {y}";

            // Registration replaces any earlier entry under the same tag, so only the latest
            // instance for a tag gets image callbacks.
            SPADPlugin.RegisterImageMap(name, this.GetType().FullName, true, this);

            this.SetAutoRepeatOnLongPress(false);
        }

        protected override Boolean ProcessEncoderEvent(string actionParameter, DeviceEncoderEvent encoderEvent)
        {
            // Zero or positive Clicks counts as clockwise, and only a negative value goes
            // counterclockwise. Value carries the signed count, so Clicks = -2 sends
            // TUNER_COUNTERCLOCKWISE with Value -2.
            var action = "TUNER_CLOCKWISE";
            if (encoderEvent.Clicks < 0)
                action = "TUNER_COUNTERCLOCKWISE";

            SPADPlugin.SendRemoteEvent(new RemoteEvent(this.EncoderID, action, encoderEvent.Clicks));

            PluginLog.Verbose($"ProcessEncoderEvent {this.EncoderID} {encoderEvent.Clicks}");
            return true;
        }

        protected override string GetAdjustmentValue(string actionParameter)
        {
            return "";
        }
        protected override BitmapImage GetAdjustmentImage(string actionParameter, PluginImageSize imageSize)
        {
            PluginLog.Verbose($"GetAdjustmentImage {this.EncoderID} {imageSize}");
            // Returns null until SPAD.neXt has sent an image for this tag, and again after a
            // disconnect has cleared the stored images.
            return SPADPlugin.GetButtonImage(this.EncoderID);
        }

        protected override BitmapImage GetCommandImage(string actionParameter, PluginImageSize imageSize)
        {
            PluginLog.Verbose($"GetCommandImage2 {this.EncoderID} {imageSize}");
            return SPADPlugin.GetButtonImage(this.EncoderID);
        }

        /// <summary>
        /// SPADPlugin calls this from its image-update task and on disconnect, so the host asks for
        /// this action's image again.
        /// </summary>
        public void RaiseImageChanged()
        {
            this.ActionImageChanged();
        }

        protected override bool ProcessTouchEvent(string actionParameter, DeviceTouchEvent touchEvent)
        {
            PluginLog.Info($"ProcessTouchEvent {this.EncoderID} {touchEvent.DeviceId} {touchEvent.ControlId} {touchEvent.EventType} {touchEvent.DeltaX} {touchEvent.DeltaY}");

            return true;
        }
    }


    /// <summary>
    /// Defines six press commands, LPDE_1_1 to LPDE_2_3, where i = 1..2 is the side and j = 1..3 is
    /// the encoder. They share tags with the encoder classes, so turns and presses reach SPAD.neXt
    /// under one tag.
    /// </summary>
    public class EncodersButtons : SPADButton
    {
        public EncodersButtons() : base()
        {
            for (int i = 1; i < 3; i++)
                for (int j = 1; j < 4; j++)
                {
                    var cmdName = $"LPDE_{i}_{j}";

                    this.AddParameter(cmdName, $"{(i == 1 ? "Left" : "Right")} Encoder {j} Press", "Encoders");
                }
        }


        protected override bool ProcessTouchEvent(string actionParameter, DeviceTouchEvent touchEvent)
        {
            PluginLog.Info($"ProcessTouchEvent2 {actionParameter} {touchEvent.DeviceId} {touchEvent.ControlId} {touchEvent.EventType} {touchEvent.DeltaX} {touchEvent.DeltaY}");

            return true;
        }
    }

    public abstract class SPADButton : PluginDynamicCommand
    {
        public SPADButton() : base((DeviceType)(-1))
        {
        }

        /// <summary>
        /// Press sends state 1 and Release sends state 0 as RemoteStateEvent, and PressRepeat sends
        /// a PRESSREPEAT trigger. Any other event type sends nothing but still returns true. The
        /// method is sealed, so every subclass gets this mapping.
        /// </summary>
        protected sealed override bool ProcessButtonEvent2(String actionParameter, DeviceButtonEvent2 buttonEvent)
        {
            switch (buttonEvent.EventType)
            {
                case DeviceButtonEventType.Press:
                    SPADPlugin.SendRemoteEvent(new RemoteStateEvent(actionParameter, 1));
                    break;

                case DeviceButtonEventType.PressRepeat:
                    SPADPlugin.SendRemoteEvent(new RemoteEvent(actionParameter, "PRESSREPEAT"));
                    break;

                case DeviceButtonEventType.Release:
                    SPADPlugin.SendRemoteEvent(new RemoteStateEvent(actionParameter, 0));
                    break;
            }
            PluginLog.Verbose($"ProcessButtonEvent2 {this.GetType().Name} {actionParameter} {buttonEvent.DeviceId} {buttonEvent.ControlId} {buttonEvent.EventType}");

            return true;
        }

        protected sealed override BitmapImage GetCommandImage(string actionParameter, PluginImageSize imageSize)
        {
            PluginLog.Verbose($"GetCommandImage {actionParameter} {imageSize}");
            return SPADPlugin.GetButtonImage(actionParameter);
        }
    }

}
