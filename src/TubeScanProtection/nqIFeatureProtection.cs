using System;

namespace TubeScanProtection
{
    /// <summary>
    /// The feature protection of an installed licence. Only the class nqFeatureProtection
    /// inside a decrypted licence file implements it.
    /// </summary>
    public interface nqIFeatureProtection
    {
        string Customer { get; }
        string SystemSN { get; }
        string Project { get; }

        int MaxFeatures { get; }
        int ConfiguredFeatures { get; }

        /// <summary>Licence type of a feature (zero when undefined)</summary>
        int this[int aFeature] { get; }

        bool Enabled0000 { get; }
        bool Enabled0001 { get; }
        bool Enabled0002 { get; }
        bool Enabled0003 { get; }
        bool Enabled0004 { get; }
        bool Enabled0005 { get; }
        bool Enabled0006 { get; }
        bool Enabled0007 { get; }
        bool Enabled0008 { get; }
        bool Enabled0009 { get; }
        bool Enabled0010 { get; }
        bool Enabled0011 { get; }

        int DaysAvailable0000 { get; }
        int DaysAvailable0001 { get; }
        int DaysAvailable0002 { get; }
        int DaysAvailable0003 { get; }
        int DaysAvailable0004 { get; }
        int DaysAvailable0005 { get; }
        int DaysAvailable0006 { get; }
        int DaysAvailable0007 { get; }
        int DaysAvailable0008 { get; }
        int DaysAvailable0009 { get; }
        int DaysAvailable0010 { get; }
        int DaysAvailable0011 { get; }

        DateTime Generated { get; }
        DateTime Modified { get; }

        /// <summary>Path of the licence file the protection was loaded from</summary>
        string FileWithPath { get; set; }
    }
}
