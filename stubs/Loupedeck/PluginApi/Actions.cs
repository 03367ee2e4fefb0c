// Replacement for the Loupedeck plug-in API's dynamic commands and adjustments and the device events
// that reach them. The service calls each action through the public entry points of PluginAction.
using System;
using System.Collections.Generic;

namespace Loupedeck
{
    // Device kinds are not told apart by the replacement.
    public enum DeviceType
    {
    }

    /// <summary>
    /// Only the 90-pixel size exists here; the Loupedeck enum has several image sizes.
    /// </summary>
    public enum PluginImageSize
    {
        Width90
    }

    public enum DeviceButtonEventType
    {
        Press,
        Release,
        PressRepeat
    }

    public enum DeviceTouchEventType
    {
        Press,
        Release,
        Tap,
        DoubleTap,
        ShortPress,
        LongPress,
        FlickH,
        FlickV,
        Slide
    }

    public class DeviceButtonEvent2
    {
        public DeviceButtonEvent2(string deviceId, string controlId, DeviceButtonEventType eventType)
        {
            DeviceId = deviceId;
            ControlId = controlId;
            EventType = eventType;
        }

        public string DeviceId { get; }
        public string ControlId { get; }
        public DeviceButtonEventType EventType { get; }
    }

    public class DeviceEncoderEvent
    {
        public DeviceEncoderEvent(int clicks) => Clicks = clicks;

        public int Clicks { get; }
    }

    public class DeviceTouchEvent
    {
        public DeviceTouchEvent(string deviceId, string controlId, DeviceTouchEventType eventType, int deltaX, int deltaY, long timeStamp)
        {
            DeviceId = deviceId;
            ControlId = controlId;
            EventType = eventType;
            DeltaX = deltaX;
            DeltaY = deltaY;
            TimeStamp = timeStamp;
        }

        public string DeviceId { get; }
        public string ControlId { get; }
        public DeviceTouchEventType EventType { get; }
        public int DeltaX { get; }
        public int DeltaY { get; }
        public long TimeStamp { get; }
    }

    public abstract class PluginAction
    {
        private readonly List<string> parameters = new List<string>();

        /// <summary>
        /// groupName is ignored and no group is kept, unlike the Loupedeck API, which groups
        /// actions by it in its UI.
        /// </summary>
        protected PluginAction(string displayName, string description, string groupName)
        {
            DisplayName = displayName ?? GetType().Name;
            Description = description;
        }

        public string DisplayName { get; }
        public string Description { get; set; }
        public IReadOnlyList<string> Parameters => parameters;

        public event Action<PluginAction> ImageChanged;

        /// <summary>
        /// Only the parameter is kept and its display name and group name are dropped, unlike the
        /// Loupedeck API, which shows them in its UI.
        /// </summary>
        protected void AddParameter(string actionParameter, string displayName, string groupName) => parameters.Add(actionParameter);

        protected void ActionImageChanged() => ImageChanged?.Invoke(this);

        protected virtual bool ProcessTouchEvent(string actionParameter, DeviceTouchEvent touchEvent) => false;

        protected virtual BitmapImage GetCommandImage(string actionParameter, PluginImageSize imageSize) => null;

        public bool Touch(string actionParameter, DeviceTouchEvent touchEvent) => ProcessTouchEvent(actionParameter, touchEvent);

        public virtual BitmapImage GetImage(string actionParameter, PluginImageSize imageSize) => GetCommandImage(actionParameter, imageSize);
    }

    public abstract class PluginDynamicCommand : PluginAction
    {
        protected PluginDynamicCommand(DeviceType supportedDevices) : base(null, null, null)
        {
        }

        protected PluginDynamicCommand(string displayName, string description, string groupName, DeviceType supportedDevices)
            : base(displayName, description, groupName)
        {
        }

        protected virtual void RunCommand(string actionParameter)
        {
        }

        protected virtual bool ProcessButtonEvent2(string actionParameter, DeviceButtonEvent2 buttonEvent) => false;

        protected virtual string GetCommandDisplayName(string actionParameter, PluginImageSize imageSize) => actionParameter ?? DisplayName;

        // A press that the command does not handle runs it.
        public bool Button(string actionParameter, DeviceButtonEvent2 buttonEvent)
        {
            if (ProcessButtonEvent2(actionParameter, buttonEvent))
                return true;
            if (buttonEvent.EventType != DeviceButtonEventType.Press)
                return false;
            RunCommand(actionParameter);
            return true;
        }
    }

    public abstract class PluginDynamicAdjustment : PluginAction
    {
        protected PluginDynamicAdjustment(string displayName, string description, string groupName, bool hasReset, DeviceType supportedDevices)
            : base(displayName, description, groupName)
        {
        }

        // The replacement's service sends no repeats of its own, so there is nothing to switch.
        protected void SetAutoRepeatOnLongPress(bool autoRepeat)
        {
        }

        protected virtual bool ProcessEncoderEvent(string actionParameter, DeviceEncoderEvent encoderEvent) => false;

        protected virtual string GetAdjustmentValue(string actionParameter) => null;

        protected virtual BitmapImage GetAdjustmentImage(string actionParameter, PluginImageSize imageSize) => null;

        public bool Turn(string actionParameter, DeviceEncoderEvent encoderEvent) => ProcessEncoderEvent(actionParameter, encoderEvent);

        public override BitmapImage GetImage(string actionParameter, PluginImageSize imageSize) => GetAdjustmentImage(actionParameter, imageSize);
    }
}
