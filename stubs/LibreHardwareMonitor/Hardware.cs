/*
 * Stand-in for LibreHardwareMonitor (a hardware sensor library the package registry does not
 * serve). It holds only the members the dashboard's disk-health probe calls and reports no
 * hardware, so that probe falls through to its own WMI path.
 */
using System.Collections.Generic;

namespace LibreHardwareMonitor.Hardware
{
    public enum HardwareType
    {
        Storage
    }

    public sealed class Identifier
    {
        private readonly string _path;

        public Identifier(string path)
        {
            _path = path;
        }

        public override string ToString() => _path;
    }

    public interface ISensor
    {
        string Name { get; }
        Identifier Identifier { get; }
        float? Value { get; }
    }

    public interface IHardware
    {
        HardwareType HardwareType { get; }
        string Name { get; }
        IEnumerable<ISensor> Sensors { get; }
        void Update();
    }

    public class Computer
    {
        private readonly List<IHardware> _hardware = new();

        public bool IsCpuEnabled { get; set; }
        public bool IsMotherboardEnabled { get; set; }
        public bool IsStorageEnabled { get; set; }

        /// <summary>Empty: this stand-in reads no device.</summary>
        public IList<IHardware> Hardware => _hardware;

        public void Open()
        {
        }

        public void Close()
        {
            _hardware.Clear();
        }
    }
}
