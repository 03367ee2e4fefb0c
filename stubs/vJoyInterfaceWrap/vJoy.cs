// Stand-in for the vJoy virtual joystick device and its interface: no device and no driver, only the
// state that RemoteJoystick's calls change. The device counts as installed; a device is acquired once
// by this process, and only an acquired device takes button presses.
using System.Collections.Generic;

namespace vJoyInterfaceWrap
{
    public class vJoy
    {
        private readonly HashSet<uint> acquired = new HashSet<uint>();
        private readonly HashSet<KeyValuePair<uint, uint>> buttonsDown = new HashSet<KeyValuePair<uint, uint>>();

        public bool vJoyEnabled() => true;

        public bool AcquireVJD(uint device)
        {
            acquired.Add(device);
            return true;
        }

        public void RelinquishVJD(uint device)
        {
            acquired.Remove(device);
            buttonsDown.RemoveWhere(b => b.Key == device);
        }

        public bool SetBtn(bool down, uint device, uint button)
        {
            if (!acquired.Contains(device))
                return false;
            if (down)
                buttonsDown.Add(new KeyValuePair<uint, uint>(device, button));
            else
                buttonsDown.Remove(new KeyValuePair<uint, uint>(device, button));
            return true;
        }
    }
}
