using System;

namespace App.Server
{
    /// <summary>
    /// Product codes (DeviceId.mk) of the devices the enroller handles.
    /// </summary>
    static class ProductCodes
    {
        /// <summary>
        /// True for the battery lock models that get the battery-lock setup at the front reader.
        /// </summary>
        public static bool IsSupportedModel(int productCode)
        {
            throw new NotImplementedException(App.Server.Faults.DesfireTransport.Issue);
        }
    }
}
