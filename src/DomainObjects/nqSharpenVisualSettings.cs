/*
 * Holds a collection type of sharpening settings and a setting with Amount and Width.
 */
using System;
using System.ComponentModel;
using AuxiliaryFunctions;

namespace TubeBase
{
    public class nqSharpenVisualSettings : nqBaseInspectionSettings<nqSharpenVisualSetting>
    {
    }

    public class nqSharpenVisualSetting : nqBaseInspectionSetting
    {
        private Double mAmount;
        [Description("Amount of sharpening, same as CenterBias.")]
        public Double Amount
        {
            get
            {
                return mAmount;
            }
            set
            {
                // Both setters pass the value through LimitValue with bounds 0 and Double.MaxValue
                // before storing it.
                mAmount = value.LimitValue<Double>(0, Double.MaxValue);
            }
        }

        private Double mWidth;
        [Description("Width of sharpening effect.")]
        public Double Width
        {
            set
            {
                mWidth = value.LimitValue<Double>(0, Double.MaxValue);
            }
            get
            {
                return mWidth;
            }
        }
    }
}
