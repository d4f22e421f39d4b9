/*
 * Holds named flash-timing settings for the front (white), UV and two back lights, and clamps each
 * value on assignment to what the hardware's FPGA can produce. CreateDefault builds a collection
 * with two entries, and each entry starts with every light at the same delay and duration
 * defaults. Every Enabled getter reads the global hardware definition, so a light that is switched
 * on still reports off when the machine lacks it. The duration setters check the FPGA type on each
 * call and pick one of two schemes. One snaps the value to the 6.4 µs grid, and the other clamps
 * it to a fixed 40–200 range.
 */
using AuxiliaryFunctions;
using System;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Xml.Serialization;
using TubeContracts.Hardware;

namespace TubeBase
{
  [SuppressMessage("code quality", "IDE0067:Dispose objects before losing scope", Justification = "ObservableDictionary internal objects are disposped on replace/remove/clear so it's false positive, need settings refactoring")]
  public class nqIlluminationSettings : nqBaseInspectionSettings<nqIlluminationSetting>
  {
    /// <summary>
    /// Keys of the two entries that CreateDefault adds. Both entries start as separately
    /// constructed objects with identical defaults.
    /// </summary>
    public const string DefaultSettingsName = "DEFAULT";
    public const string EagleViewSettingsName = "EAGLEVIEW";

    /// <summary>
    /// Returns settings with the defaults set
    /// </summary>
    /// <returns></returns>
    [SuppressMessage("code quality", "IDISP001:Dispose created", Justification = "ObservableDictionary internal objects are disposped on replace/remove/clear so it's false positive, need settings refactoring")]
    public static nqIlluminationSettings CreateDefault()
    {
      // Each pair in the initializer becomes an Add call on the base collection, so the two keys
      // must differ.
      return new nqIlluminationSettings
      {
        { DefaultSettingsName, new nqIlluminationSetting() },
        { EagleViewSettingsName, new nqIlluminationSetting() }
      };
    }
  }

  /// <summary>
  /// Header class for the xml storable light setup
  /// </summary>
  public class nqIlluminationSetting : nqBaseInspectionSetting, IIlluminationSettings
  {
    /// <summary>
    /// Step of the duration grid. RoundedToPreciseDuration walks multiples of this step to turn a
    /// whole-microsecond value into the nearest grid value at or above it.
    /// </summary>
    public const double FlashDurationIncrementInMicrons = 6.4;
    public const uint MinimumFlashDuration = 0; // FPGA 5M570 control

    /// <summary>
    /// Read again on every validation call, so the validation scheme follows the current hardware
    /// definition, but values already stored are not revalidated.
    /// </summary>
    private bool IsFpga5M570 => GD.SystemSettings.HardwareDefinition.HasFpgaType5M570;

    #region uvLight
    private int uvLightFlashDelay_us = flashDelayDefaultValue;
    private uint uvLightFlashDuration_us = flashDurationDefaultValue;
    private uint uvLightMaxDuration_us = maxDurationDefaultUV;

    /// <summary>
    /// The getter ANDs the stored flag with the hardware check, while the setter stores the raw
    /// flag. On a machine without the front light, setting true still reads back false, although
    /// FrontLightEnabled returns true.
    /// </summary>
    public bool WhiteLightEnabled
    {
      get => frontLightEnabled && GD.SystemSettings.HardwareDefinition.HasMainFrontLight;
      set => frontLightEnabled = value;
    }
    public int WhiteLightFlashDelay_us
    {
      get => frontLightFlashDelay_us;
      set {
        // Validation runs only when the new value differs from the stored one, and the stored
        // value is already validated. Assigning the current value is therefore a no-op.
        if (value != frontLightFlashDelay_us)
        {
          frontLightFlashDelay_us = GetValidFlashDelay(value);
        }
      }
    }
    public uint WhiteLightFlashDuration_us
    {
      get => frontLightFlashDuration_us;
      set {
        if (value != frontLightFlashDuration_us)
        {
          // The max argument is passed, but the clamping range comes from the FPGA branch inside
          // GetValidFlashDuration.
          frontLightFlashDuration_us = GetValidFlashDuration(value, frontLightMaxDuration_us);
        }
      }
    }
    public uint WhiteLightMaxDuration_us
    {
      get => frontLightMaxDuration_us;
      set {
        if (value != frontLightMaxDuration_us)
        {
          // The maximum is stored without validation. Changing it does not re-clamp a duration
          // that is already stored.
          frontLightMaxDuration_us = value;
        }
      }
    }

