using System;
using UObject = UnityEngine.Object;

namespace Unity.Cloud.Authorization
{
    /// <summary>
    /// Contains the enum that is used by  <see cref="ICloudProjectSettings.licenseLevel"/> and <see cref="ICloudProjectSettings.hasLicenseLevel"/> to specify a license level.
    /// </summary>
    public enum LicenseLevel
    {
        /// <summary>
        /// The license level threshold for no license.
        /// </summary>
        None = 0,

        /// <summary>
        /// The license level threshold for a personal license.
        /// </summary>
        Personal = 10,

        /// <summary>
        /// The license level threshold for a plus license.
        /// </summary>
        Plus = 20,

        /// <summary>
        /// The license level threshold for a pro license.
        /// </summary>
        Pro = 30
    }
}
