using System;

namespace App.Server
{
    /// <summary>
    /// Product codes (DeviceId.ProductId) of the devices the enroller handles.
    /// </summary>
    static class ProductCodes
    {
        /// <summary>
        /// The battery lock models (knob locks).
        /// </summary>
        private static readonly int[] BatteryLocks = { 150, 151 };

        /// <summary>
        /// True for the battery lock models that get the battery-lock setup at the front reader.
        /// </summary>
        public static bool IsSupportedModel(int productCode)
        {
            return Array.IndexOf(BatteryLocks, productCode) >= 0;
        }
    }
}
