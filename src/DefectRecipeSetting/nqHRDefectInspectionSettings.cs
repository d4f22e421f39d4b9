/*
 * Holds the tuning values for one high-resolution defect inspection setting, plus two companion
 * recipes in MatrixSettings and SecondarySettings that carry their own size, splash and density
 * limits. Each setter passes its value through AuxMath.LimitValue with fixed bounds. The four
 * erosion and dilation setters also call GD.SystemProvider.RaiseDeactivateInspectionEvent(false)
 * unless the deserializing flag is set. SetRecipeDefaultValues fills width, height, splash length
 * and density from a "SMALL", "MEDIUM" or "LARGE" key. The static CheckAndSetDefaultValues applies
 * it to any IHRDefectInspectionRecipe only while width, height and density are all still zero, and
 * the matrix class uses larger defaults than the other two.
 */
using System;
using System.Xml.Serialization;
using TubeStorage.Xml;
using TubeContracts.Configuration;
using System.ComponentModel;
using AuxiliaryFunctions;

namespace TubeBase
{
    /// <summary>
    /// Type for storing HRDefectInspection settings over all possible zones/images/illumination combinations.
    /// </summary>
    public class nqHRDefectInspectionSettings : nqBaseInspectionSettings<nqHRDefectInspectionSetting>
    {

    }

    /// <summary>
    /// Main setting; implements ICustomDeserializable so the isDeserializing flag can be switched
    /// from outside, and the erosion and dilation setters read that flag.
    /// </summary>
    public class nqHRDefectInspectionSetting : nqBaseInspectionSetting, ICustomDeserializable, IHRDefectInspectionRecipe
    {
        /// <summary>
        /// Backs ICustomDeserializable.IsDeserializing and defaults to false, so every set made
        /// before the flag is switched on raises the deactivate-inspection call.
        /// </summary>
        private bool isDeserializing;
        /// <summary>
        /// Implemented explicitly, so the flag is reachable only through an ICustomDeserializable
        /// reference, not through the class's own public members.
        /// </summary>
        bool ICustomDeserializable.IsDeserializing
        {
            get { return isDeserializing; }
            set { isDeserializing = value; }
        }

        #region Propreties

