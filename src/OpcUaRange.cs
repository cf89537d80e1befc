using System;
using System.Collections.Specialized;

namespace CYVIVEX.Interface.Module.OPCUA
{
    /// <summary>
    /// Represents a range of values.
    /// </summary>
    ///
    public class OpcUaRange
    {
        #region Private Fields

        /// <summary>
        /// Fields set by the two-argument constructor do not set Modified bits; only the property
        /// setters do.
        /// </summary>
        private double _high;
        private double _low;

        /// <summary>
        /// A bit vector which identifies members that changed during an update operation.
        /// </summary>
        public BitVector32 Modified;

        #endregion

        #region Public Fields

        /// <summary>
        /// The possible properties in a range range.
        /// </summary>
        public enum Properties
        {
            /// <summary>The LowLimit property.</summary>
            Low,

            /// <summary>The HighLimit property.</summary>
            High
        }

        #endregion

        #region Public Properties

        /// <summary>
        /// The high limit for the range.
        /// </summary>
        public double High
        {
            get
            {
                return _high;
            }

            set
            {
                _high = value;
                // Bits are indexed by the Properties enum value, so Low is bit 0 and High is bit
                // 1. Reordering the enum shifts them.
                Modified[1 << (int)Properties.High] = true;
            }
        }

        /// <summary>
        /// The low limit for the range.
        /// </summary>
        public double Low
        {
            get
            {
                return _low;
            }

            set
            {
                _low = value;
                Modified[1 << (int)Properties.Low] = true;
            }
        }

        /// <summary>
        /// The length of the range.
        /// </summary>
        public double Magnitude
        {
            // The absolute value keeps this non-negative even after the setters have placed Low
            // above High.
            get
            {
                return Math.Abs(_high - _low);
            }
        }

        #endregion

        #region Constructors

        /// <summary>
        /// Initializes an empty range.
        /// </summary>
        public OpcUaRange()
        {
        }

        /// <summary>
        /// Initializes an range with the specified low and high limits.
        /// </summary>
        public OpcUaRange(double low, double high)
        {
            if (low < high)
            {
                _low = low;
                _high = high;
            }
            else
            {
                _high = low;
                _low = high;
            }
        }

        #endregion

        #region Overridden Methods

        /// <summary>
        /// Returns a text representation of the range.
        /// </summary>
        public override string ToString()
        {
            return string.Format("[{0}-{1}]", _low, _high);
        }

        #endregion
    }
}
