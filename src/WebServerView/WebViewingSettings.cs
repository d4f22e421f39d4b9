/*
 * Holds per-key web viewing settings, each an entry of image orientation flags: mirroring,
 * 180-degree rotation, encoder direction and traversing-camera orientation. CreateDefault builds a
 * collection seeded with one entry under the normal scan mode key. EnsureKey then fills in other
 * keys on demand by copying that entry's flags, so CreateDefault, or an equivalent seeding of that
 * key, has to come first.
 */
using System.Resources;
using System.Xml.Serialization;

namespace TubeBase
{
    public class nqWebViewingSettings : nqBaseInspectionSettings<nqWebViewingSetting>
    {
        /// <summary>Factorory method to generate default settings</summary>
        public static nqWebViewingSettings CreateDefault()
        {
            nqWebViewingSettings _WebViewingSetting = new nqWebViewingSettings();
            // This seeded entry is the template that EnsureKey copies for every key it creates.
            _WebViewingSetting.Add(nqUserSettings.ScanModeNormalSettingsKeyName, new nqWebViewingSetting());

            return _WebViewingSetting;
        }

        public nqWebViewingSetting EnsureKey(string aKeyName)
        {
            // An existing entry is returned unchanged, so repeated calls with one name give the
            // same instance and never overwrite edited values.
            if (this.ContainsKey(aKeyName))
                return this[aKeyName];

            nqWebViewingSetting key = new nqWebViewingSetting();
            // The template is always the normal scan mode entry, so this lookup relies on that key
            // already being present.
            nqWebViewingSetting defaultSet = this[nqUserSettings.ScanModeNormalSettingsKeyName];
            // The copy goes field by field into a fresh object, so later edits to the new key
            // leave the template untouched.
            key.Localizable = defaultSet.Localizable;
            key.Localization = defaultSet.Localization;
            key.MirrorUpDown = defaultSet.MirrorUpDown;
            key.MirrorLeftRight = defaultSet.MirrorLeftRight;
            key.InvertEncoderDirection = defaultSet.InvertEncoderDirection;
            key.RotateLiveImage = defaultSet.RotateLiveImage;
            key.TraversingCameraMirrorLeftRight = defaultSet.TraversingCameraMirrorLeftRight;
            key.TraversingCameraMirrorUpDown = defaultSet.TraversingCameraMirrorUpDown;
            key.TraversingCameraOppositeXOrientations = defaultSet.TraversingCameraOppositeXOrientations;
            key.TraversingCameraOppositeYOrientations = defaultSet.TraversingCameraOppositeYOrientations;

            // The entry is added only after every flag is copied, so callers never see a
            // half-filled entry.
            this.Add(aKeyName, key);

            return key;
        }
    }

    /// <summary>
    /// All properties are plain stored flags with no validation or change events. A flag added here
    /// stays at its default for keys created by EnsureKey unless EnsureKey copies it too.
    /// </summary>
    public class nqWebViewingSetting : nqBaseInspectionSetting
    {
        private bool _mirrorLeftRight;
        /// <summary>Left-Righ Image Mirroring</summary>
        public bool MirrorLeftRight
        {
            get { return this._mirrorLeftRight; }
            set { this._mirrorLeftRight = value; }
        }

        private bool _mirrorUpDown;
        /// <summary>Up-Down Image Mirroring</summary>
        public bool MirrorUpDown
        {
            get { return this._mirrorUpDown; }
            set { this._mirrorUpDown = value; }
        }

        private bool _rotateLiveImage;
        /// <summary>Rotates Live Pictures by 180 deg</summary>
        public bool RotateLiveImage
        {
            get { return this._rotateLiveImage; }
            set { this._rotateLiveImage = value; }
        }        

        private bool _invertEncoderDirection;
        /// <summary>Inverts rotation direction of encoder</summary>
        public bool InvertEncoderDirection
        {
            get { return this._invertEncoderDirection; }
            set { this._invertEncoderDirection = value; }
        }

        /// <summary>Left-Righ Image Mirroring</summary>
        private bool _traversingCameraMirrorLeftRight;
        public bool TraversingCameraMirrorLeftRight
        {
            get { return this._traversingCameraMirrorLeftRight; }
            set { this._traversingCameraMirrorLeftRight = value; }
        }

        /// <summary>Up-Down Image Mirroring</summary>
        private bool _traversingCameraMirrorUpDown;
        public bool TraversingCameraMirrorUpDown
        {
            get { return this._traversingCameraMirrorUpDown; }
            set { this._traversingCameraMirrorUpDown = value; }
        }

        private bool _traversingCameraOppositeXOrientations;
        public bool TraversingCameraOppositeXOrientations
        {
            get { return this._traversingCameraOppositeXOrientations; }
            set { this._traversingCameraOppositeXOrientations = value; }
        }

        private bool _traversingCameraOppositeYOrientations;
        public bool TraversingCameraOppositeYOrientations
        {
            get { return this._traversingCameraOppositeYOrientations; }
            set { this._traversingCameraOppositeYOrientations = value; }
        }

    }
}
