// Replacement for the host application's game plug-in contracts (NetworkingDataContracts.GamePlugin).
using System.Collections.Generic;

namespace NetworkingDataContracts.GamePlugin
{
    public enum XSimulationType
    {
        UNKNOWN
    }

    public class XAircraftEntry
    {
        public XSimulationType Simulation { get; set; }
        public string Name { get; set; }
        public string CreatedBy { get; set; }
        public string DatarefCategory { get; set; }
        public List<XDataRefModel> Datarefs { get; set; } = new List<XDataRefModel>();
    }

    public class XDataRefModel
    {
        public string Name { get; set; }
        public double CurrentValue { get; set; }
        public string DefaultUnit { get; set; }
        public bool Disposable { get; set; }
        public bool ReadOnly { get; set; }
    }
}
