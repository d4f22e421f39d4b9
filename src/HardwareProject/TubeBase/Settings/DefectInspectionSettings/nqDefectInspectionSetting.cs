/*
 * Defect inspection parameters: a grid of GridX by GridY blocks, a neighbourhood radius around a
 * defective block, and how many defective blocks that neighbourhood must hold. Each setter passes
 * its value to AuxMath.LimitValue with fixed bounds, and the upper bound for DefectsInRadius comes
 * from the square that SearchRadius spans.
 */
using System.ComponentModel;
using System.Xml.Serialization;
using AuxiliaryFunctions;

namespace TubeBase
{
    public class nqDefectInspectionSetting : nqBaseInspectionSetting
    {
        /// <summary>
        /// <para>
        /// величина кол-ва блоков по x
        /// </para>
        /// </summary>
        public int GridX
        {
            get {
                    return mGridX;
                }
            set {
                    mGridX = AuxMath.LimitValue(value, 1, 32);
                }
        }
        private int mGridX = 7;

        /// <summary>
        /// <para>
        /// величина кол-ва блоков по y
        /// </para>
        /// </summary>
        public int GridY
        {
            get {
                    return mGridY;
                }
            set {
                    mGridY = AuxMath.LimitValue(value, 1, 32);
                }
        }
        private int mGridY  = 7;

        /// <summary>
        /// <para>
        /// величина радиуса окрестности дефектного блока соседних дефектным
        /// </para>
        /// </summary>
        public int SearchRadius
        {
            get {
                    return mSearchRadius;
                }
            set 
                {
                    // After the radius changes, the stored DefectsInRadius is checked again
                    // against the new bound, which is 1 at radius 0.
                    mSearchRadius = AuxMath.LimitValue(value, 0, 2);
                    CheckAndSetDefectsInRadius(mDefectsInRadius);
                }
        }
        private int mSearchRadius = 1;

        [Bindable(true)]
        public int DefectsInRadius
        {
            get 
                {
                    return mDefectsInRadius;
                }
            set
                {
                    CheckAndSetDefectsInRadius(value);
                }
        }

        private int mDefectsInRadius  = 4;

        private void CheckAndSetDefectsInRadius(int aValue)
        {
            // A radius r spans a (2r+1) by (2r+1) square: radius 0 gives 1, radius 1 gives 9,
            // radius 2 gives 25 blocks.
            int CheckMaxValue = (2 * mSearchRadius + 1) * (2 * mSearchRadius + 1);
            mDefectsInRadius = AuxMath.LimitValue(aValue, 1, CheckMaxValue);
        }
    }
}
