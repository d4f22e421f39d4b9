/*
 * Keeps separate traversing camera calibration point lists for two scan modes, keyed "NORMAL" and
 * "ALT1", and picks the active list through GD.Settings.WebViewingSettingKeyName on each access.
 * It converts between stepper position in steps and image x position in pixels in both directions.
 * With no points it uses a plain resolution scale, and with one point it scales the offset from
 * that point. With more points it interpolates linearly between the bracketing pair and uses the
 * nearest end point outside the covered range. It also provides per-section x offsets and a y
 * correction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;

using TubeContracts.Configuration;

namespace TubeBase
{
  public class nqTraversingCameraCalibrationPositions
  {
    private class SupportingPoint
    {
      public int Position { get; set; }
      public int Offset { get; set; }
    }

    /// <summary>
    /// Only these two keys exist, so a WebViewingSettingKeyName matching neither makes the
    /// dictionary getters below throw KeyNotFoundException.
    /// </summary>
    [XmlIgnore]
    private Dictionary<string, List<nqTraversingCameraCalibrationPosition>> supportingPoints =
      new Dictionary<string, List<nqTraversingCameraCalibrationPosition>>()
        {
            {"NORMAL", new List<nqTraversingCameraCalibrationPosition>()},
            {"ALT1", new List<nqTraversingCameraCalibrationPosition>()}
        };

    public nqTraversingCameraCalibrationPositions()
    {
      // Default of 5.0 mm, which stays in place unless it is assigned later or a deserialized
      // value replaces it.
      this.StepperMotorEndPointToleranceInMillimeter = 5.0;
    }

    public double StepperMotorEndPointToleranceInMillimeter { get; set; }

    [XmlIgnore]
    public List<nqTraversingCameraCalibrationPosition> SupportingPoints
    {
      get
      {
        return this.supportingPoints[GD.Settings.WebViewingSettingKeyName];
      }
      set
      {
        this.supportingPoints[GD.Settings.WebViewingSettingKeyName] = value;
      }
    }

    /// <summary>
    /// This and SupportingPointsAlt1 are the serialized forms, while the mode-dependent
    /// SupportingPoints and YOffset are XML-ignored views routed to them.
    /// </summary>
    public List<nqTraversingCameraCalibrationPosition> SupportingPointsNormal
    {
      get
      {
        return this.supportingPoints["NORMAL"];
      }
      set
      {
        // A null value clears the existing list, so this setter never stores null.
        if (value == null)
        {
          this.supportingPoints["NORMAL"].Clear();
          return;
        }

        this.supportingPoints["NORMAL"] = value;
      }
    }

    public List<nqTraversingCameraCalibrationPosition> SupportingPointsAlt1
    {
      get
      {
        return this.supportingPoints["ALT1"];
      }
      set
      {
        if (value == null)
        {
          this.supportingPoints["ALT1"].Clear();
          return;
        }

        this.supportingPoints["ALT1"] = value;
      }
    }

    public int YOffsetNormal { get; set; }

    public int YOffsetAlt1 { get; set; }

    [XmlIgnore]
    public int YOffset
    {
      get
      {
        // Any key other than the normal scan mode key selects the Alt1 offset.
        if (GD.Settings.WebViewingSettingKeyName == nqUserSettings.ScanModeNormalSettingsKeyName)
        {
          return this.YOffsetNormal;
        }

        return this.YOffsetAlt1;
      }
      set
      {
        if (GD.Settings.WebViewingSettingKeyName == nqUserSettings.ScanModeNormalSettingsKeyName)
        {
          this.YOffsetNormal = value;
          return;
        }

        this.YOffsetAlt1 = value;
      }
    }

    [XmlIgnore]
    public bool HasSupportingPoints
    {
      get
      {
        if (this.SupportingPoints.Count > 0)
        {
          return true;
        }

        return false;
      }
    }

    [XmlIgnore]
    public bool ConsiderYPositionEntriesForPositioning { get; set; }

    /// <summary>
    /// Create a clone of "CalibrationPositions" that can be manipulated during recording
    /// </summary>
    private List<SupportingPoint> CreateLivePositions()
    {
      List<SupportingPoint> Results = new List<SupportingPoint>();

      List<nqTraversingCameraCalibrationPosition> points = this.supportingPoints[GD.Settings.WebViewingSettingKeyName];

      if (points.Count < 1)
      {
        return null;
      }

      // Points are taken in XPosition order, with negated offsets, and the point that comes first
      // in stored order, not necessarily the smallest XPosition, gets offset 0.
      foreach (nqTraversingCameraCalibrationPosition position in points.OrderBy(x => x.XPosition).ToList())
      {
        SupportingPoint spp = new SupportingPoint();

        spp.Position = position.XPosition;
        spp.Offset = -position.XOffset;

        if (ReferenceEquals(points[0], position))
        {
          spp.Offset = 0;
        }

        Results.Add(spp);
      }
      return Results;
    }

    /// <summary>
    /// Gets the imagePosition from the traversing steppers motor x position with using the calibration positions.
    /// </summary>    
    public int ImagePositionFromStepperPosition(double stepperPosition, ITraversingCameraConfiguration settings)
    {
      // Sorted by steps, so the bracketing neighbours are the last of the smaller subset and the
      // first of the bigger one.
      List<nqTraversingCameraCalibrationPosition> calibrationPoints = this.supportingPoints[GD.Settings.WebViewingSettingKeyName].OrderBy(x => x.XTraverse_steps).ToList();

      if (calibrationPoints.Count < 1)
      {
        // Example: 1000 steps with motor resolution 0.1 and camera resolution 0.2 give 500 px, and
        // with SwapXPosition and width 2048 this becomes 2047 - 500 = 1547. The cast truncates
        // toward zero.
        double imagePosition = settings.StepperMotorResolution * stepperPosition / settings.StripeCameraResolution;
        if (settings.SwapXPosition)
        {
          imagePosition = settings.ReferenceImageWidth - 1 - imagePosition;
        }
        return (int)imagePosition;
      }
      
      if (calibrationPoints.Count == 1)
      {
        return CalculateImagePositionFromSingleSupportingPoint(calibrationPoints[0], stepperPosition, settings);
      }

      //// calibration points are available

      nqTraversingCameraCalibrationPosition exactMatch = calibrationPoints.Where(x => x.XTraverse_steps == stepperPosition).FirstOrDefault();

      if (exactMatch != null)
      {  // exact match - no interpolation necessary
        return exactMatch.CorrectedXPosition;
      }

      List<nqTraversingCameraCalibrationPosition> smallerPositions = calibrationPoints.Where(x => x.XTraverse_steps < stepperPosition).ToList();

      // Below the first point, the nominal scale is applied from that point, not the slope between
      // points.
      if (smallerPositions.Count == 0)
      {
        //return first point - not applicable for linear extrapolation
        return CalculateImagePositionFromSingleSupportingPoint(calibrationPoints[0], stepperPosition, settings);
      }

      List<nqTraversingCameraCalibrationPosition> biggerPositions = calibrationPoints.Where(x => x.XTraverse_steps > stepperPosition).ToList();

      // Above the last point, the nominal scale is likewise applied from the last point.
      if (biggerPositions.Count == 0)
      {
        //return last point - not applicable for linear extrapolation
        return CalculateImagePositionFromSingleSupportingPoint(calibrationPoints[calibrationPoints.Count - 1], stepperPosition, settings);
      }

      //Linear Intrapolation
      nqTraversingCameraCalibrationPosition Item1 = smallerPositions[smallerPositions.Count - 1];
      nqTraversingCameraCalibrationPosition Item2 = biggerPositions[0];

      int positionDiff = Item2.CorrectedXPosition - Item1.CorrectedXPosition;

      // stepperPosition is a double, so the division is floating point. Example: 100 steps at 200
      // px and 300 steps at 600 px, with input 150, give factor 0.25 and 200 + 400 * 0.25 = 300.
      double factor = ((stepperPosition - Item1.XTraverse_steps) / (Item2.XTraverse_steps - Item1.XTraverse_steps));

      return (int)(Item1.CorrectedXPosition + (positionDiff * factor));     

    }

    protected int CalculateImagePositionFromSingleSupportingPoint(nqTraversingCameraCalibrationPosition position, double stepperPosition, ITraversingCameraConfiguration settings)
    {
      // Example: point at 1000 steps and 500 px, resolutions 0.1 and 0.2, and input 1200 give an
      // offset of 100 px and a result of 600, or 400 when SwapXPosition reverses the direction.
      double offsetInPixels = (stepperPosition - position.XTraverse_steps) * settings.StepperMotorResolution / settings.StripeCameraResolution;
      return (int)(position.CorrectedXPosition + (settings.SwapXPosition ? -offsetInPixels : offsetInPixels));
    }

    /// <summary>
    /// Get the Traversing cameras stepper x position from the imageposition with using the list of CalibrationPoints
    /// </summary>
    public double StepperPositionFromImagePosition(int imageXPosition, ITraversingCameraConfiguration settings)
    {
      // Inverse of ImagePositionFromStepperPosition, so the points are sorted by corrected image
      // position.
      List<nqTraversingCameraCalibrationPosition> calibrationPoints = this.supportingPoints[GD.Settings.WebViewingSettingKeyName].OrderBy(x => x.CorrectedXPosition).ToList();

      int imgPosition = settings.SwapXPosition ? settings.ReferenceImageWidth - 1 - imageXPosition : imageXPosition;

      if (calibrationPoints.Count < 1)
      {
        // Inverts the scale used with no points, e.g. 500 px with camera 0.2 and motor 0.1 gives
        // 1000 steps.
        return settings.StripeCameraResolution * imgPosition / settings.StepperMotorResolution;
      }

      if (calibrationPoints.Count == 1)
      {
        return CalculateStepperPositionFromSingleSupportingPoint(calibrationPoints[0], imageXPosition, settings);        
      }

      //// calibration points are available

      nqTraversingCameraCalibrationPosition exactMatch = calibrationPoints.Where(x => x.CorrectedXPosition == imageXPosition).FirstOrDefault();
      if (exactMatch != null)
        return exactMatch.XTraverse_steps;      

      List<nqTraversingCameraCalibrationPosition> smallerPositions = calibrationPoints.Where(x => x.CorrectedXPosition < imageXPosition).OrderBy(x => x.CorrectedXPosition).ToList();

      if (smallerPositions.Count == 0)
      {
        //return first point - not applicable for linear extrapolation
        return CalculateStepperPositionFromSingleSupportingPoint(calibrationPoints[0], imageXPosition, settings);
      }

      List<nqTraversingCameraCalibrationPosition> biggerPositions = calibrationPoints.Where(x => x.CorrectedXPosition > imageXPosition).OrderBy(x => x.CorrectedXPosition).ToList();

      if (biggerPositions.Count == 0)
      {
        //return last point - not applicable for linear extrapolation
        return CalculateStepperPositionFromSingleSupportingPoint(calibrationPoints[calibrationPoints.Count - 1], imageXPosition, settings);
      }

      //Linear Intrapolation
      nqTraversingCameraCalibrationPosition Item1 = smallerPositions[smallerPositions.Count - 1];
      nqTraversingCameraCalibrationPosition Item2 = biggerPositions[0];

      int stepDiff = Item2.XTraverse_steps - Item1.XTraverse_steps;

      // The cast avoids integer division. Example: 200 px at 100 steps and 600 px at 300 steps,
      // with image 300, give factor 0.25 and 150 steps.
      double factor = (double)(imageXPosition - Item1.CorrectedXPosition) / (Item2.CorrectedXPosition - Item1.CorrectedXPosition);

      return Item1.XTraverse_steps + (stepDiff * factor);
    }

    protected double CalculateStepperPositionFromSingleSupportingPoint(nqTraversingCameraCalibrationPosition position, int imageXPosition, ITraversingCameraConfiguration settings)
    {
      // Example: point at 500 px and 1000 steps, image 600, camera 0.2 and motor 0.1 give 200
      // steps, so 1200, or 800 when swapped.
      double offsetInSteps = (imageXPosition - position.CorrectedXPosition) * settings.StripeCameraResolution / settings.StepperMotorResolution;
      return position.XTraverse_steps + (settings.SwapXPosition ? -offsetInSteps : offsetInSteps);
    }

    /// <summary>
    /// Returns the XOffset of the last point at or left of x in XPosition order.
    /// </summary>
    public int GetXOffsetFromEntryBefore(int x, bool suppressFirst)
    {
      List<nqTraversingCameraCalibrationPosition> OrderedCalibrationPoints =
        this.supportingPoints[GD.Settings.WebViewingSettingKeyName].OrderBy(e => e.XPosition).ToList();

      int LastValidIndex = -1;

      for (int i = 0; i < OrderedCalibrationPoints.Count; i++)
      {
        if (OrderedCalibrationPoints[i].XPosition <= x)
        {
          LastValidIndex = i;
          continue;
        }
        // The list is sorted, so the first point beyond x ends the search.
        break;
      }

      // && binds before ||, so the result is 0 when no point lies at or before x, or when only the
      // first does and suppressFirst is set. Example: points at 100 with offset 3 and 500 with
      // offset 7 give 3 for x 300 (0 with suppressFirst), 7 for x 600 and 0 for x 50.
      if ((LastValidIndex == -1) || (LastValidIndex == 0) && suppressFirst)
      {
        return 0;
      }

      return OrderedCalibrationPoints[LastValidIndex].XOffset;
    }

    public int CalculateYPosition(int yInput)
    {
      CreateLivePositions();

      List<nqTraversingCameraCalibrationPosition> calibrationPoints = this.supportingPoints[GD.Settings.WebViewingSettingKeyName];

      if (calibrationPoints.Count < 1)
      {
        return yInput;
      }

      //// calibration points are available for this section
      nqTraversingCameraCalibrationPosition calibrationPositionFirst = calibrationPoints[0];

      // Uses the first point in stored order, whose YOffset reads the shared global setting.
      return yInput + calibrationPositionFirst.YOffset;
    }
  }
}