    public bool UVLightEnabled
    {
      get => uvLightEnabled && GD.SystemSettings.HardwareDefinition.HasMainUVLight;
      set => uvLightEnabled = value;
    }
    public int UVLightFlashDelay_us
    {
      get => uvLightFlashDelay_us;
      set {
        if (value != uvLightFlashDelay_us)
        {
          uvLightFlashDelay_us = GetValidFlashDelay(value);
        }
      }
    }
    public uint UVLightFlashDuration_us
    {
      get => uvLightFlashDuration_us;
      set {
        if (value != uvLightFlashDuration_us)
        {
          uvLightFlashDuration_us = GetValidFlashDuration(value, uvLightMaxDuration_us);
        }
      }
    }
    public uint UVLightMaxDuration_us
    {
      get => uvLightMaxDuration_us;
      set {
        if (value != uvLightMaxDuration_us)
        {
          uvLightMaxDuration_us = value;
        }
      }
    }

    public bool BackLight1Enabled
    {
      get => backLight1Enabled && GD.SystemSettings.HardwareDefinition.HasMainBackLight;
      set => backLight1Enabled = value;
    }
    public int BackLight1FlashDelay_us
    {
      get => backLight1FlashDelay_us;
      set {
        if (value != backLight1FlashDelay_us)
        {
          backLight1FlashDelay_us = GetValidFlashDelay(value);
        }
      }
    }
    public uint BackLight1FlashDuration_us
    {
      get => backLight1FlashDuration_us;
      set {
        if (value != backLight1FlashDuration_us)
        {
          backLight1FlashDuration_us = GetValidFlashDuration(value, backLight1MaxDuration_us);
        }
      }
    }
    public uint BackLight1MaxDuration_us
    {
      get => backLight1MaxDuration_us;
      set {
        if (value != backLight1MaxDuration_us)
        {
          backLight1MaxDuration_us = value;
        }
      }
    }

    public bool BackLight2Enabled
    {
      get => backLight2Enabled && GD.SystemSettings.HardwareDefinition.HasMainBackLight2;
      set => backLight2Enabled = value;
    }
    public int BackLight2FlashDelay_us
    {
      get => backLight2FlashDelay_us;
      set {
        if (value != backLight2FlashDelay_us)
        {
          backLight2FlashDelay_us = GetValidFlashDelay(value);
        }
      }
    }
    public uint BackLight2FlashDuration_us
    {
      get => backLight2FlashDuration_us;
      set {
        if (value != backLight2FlashDuration_us)
        {
          backLight2FlashDuration_us = GetValidFlashDuration(value, backLight2MaxDuration_us);
        }
      }
    }
    public uint BackLight2MaxDuration_us
    {
      get => backLight2MaxDuration_us;
      set {
        if (value != backLight2MaxDuration_us)
        {
          backLight2MaxDuration_us = value;
        }
      }
    }
    #endregion uvLight

    #region frontLight
    /// <summary>
    /// Only the front light defaults to enabled. The UV and both back-light flags further down
    /// start false.
    /// </summary>
    private bool frontLightEnabled = true;
    private int frontLightFlashDelay_us = flashDelayDefaultValue;
    private uint frontLightFlashDuration_us = flashDurationDefaultValue;
    private uint frontLightMaxDuration_us = maxDurationDefault;
    #endregion frontLight

    #region backLight
    private int backLight1FlashDelay_us = flashDelayDefaultValue;
    private uint backLight1FlashDuration_us = flashDurationDefaultValue;
    private uint backLight1MaxDuration_us = maxDurationDefault;
    private int backLight2FlashDelay_us = flashDelayDefaultValue;
    private uint backLight2FlashDuration_us = flashDurationDefaultValue;
    private uint backLight2MaxDuration_us = maxDurationDefault;
    #endregion backLight

    #region FpgaWiper
    private bool uvLightEnabled;
    private bool backLight1Enabled;
    private bool backLight2Enabled;
    #endregion FpgaWiper

    /// <summary>
    /// Returns the raw flag with no hardware check, unlike WhiteLightEnabled.
    /// </summary>
    public bool FrontLightEnabled => this.frontLightEnabled;
    public int FrontLightFlashDelayInMicrons => frontLightFlashDelay_us;
    /// <summary>
    /// Reports the stored whole-microsecond duration as its grid value. The default 45 reports
    /// 44.8.
    /// </summary>
    public double FrontLightFlashDurationInMicrons => RoundedToPreciseDuration(frontLightFlashDuration_us);

