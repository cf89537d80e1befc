/*
 * Holds a live value that translates OPC UA quality into the platform's QualityTypes. The four
 * known qualities map one to one. Any other value leaves the current Quality unchanged instead of
 * resetting it.
 */
using CYVIVEX.Interface.LiveValues;

namespace CYVIVEX.Interface.Module.OPCUA
{
    internal class OPCDataValue : CYVIVEX.LiveValues.LiveValue264
    {
        public void SetOpcUaQuality(OpcUaQuality quality)
        {
            switch (quality)
            {
                case OpcUaQuality.Unknown: this.Quality = QualityTypes.Unknown; break;
                case OpcUaQuality.Bad: this.Quality = QualityTypes.Bad; break;
                case OpcUaQuality.Uncertain: this.Quality = QualityTypes.Uncertain; break;
                case OpcUaQuality.Good: this.Quality = QualityTypes.Good; break;
                default: break;
            }
        }
    }
}