        [Description("Minimum width of defect.")]
        public int MinWidth
        {
            get { return mMinWidth; }
            // Bounds are 0 and int.MaxValue, so only negative input can be affected; the default
            // of 0 also marks an untouched setting for CheckAndSetDefaultValues.
            set { mMinWidth = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int mMinWidth = 0;

        [Description("Minimum height of defect.")]
        public int MinHeight
        {
            get { return mMinHeight; }
            set { mMinHeight = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int mMinHeight = 0;

        [Description("Minimum length of splashes in y direction.")]
        public int SplashLength
        {
            get { return splashLength; }
            set { splashLength = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        /// <summary>
        /// Default 8 holds only until a recipe key is applied, because every key overwrites it
        /// together with MinWidth and MinHeight.
        /// </summary>
        private int splashLength = 8;

        [Description("Minimum length of splashes in x direction.")]
        public int SplashLengthX
        {
            get { return splashLengthX; }
            set { splashLengthX = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        /// <summary>
        /// Starts at int.MaxValue, and no key in SetRecipeDefaultValues touches it, so it keeps
        /// that value unless set explicitly.
        /// </summary>
        private int splashLengthX = int.MaxValue;

        [Description("Should be filter parameter used together or not.")]
        public bool CoupledFiltering
        {
            get { return mCoupledFiltering; }
            set { mCoupledFiltering = value; }
        }
        private bool mCoupledFiltering = false;

        [Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
        public int MinDensityInPercent
        {
            get { return minDensityInPercent; }
            // Bounds 0 to 100. Keys set 70 or 50 here, and a value of 0 is one of the three zero
            // tests in CheckAndSetDefaultValues.
            set { minDensityInPercent = AuxMath.LimitValue<int>(value, 0, 100); }
        }
        private int minDensityInPercent = 0;

        [Description("Number of loops for \"snow shrink\" process step.")]
        public int SnowLoops
        {
            get { return mSnowLoops; }
            // Bounded to 1..3, while OpenLoops below accepts 0..3, so the snow step always gets at
            // least one loop but the open step can be set to none.
            set { mSnowLoops = AuxMath.LimitValue<int>(value, 1, 3); }
        }
        private int mSnowLoops = 1;

        [Description("Neighbourhood parameter for \"snow shrink\" process step.")]
        public int SnowNeighbourhood
        {
            get { return mSnowNeighbourhood; }
            set { mSnowNeighbourhood = AuxMath.LimitValue<int>(value, 1, 8); }
        }
        private int mSnowNeighbourhood = 4;

        [Description("Number of loops for \"open\" process step")]
        public int OpenLoops
        {
            get { return mOpenLoops; }
            set { mOpenLoops = AuxMath.LimitValue<int>(value, 0, 3); }
        }
        private int mOpenLoops = 1;

        [Description("Neighbourhood parameter for \"open\" process step")]
        public int OpenNeighbourhood
        {
            get { return mOpenNeighbourhood; }
            set { mOpenNeighbourhood = AuxMath.LimitValue<int>(value, 1, 8); }
        }
        private int mOpenNeighbourhood = 4;

        [Description("Erosion size for reference image.")]
        public int ReferenceImageErosionSize
        {
            get { return mReferenceImageErosionSize; }
            set
            {
                // Bounds 1..2. The call below is skipped while isDeserializing is true, so storing
                // a loaded value does not raise it; only sets made outside that window do. The
                // three setters that follow repeat this pattern.
                mReferenceImageErosionSize = AuxMath.LimitValue<int>(value, 1, 2);
                if (!isDeserializing) GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }
        private int mReferenceImageErosionSize = 2;

        [Description("Dilation size for reference image.")]
        public int ReferenceImageDilationSize
        {
            get { return mReferenceImageDilationSize; }
            set
            {
                mReferenceImageDilationSize = AuxMath.LimitValue<int>(value, 1, 2);
                if (!isDeserializing) GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }
        private int mReferenceImageDilationSize = 2;

        [Description("Erosion size for live image.")]
        public int LiveImageErosionSize
        {
            get { return mLiveImageErosionSize; }
            set
            {
                mLiveImageErosionSize = AuxMath.LimitValue<int>(value, 1, 2);
                if (!isDeserializing) GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }
        private int mLiveImageErosionSize = 2;

        [Description("Dilation size for live image.")]
        public int LiveImageDilationSize
        {
            get { return mLiveImageDilationSize; }
            set
            {
                mLiveImageDilationSize = AuxMath.LimitValue<int>(value, 1, 2);
                if (!isDeserializing) GD.SystemProvider.RaiseDeactivateInspectionEvent(false);
            }
        }
        private int mLiveImageDilationSize = 2;

        #endregion

        /// <summary>
        /// readonly fixes only the reference: the object is created with the setting and its
        /// properties stay writable. Its defaults differ from this class's own.
        /// </summary>
        public readonly nqHRDefectInspectionSettingMatrix MatrixSettings = new nqHRDefectInspectionSettingMatrix();
        /// <summary>
        /// Created the same way as MatrixSettings; its default table matches this class's.
        /// </summary>
        public readonly nqHRDefectInspectionSettingSecondary SecondarySettings = new nqHRDefectInspectionSettingSecondary();

        /// <summary>
        /// Keys are matched case-sensitively, and an unknown key or null matches no case and leaves
        /// every value unchanged. Example: "MEDIUM" sets MinHeight, SplashLength and MinWidth to 8
        /// and MinDensityInPercent to 70.
        /// </summary>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            switch (recipeKey)
            {
                case "SMALL":
                    // The chained assignment sets MinWidth first and passes the same 4 on to
                    // SplashLength and then MinHeight, each through its own setter.
                    MinHeight = SplashLength = MinWidth = 4;
                    MinDensityInPercent = 70;
                    break;
                case "MEDIUM":
                    MinHeight = SplashLength = MinWidth = 8;
                    MinDensityInPercent = 70;
                    break;
                case "LARGE":
                    MinHeight = SplashLength = MinWidth = 12;
                    MinDensityInPercent = 50;
                    break;
            }
        }

        /// <summary>
        /// Static and typed on the interface, so it can seed the main setting, MatrixSettings or
        /// SecondarySettings alike. A fresh instance always gets the key's values because all three
        /// tested properties start at 0. A null recipe throws NullReferenceException on the first
        /// read.
        /// </summary>
        public static void CheckAndSetDefaultValues(IHRDefectInspectionRecipe recipe, string recipeKey)
        {
            // All three must be zero: a recipe with MinWidth 0 and MinHeight 0 but density 30
            // keeps its values, and the splash lengths play no part in the test.
            if (recipe.MinWidth == 0 &&
                recipe.MinHeight == 0 &&
                recipe.MinDensityInPercent == 0)
            {
                recipe.SetRecipeDefaultValues(recipeKey);
            }
        }
    }

    /// <summary>
    /// Companion recipe with the same size, splash and density properties and bounds, but no
    /// morphology settings and no deserialization flag; its setters raise nothing.
    /// </summary>
    public class nqHRDefectInspectionSettingMatrix : IHRDefectInspectionRecipe
    {
        #region Propreties

        [Description("Minimum width of defect.")]
        public int MinWidth
        {
            get { return mMinWidth; }
            set { mMinWidth = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int mMinWidth = 0;

        [Description("Minimum height of defect.")]
        public int MinHeight
        {
            get { return mMinHeight; }
            set { mMinHeight = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int mMinHeight = 0;

        [Description("Minimum length of splashes in y direction.")]
        public int SplashLength
        {
            get { return splashLength; }
            set { splashLength = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int splashLength = 8;

        [Description("Minimum length of splashes in x direction.")]
        public int SplashLengthX
        {
            get { return splashLengthX; }
            set { splashLengthX = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int splashLengthX = int.MaxValue;

        [Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
        public int MinDensityInPercent
        {
            get { return minDensityInPercent; }
            set { minDensityInPercent = AuxMath.LimitValue<int>(value, 0, 100); }
        }
        private int minDensityInPercent = 0;

        #endregion

        /// <summary>
        /// Sizes are double the main setting's for each key (8, 16, 24 against 4, 8, 12), and
        /// MEDIUM uses density 50 instead of 70.
        /// </summary>
        public void SetRecipeDefaultValues(string recipeKey)
        {
            switch (recipeKey)
            {
                case "SMALL":
                    MinHeight = SplashLength = MinWidth = 8;
                    MinDensityInPercent = 70;
                    break;
                case "MEDIUM":
                    MinHeight = SplashLength = MinWidth = 16;
                    MinDensityInPercent = 50;
                    break;
                case "LARGE":
                    MinHeight = SplashLength = MinWidth = 24;
                    MinDensityInPercent = 50;
                    break;
            }
        }
    }

    /// <summary>
    /// Same properties and bounds as the matrix recipe, but its key defaults equal the main
    /// setting's: sizes 4, 8, 12 and densities 70, 70, 50.
    /// </summary>
    public class nqHRDefectInspectionSettingSecondary : IHRDefectInspectionRecipe
    {
        #region Propreties

        [Description("Minimum width of defect.")]
        public int MinWidth
        {
            get { return mMinWidth; }
            set { mMinWidth = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int mMinWidth = 0;

        [Description("Minimum height of defect.")]
        public int MinHeight
        {
            get { return mMinHeight; }
            set { mMinHeight = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int mMinHeight = 0;

        [Description("Minimum length of splashes in y direction.")]
        public int SplashLength
        {
            get { return splashLength; }
            set { splashLength = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int splashLength = 8;

        [Description("Minimum length of splashes in x direction.")]
        public int SplashLengthX
        {
            get { return splashLengthX; }
            set { splashLengthX = AuxMath.LimitValue<int>(value, 0, int.MaxValue); }
        }
        private int splashLengthX = int.MaxValue;

        [Description("Minimum density of defect in percent. (= area of defect pixels / area of bounding rectangle)")]
        public int MinDensityInPercent
        {
            get { return minDensityInPercent; }
            set { minDensityInPercent = AuxMath.LimitValue<int>(value, 0, 100); }
        }
        private int minDensityInPercent = 0;

        #endregion

        public void SetRecipeDefaultValues(string recipeKey)
        {
            switch (recipeKey)
            {
                case "SMALL":
                    MinHeight = SplashLength = MinWidth = 4;
                    MinDensityInPercent = 70;
                    break;
                case "MEDIUM":
                    MinHeight = SplashLength = MinWidth = 8;
                    MinDensityInPercent = 70;
                    break;
                case "LARGE":
                    MinHeight = SplashLength = MinWidth = 12;
                    MinDensityInPercent = 50;
                    break;
            }
        }
    }

    public class nqHRDefectInspectionZoneRecipe
    {
    }
}
