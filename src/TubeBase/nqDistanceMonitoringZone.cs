/*
 * Measures where one zone's edge lies in a live image and checks the offset against tolerances.
 * Each zone holds a reference and a live gray-value profile over a rectangle centered on a
 * reticle. A zone with two or more reticles also builds a partner for the second reticle, whose
 * profiles the master processes and reads directly. Reference profiles must be processed first,
 * because live processing is shifted by registrationX and given the matching reference profile.
 * One MeasurementResult per zone is reused by every call.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using DomainObjects.Inspection;
using Native;
using TubeBase.GrayValueProfile;
using TubeContracts.Configuration;
using TubeContracts.Enums;
using TubeContracts.Inspection;

namespace TubeBase;

/// <summary>
/// Distance monitoring zone with all its needed components.
/// It will only do measurements after the SetupZones have been called at least once with required image reference
/// </summary>
public class nqDistanceMonitoringZone
{
    /// <summary>
    /// Result returned after measuring
    /// </summary>
    public class MeasurementResult
    {
        /// <summary>
        /// Lower and upper bounds of the accepted difference, filled from the negative and positive
        /// tolerance; values equal to a bound count as inside.
        /// </summary>
        private double leftToleranceInMillimeter;
        private double rightToleranceInMillimeter;

        public MeasurementResult(double leftToleranceInMillimeter, double rightToleranceInMillimeter)
        {
            // Until a measurement sets them, the error is Unknown and the difference NaN, so a
            // fresh result reports Failed.
            this.MeasurementError = MeasurementFailure.Unknown;
            this.DifferenceInMillimeter = double.NaN;
            this.leftToleranceInMillimeter = leftToleranceInMillimeter;
            this.rightToleranceInMillimeter = rightToleranceInMillimeter;
        }

        public double DifferenceInMillimeter
        {
            get; private set;
        }

        public double MeasuredDistance
        {
            get; set;
        }

        public MeasurementFailure MeasurementError
        {
            get; set;
        }

        public bool Succeeded
        {
            get
            {
                return MeasurementError == MeasurementFailure.NoError;
            }
        }

        public bool Failed
        {
            get
            {
                return MeasurementError != MeasurementFailure.NoError;
            }
        }

        public string CsvString
        {
            get; private set;
        }

        /// <summary>
        /// Returns a string that can be displayed on the GUI
        /// </summary>
        /// <param name="succeeded"></param>
        /// <param name="error"></param>
        /// <param name="differenceInMillimeter"></param>
        /// <returns></returns>
        public static string ToDisplayString(bool succeeded, MeasurementFailure error, double differenceInMillimeter)
        {
            // Any failure other than out-of-tolerance shows only the enum's integer value after
            // "ERR#"; an out-of-tolerance result still shows its distance.
            if (!succeeded && error != MeasurementFailure.PositionOutOfThreshold)
            {
                return string.Format("ERR#{0}", (int)error);
            }

            if (GD.SystemSettings.bMetric)
            {
                // The third format section makes zero show as "+0.00"; this text uses the current
                // culture, unlike the CSV string.
                return string.Format("{0} mm", differenceInMillimeter.ToString("+0.00;-0.00;+0.00"));
            }
            else
            {
                return string.Format("{0} Inch", (differenceInMillimeter / 25.4).ToString("+0.000;-0.000;+0.000")); // 25.4 mm = 1 inch; display with higher resolution
            }
        }

        public void SetDifferenceInMillimeter(double differenceInMillimeter)
        {
            DifferenceInMillimeter = differenceInMillimeter;

            // Example: bounds -0.5 and +0.5 with a difference of 0.62 give PositionOutOfThreshold.
            // A NaN difference fails both comparisons and so counts as NoError.
            if (differenceInMillimeter < leftToleranceInMillimeter || differenceInMillimeter > rightToleranceInMillimeter)
            {
                MeasurementError = MeasurementFailure.PositionOutOfThreshold;
            }
            else
            {
                MeasurementError = MeasurementFailure.NoError;
            }
        }

        /// <summary>
        /// Returns string that can be displayed on the GUI, when this instance is valid.
        /// </summary>
        /// <returns></returns>
        public string ToDisplayString()
        {
            return ToDisplayString(Succeeded, MeasurementError, DifferenceInMillimeter);
        }

        public void CreateCsvString(int zoneId, double processingTimeInMilliseconds)
        {
            // Zone id, error code padded to two digits, and the signed difference with two
            // decimals in invariant culture, so the decimal point cannot clash with the separator;
            // e.g. -0.4 gives "-0.40".
            CsvString = string.Format("{0};{1};{2}", zoneId, ((int)MeasurementError).ToString("00"), DifferenceInMillimeter.ToString("+0.00;-0.00;+0.00", CultureInfo.InvariantCulture));
        }
    }

    private MeasurementData measurementData;
    private nqDistanceMonitoringZone partner;
    /// <summary>
    /// NaN means no baseline yet. Only the single-zone path stores a measured edge here, and a
    /// failed live edge search resets it.
    /// </summary>
    private double previousDistance = double.NaN;
    private GrayValueProfile1D profileReferenceImage;
    private GrayValueProfile1D profileLiveImage;

    private MeasurementResult result;
    /// <summary>
    /// Holds previousDistance across the two remeasure calls; it starts at 0.0, not NaN.
    /// </summary>
    private double previousDistanceSaveForReMeasure = 0.0;

    /// <summary>
    /// Keeps the master in partner and builds profiles for reticle index 1. Its own measurementData
    /// and result stay null, so the master drives all processing of its profiles.
    /// </summary>
    public nqDistanceMonitoringZone(nqDistanceMonitoringZone partner)
    {
        this.partner = partner;
        Init(partner.measurementData, 1);
    }

    public nqDistanceMonitoringZone(MeasurementData measurementData)
    {
        this.measurementData = measurementData;
        result = new MeasurementResult(measurementData.NegativeToleranceInMillimeter, measurementData.PositiveToleranceInMillimeter);

        Init(measurementData, 0);

        // measurementData must already be assigned here, since the partner constructor reads it
        // through the master.
        if (measurementData.Reticles.Count > 1) // If Partner exists
        {
            partner = new nqDistanceMonitoringZone(this);
        }
    }

    private bool IsMaster
    {
        get
        {
            return measurementData != null;
        }
    }

    public bool IsSingleZone
    {
        get
        {
            return measurementData.Reticles.Count <= 1;
        }
    }

    public int Id
    {
        get { return measurementData.Id; }
    }

    /// <summary>
    /// Saves the baseline, then measures the previous image so a single zone without a baseline
    /// takes one from it. ReMeasureFinalRun must follow; alone it would restore the initial 0.0,
    /// which would then act as a real baseline.
    /// </summary>
    public void ReMeasureFirstRun(ExclusiveNativeBuffer liveImage, int registrationX, bool rotate)
    {
        previousDistanceSaveForReMeasure = this.previousDistance;
        DoMeasure(liveImage, registrationX, rotate, -1);
    }

    public MeasurementResult ReMeasureFinalRun(ExclusiveNativeBuffer liveImage, int registrationX, bool rotate)
    {
        MeasurementResult returnValue = DoMeasure(liveImage, registrationX, rotate, -1);
        // Restoring keeps the remeasure pair from altering the baseline later DoMeasure calls use.
        this.previousDistance = previousDistanceSaveForReMeasure;
        return returnValue;
    }

    public MeasurementResult DoMeasure(ExclusiveNativeBuffer liveImage, int registrationX, bool rotate, int repeatIndex)
    {
        Stopwatch sw = new Stopwatch();
        sw.Start();

        // A failed live edge search leaves the edge-search error from ProcessProfile in result and
        // drops the baseline, so a single zone re-establishes it on its next success.
        if (!ProcessProfile(profileLiveImage, liveImage, false, rotate, registrationX, profileReferenceImage))
        {
            sw.Stop();
            measurementData.SetResult(result.Failed, result.ToDisplayString(), repeatIndex);
            this.previousDistance = double.NaN;
            result.CreateCsvString(measurementData.Id, sw.Elapsed.TotalMilliseconds);
            return result;
        }

        result.MeasuredDistance = profileLiveImage.BestEdge.Distance;

        double distanceForMeasurement;

        // Two-reticle zones never record a measured edge in previousDistance, so they always take
        // this branch and measure against the partner's edge in the same image.
        if (double.IsNaN(this.previousDistance))
        {
            // first, so difference is zero by definition

            if (IsSingleZone)
            {
                sw.Stop();
                result.MeasurementError = MeasurementFailure.NoError;
                // The first single-zone measurement only records the baseline and reports "---".
                measurementData.SetResult(false, "---", repeatIndex); // single zone is never an error, as it is used after initialization... so it should not create an error message; info is: "---"
                this.previousDistance = result.MeasuredDistance;
                result.CreateCsvString(measurementData.Id, sw.Elapsed.TotalMilliseconds);
                return result;
            }

            if (!ProcessProfile(partner.profileLiveImage, liveImage, true, rotate, registrationX, partner.profileReferenceImage))
            {
                sw.Stop();
                measurementData.SetResult(result.Failed, result.ToDisplayString(), repeatIndex);
                result.CreateCsvString(measurementData.Id, sw.Elapsed.TotalMilliseconds);
                return result;
            }

            distanceForMeasurement = partner.profileLiveImage.BestEdge.Distance;
        }
        else
        {
            distanceForMeasurement = this.previousDistance;
        }

        // Pixel difference times camera resolution gives millimeters. Example: baseline 120 px,
        // edge 123 px, 0.05 mm per pixel gives +0.15 mm, then checked against the tolerances.
        result.SetDifferenceInMillimeter((profileLiveImage.BestEdge.Distance - distanceForMeasurement) * GD.Settings.CameraResolution_mm);
        sw.Stop();
        measurementData.SetResult(result.Failed, result.ToDisplayString(), repeatIndex);
        result.CreateCsvString(measurementData.Id, sw.Elapsed.TotalMilliseconds);
        return result;
    }

    public bool ProcessReferenceImageProfile(ExclusiveNativeBuffer referenceImage, bool isPartner, bool rotate)
    {
        return ProcessProfile(isPartner ? partner.profileReferenceImage : profileReferenceImage, referenceImage, isPartner, rotate);
    }

    /// <summary>
    /// Returns the shared result: the main-edge error on failure, else the partner's outcome when a
    /// partner exists, else NoError.
    /// </summary>
    public MeasurementResult ProcessReferenceImageProfile(ExclusiveNativeBuffer referenceImage, bool rotate)
    {
        if (!ProcessProfile(profileReferenceImage, referenceImage, false, rotate))
        {
            return result;
        }
        else if (IsMaster && partner != null)
        {
            ProcessProfile(partner.profileReferenceImage, referenceImage, true, rotate);
        }
        else
        {
            this.result.MeasurementError = MeasurementFailure.NoError;
        }
        return result;
    }

    public GrayValueProfile1D GetReferenceProfile(bool isPartner)
    {
        return isPartner
            ? partner.profileReferenceImage
            : profileReferenceImage;
    }

    /// <summary>
    /// Evaluation mode comes from this.measurementData, so this runs on the master even for partner
    /// profiles. A missing best edge sets the error matching isPartner; a main-profile success
    /// leaves the error for the caller to set, while a partner success clears it.
    /// </summary>
    private bool ProcessProfile(GrayValueProfile1D profile, ExclusiveNativeBuffer image, bool isPartner, bool rotate = false, int shiftX = 0, GrayValueProfile1D referenceProfile = null)
    {
        profile.Process(image, GD.SystemSettings.DistanceMonitoringConfiguration, this.measurementData.EvaluationMode, rotate, shiftX, referenceProfile);

        if (profile.BestEdge == null)
        {
            result.MeasurementError = isPartner
                ? MeasurementFailure.EdgeSearchInPartnerImageFailed
                : MeasurementFailure.EdgeSearchInImageFailed;
            return false;
        }

        if (isPartner)
        {
            result.MeasurementError = MeasurementFailure.NoError;
        }

        return true;
    }

    /// <summary>
    /// Reference and live profiles share one rectangle; the orientation picks a vertical or
    /// horizontal profile.
    /// </summary>
    private void Init(IMeasurementData measurementData, int reticleIndex)
    {
        bool isVertical = measurementData.Orientation == MeasurementOrientation.Vertical;

        IReticleData reticle = measurementData.ReticlesGeneric[reticleIndex];

        profileReferenceImage = CreateProfile(reticle, isVertical);
        profileLiveImage = CreateProfile(reticle, isVertical);
    }

    private GrayValueProfile1D CreateProfile(IReticleData reticle, bool isVertical)
    {
        if (isVertical)
        {
            return new GrayValueProfile1DVertical(RectangleFromReticle(reticle));
        }
        else
        {
            return new GrayValueProfile1DHorizontal(RectangleFromReticle(reticle));
        }
    }

    private Rectangle RectangleFromReticle(IReticleData reticle)
    {
        // Centers the area on the reticle. Example: location (200, 100), area 41 by 20 gives x =
        // 200 - 20 = 180 and y = 90, so columns 180 to 220 surround 200.
        int x = reticle.Location.X - reticle.ProcessingAreaWidth / 2;
        int y = reticle.Location.Y - reticle.ProcessingAreaHeight / 2;
        int width = reticle.ProcessingAreaWidth;
        int heigth = reticle.ProcessingAreaHeight;

        return new Rectangle(x, y, width, heigth);
    }
}
