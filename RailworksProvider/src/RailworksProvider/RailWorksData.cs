/*
 * Holds one simulator controller: its ID, range and key, a write queued by SetValue, and the
 * current value with a dirty flag that the worker loop consumes.
 */
using System;
using System.ComponentModel.Design;
using NetworkCommsDotNet;
using NetworkCommsDotNet.Connections;
using NetworkCommsDotNet.DPSBase;
using NetworkingDataContracts;
using NetworkingDataContracts.GamePlugin;
using NLog;

namespace RailworksProvider
{
    class RailWorksData
    {
        public int ID;
        public float Min;
        public float Max;
        public string Name;
        public string DataName;
        public float ValueToSet;
        public bool NeedSetValue;

        float _Current;
        float _LastChangedValue;

        public void SetValue(float newValue)
        {
            // Bounds are inclusive; an out-of-range value is logged and discarded, leaving any
            // earlier queued value in place.
            if(newValue < Min || newValue > Max)
            {
                RailDriver.logger.Warn(string.Format("Value for {0} out of Range. ({1} .. {2}) [{3}]"
                    , DataName, Min, Max, newValue));
                return;
            }
            ValueToSet = newValue;
            NeedSetValue = true;
        }

        public void SetDirty()
        {
            IsDirty = true;
            _LastChangedValue = _Current;
        }

        public bool IsDirty { get; private set; }
        public float Current
        {
            get
            {
                // Reading Current consumes the dirty flag, so each change is reported once.
                IsDirty = false;
                return _Current;
            }
            set
            {
                if (value != _Current)
                {
                    // Changes within 0.001 of the last reported value are stored silently: from
                    // 0.5, a value of 0.5005 is not dirty, but 0.5012 is.
                    if (Math.Abs(_LastChangedValue - value) > 0.001)
                    {
                        IsDirty = true;
                        _LastChangedValue = value;
                        _Current = value;
                        RailDriver.logger.Debug(() => string.Format("Data Changed '{0}' = {1}", DataName, _Current));
                    }
                    else
                        _Current = value;
                }
            }
        }
    }
}