    /// <summary>
    /// Calculates estimated precise since the rounding is done with 6.4µs intervals.
    /// </summary>
    /// <param name="rounded"></param>
    /// <returns></returns>
    public static double RoundedToPreciseDuration(uint rounded)
    {
      // Starts at one step, so an input of 0 still yields 6.4.
      double precise = FlashDurationIncrementInMicrons;
      // The loop is capped at 200, the larger of the two maximum defaults. After 198.4 the next
      // step, 204.8, ends the loop, so any input above 198 returns 204.8.
      for (; precise < Math.Max(maxDurationDefaultUV, maxDurationDefault); precise = precise + FlashDurationIncrementInMicrons)
      {
        // Stops at the first step whose rounded value reaches the input. For 45 the steps run 6.4,
        // 12.8 … 44.8, and Round(44.8) = 45 stops the loop there.
        if (Math.Round(precise) >= (double)rounded) break;
      }
      // Rounding to one decimal removes the error that builds up from repeated floating-point
      // addition, so 7 × 6.4 returns exactly 44.8.
      return Math.Round(precise, 1);
    }

    public int UVLightFlashDelayInMicrons => this.uvLightFlashDelay_us;
    public double UVLightFlashDurationInMicrons => RoundedToPreciseDuration(uvLightFlashDuration_us);

    public int BackLight1FlashDelayInMicrons => this.backLight1FlashDelay_us;
    public double BackLight1FlashDurationInMicrons => RoundedToPreciseDuration(backLight1FlashDuration_us);

    public int BackLight2FlashDelayInMicrons => this.backLight2FlashDelay_us;
    public double BackLight2FlashDurationInMicrons => RoundedToPreciseDuration(backLight2FlashDuration_us);

    private int exposureTimeOffsetInMicrons = 0;
    public int ExposureTimeOffsetInMicrons
    {
      get => this.exposureTimeOffsetInMicrons;
      set => this.exposureTimeOffsetInMicrons = value;
    }

    /// <summary>
    /// Lower clamp for durations when the FPGA is not the 5M570 type.
    /// </summary>
    private const uint minimumExposureTime = 40;

    /// <summary>
    /// Upper clamp for durations when the FPGA is not the 5M570 type.
    /// </summary>
    private const uint maxDurationBefore5M570 = 200;
    /// <summary>
    /// Basically value used to request 255 from the new FPGA, but 200 is what XE15 uses, GD.Hardware
    /// </summary>
    private const int maxDurationDefaultUV = 200;
    /// <summary>
    /// Default maximum for the front and back lights. The UV light uses maxDurationDefaultUV
    /// instead.
    /// </summary>
    private const int maxDurationDefault = 100;
    private const int minDurationDefault = 40;
    /// <summary>
    /// Starting duration for every light. On the 5M570 it is already on the grid, since Round(44.8)
    /// = 45.
    /// </summary>
    private const int flashDurationDefaultValue = 45;
    private const int flashDelayDefaultValue = -25;

    /// <summary>
    /// On a 5M570 FPGA the duration is snapped to the grid. Otherwise it is clamped to 40–200, so
    /// 30 becomes 40 and 250 becomes 200.
    /// </summary>
    private uint GetValidFlashDuration(uint value, uint max = 255)
    {
      if (IsFpga5M570)
      {
        // Zero is kept as zero here, because RoundedToPreciseDuration would otherwise turn it into
        // 6.
        if (value == 0) return 0;
        return GetValidInputDurations(value);
      }
      return AuxMath.LimitValue(value, minimumExposureTime, maxDurationBefore5M570);
    }

    /// <summary>
    /// validates newly arrived setting and maps it to an actual valid value obtainable by the fpga
    /// </summary>
    /// <param name="inputValue"></param>
    /// <returns></returns>
    private uint GetValidInputDurations(uint inputValue)
    {
      if (inputValue <= 0)
        return 0;
      // Rounds the grid value back to whole microseconds. For example, 50 maps to 51.2 and is
      // stored as 51, and 250 maps to 204.8 and is stored as 205.
      return (uint)Math.Round(RoundedToPreciseDuration(inputValue));
    }

    private int GetValidFlashDelay(int value)
    {
      // The delay may be negative. It is passed to AuxMath.LimitValue with bounds -100 and 1000.
      return AuxMath.LimitValue(value, -100, 1000);
    }
  }
}
