/*
 * Builds a multi-page A4 PDF roll report from a roll's defect history and saves it under the
 * reports directory, returning the full path. The first page has the header, a summary of counters
 * and the reference image. The second page has the per-lane chart, followed by a per-lane defect
 * table. The third page holds the inspection settings text. The reference image, counters and
 * settings are read from the shared GD state at call time, so the report reflects the current
 * settings rather than those active during the roll.
 */
namespace TubeBase
{
  using Brilato.Pdf;
  using Brilato.Pdf.Charts;
  using System;
  using System.Data;
  using System.Drawing;
  using System.IO;
  using System.Linq;
  using TubePDF;
  using TubePDFHistory;
  using TubeResources;
  using TubeRollHistory;

  public static class nqPdfReportCreator
  {

    /// <summary>
    /// Returns the saved file path. All drawing is collected in the document first, and
    /// SaveAllPagesToDocument must run before SaveToFile.
    /// </summary>
    public static string CreatePdfReport( TubeRollHistory.PdfRollDefectHistory rollDefectHistoryToCreateReportFrom, string jobNameForReport, string rollNumber,Brilato.Pdf.PdfTextLanguage PrefferedLanguage )
    {
      // Create DefectImage
      System.Drawing.Bitmap referenceImage = null;
      // The image step runs only when a reference with a non-zero row and column count exists;
      // otherwise referenceImage stays null and page 1 gets no picture.
      if( GD.Memory.mReference != null
        && GD.Memory.mReference.ColumnsInUse > 0
        && GD.Memory.mReference.RowsInUse > 0 )
      {
        referenceImage = GD.Memory.mReference.ToBitmap( false, null, null );

        // The order is rotate, then mask, then crop, so exclusion masks and the crop rectangle
        // both apply to the image as it is shown live, after any rotation.
        if( GD.Settings.RotateLiveImage )
        {
          referenceImage.RotateFlip( RotateFlipType.Rotate180FlipNone );
        }

        // exclusion regions
        if( GD.Production.RunFineInspection && GD.Settings.ExclusionRegions != null )
        {
          foreach( var exclusionRegion in GD.Settings.ExclusionRegions )
          {
            // Exclusion regions are painted in the visualization colour only when fine inspection
            // runs; coarse-only reports show the plain reference.
            TubeBase.nqMaskBitmap.ApplyMask( referenceImage, nqConst.ExclusionRegionVisualizationColor, exclusionRegion.GetMask() );
          }
        }

        // crop
        Rectangle rectangle = new Rectangle(
                           GD.Settings.LeftOffsetInReferenceImage,
                           0,
                           GD.Settings.StripeWidthTotalNumberOfUsedPixels,
                           referenceImage.Height );

        // Keeps the full image height and takes a horizontal slice starting at
        // LeftOffsetInReferenceImage that is StripeWidthTotalNumberOfUsedPixels wide.
        referenceImage = referenceImage.Clone( rectangle, referenceImage.PixelFormat );
      }

      // Create Stamp
      DateTime now = DateTime.Now;
      // Gives a timestamp like yyyy-MM-dd HH:mm for the page text; the file name later uses the
      // same time with dashes in place of the space and colon.
      String stamp = now.Year.ToString( "0000" ) + "-" + now.Month.ToString( "00" ) + "-" + now.Day.ToString( "00" ) + " " + now.Hour.ToString( "00" ) + ":" + now.Minute.ToString( "00" );

      // Get Report Parameters
      int labelLineCounter = rollDefectHistoryToCreateReportFrom.LabelLineCounter;
      int labelCounter = rollDefectHistoryToCreateReportFrom.LabelCounterTotal;
      int labelBadCounter = rollDefectHistoryToCreateReportFrom.GetDefectiveLabelCounterTotal( GD.Settings.CountLabelsAsBadWhenInspectionIsOff );
      // Worked example: 3 bad of 120 labels gives 2.5, printed as "2.50". Because the division is
      // on doubles, a labelCounter of 0 yields NaN or Infinity instead of throwing.
      double labelBadCounterPercent = ((double)labelBadCounter / (double)labelCounter) * 100;
      String labelBadCounterPercentStr = labelBadCounterPercent.ToString( "0.00" );

      // Create PDF Document
      PdfDocument document = new PdfDocument( PdfDocumentFormat.A4 );
      // The header band is 2 cm and the footer band is 1 cm, each with 0.25 cm margins. Company
      // name and three address lines are stacked on the left.
      PdfPageHeader header = document.CreateHeaderInCentimeters( 2, 0.25, 0.25 );
      header.LeftContent.Value = GD.SystemSettings.CompanyName + "\n" + GD.SystemSettings.AddressLine1 + "\n" + GD.SystemSettings.AddressLine2 + "\n" + GD.SystemSettings.AddressLine3;
      PdfImage logo = null;
      string logoFilename = Path.Combine( TubeSystem.nqDirectory.pathRenlatixConfig, TubeSystem.nqFile.CompanyLogoFileName );
      // The logo is optional; a missing file leaves the right header content null.
      if( File.Exists( logoFilename ) )
      {
        logo = document.NewImage( logoFilename );
      }
      header.RightContent.Value = logo;
      PdfPageFooter footer = document.CreateFooterInCentimeters( 1, 0.25, 0.25 );
      footer.LeftContent.Value = string.Format( "Roll Report created by TubeScan {0}. Sample Vision Company.", TubeSystem.nqTubeScanVersion.TubeScanVersion );
      // The page-number placeholder is wrapped as a $PAGEMOFN("...")$ token around the localized
      // "page M of N" text.
      footer.RightContent.Value = "$PAGEMOFN(\"" + UserMessages.PAGE_M_OF_N + "\")$";

      PdfTextFont fontTitle = header.LeftContent.Font;
      PdfTextFont fontText = new PdfTextFont( "Verdana", 10 );
      // The large title uses the header font at twice its em height, and the section headline uses
      // it in bold; body text is fixed Verdana 10.
      PdfTextFont fontLargeTitle = new PdfTextFont( fontTitle.Name, 2f * fontTitle.EmHeightInPoints );
      PdfTextFont fontHead = new PdfTextFont( fontTitle.Name, fontTitle.EmHeightInPoints, System.Drawing.FontStyle.Bold );

      // Page 1

      PdfPage page1 = document.NewPage();

      string title = "TubeScan " + UserMessages.ROLL_REPORT;

      // The title box is exactly one large-font line high at the top of the inner area. The
      // summary text box below starts at that offset.
      PdfArea title1Area = new PdfArea( document, page1.PageInnerArea.PosX, page1.PageInnerArea.PosY, page1.PageInnerArea.Width, fontLargeTitle.LineSpacingInPoints );
      PdfTextArea title1 = new PdfTextArea( fontLargeTitle, Color.Black, title1Area, ContentAlignment.TopCenter, title, PrefferedLanguage );
      page1.Add( title1 );

      // ElementAt(0) takes the most recent operator and throws if RecentOperators is empty.
      string reportContent = "\n"
        + UserMessages.OPERATOR + ": " + GD.SystemSettings.RecentOperators.ElementAt( 0 ) + "\n"
        + UserMessages.MACHINE_NUMBER + ": " + GD.SystemSettings.MachineNumber + "\n"
        + UserMessages.TIME + ": " + stamp + "\n\n"
        + UserMessages.JOB + ": " + jobNameForReport + "\n"
        + UserMessages.ROLL_NUMBER + ": " + rollNumber + "\n\n"
        + UserMessages.NUMBER_OF_LABELS_TOTAL + ": " + labelCounter + "\n"
        + UserMessages.NUMBER_OF_LABELS_PER_LANE + ": " + labelLineCounter + "\n"
        + UserMessages.NUMBER_OF_DEFECT_LABELS_TOTAL + ": " + labelBadCounter + " (" + labelBadCounterPercentStr + " %)";

      // The summary fills from below the title down to half the inner height, leaving the lower
      // half for the reference image.
      PdfArea reportContentArea = new PdfArea( document, page1.PageInnerArea.PosX, page1.PageInnerArea.PosY + fontLargeTitle.LineSpacingInPoints, page1.PageInnerArea.Width, page1.PageInnerArea.Height / 2 - fontLargeTitle.LineSpacingInPoints );
      PdfTextArea reportText = new PdfTextArea( fontText, Color.Black, reportContentArea, ContentAlignment.TopLeft, reportContent, PrefferedLanguage );
      page1.Add( reportText );

      // Picture
      if( referenceImage != null )
      {
        PdfUserImage imageArea = document.NewUserImage( referenceImage );
        // The image occupies the bottom half of page 1 at full inner width.
        page1.AddContent( imageArea, 0, page1.PageInnerArea.Height / 2, page1.PageInnerArea.Width, page1.PageInnerArea.Height / 2 );
      }

      // Page 2

      PdfPage page2 = document.NewPage();

      // Draw Chart

      if( labelLineCounter > 0 )
      {
        // The lane chart is only drawn when LabelLineCounter is positive; otherwise page 2 starts
        // with the table alone.
        PdfLaneChart labelLaneChart = new PdfRollDefectHistoryChart( page2, 0, 0, page2.PageInnerArea.Width, page2.PageInnerArea.Height, GD.Settings.NumberOfLanes, rollDefectHistoryToCreateReportFrom );

        labelLaneChart.SaveToDocument();
      }

      // Calculate LabelLane Defect Values
      DataTable dataTable = new DataTable();
      dataTable.Columns.Add( UserMessages.LANE_ID, typeof( int ) );
      dataTable.Columns.Add( UserMessages.NUMBER_OF_DEFECTS_ABSOLUTE, typeof( int ) );
      dataTable.Columns.Add( UserMessages.NUMBER_OF_DEFECTS_PERCENT, typeof( double ) );

      // One row per configured lane, with a 1-based lane ID. Example: 5 bad of 40 labels in lane 0
      // gives row (1, 5, 12.5). A lane with 0 labels gives NaN or Infinity for the percent.
      for( int i = 0; i < GD.Settings.NumberOfLanes; i++ )
      {
        int labelCounterLane = rollDefectHistoryToCreateReportFrom.GetLabelCounterOfLane( i );
        int labelBadCounterLane = rollDefectHistoryToCreateReportFrom.GetDefectiveLabelCounterOfLane( i, GD.Settings.CountLabelsAsBadWhenInspectionIsOff );

        DataRow row = dataTable.NewRow();
        row[0] = i + 1;
        row[1] = labelBadCounterLane;
        row[2] = (double)labelBadCounterLane / (double)labelCounterLane * 100;

        dataTable.Rows.Add( row );
      }

      // Draw Lane Defect Table

      PdfTableDescription tableDesc = new PdfTableDescription();
      // Data columns map one-to-one onto PDF columns by index, keeping the DataTable's names and
      // types.
      for( int c = 0; c < dataTable.Columns.Count; c++ )
      {
        tableDesc.Add( new PdfColumnDesc()
        {
          PdfColumnName = dataTable.Columns[c].ColumnName,
          DataColumnIdx = c,
          PdfColumnIdx = c,
          DataColumnType = dataTable.Columns[c].DataType,
        } );
      }

      // The table is created with the header font and a row count equal to the lane count; 3.0 is
      // passed straight to the library.
      PdfTable tableLaneDefectHistory = document.NewTable( fontTitle, dataTable.Rows.Count, dataTable.Columns.Count, 3.0, tableDesc );
      tableLaneDefectHistory.ImportDataTable( dataTable, 0, 0, 0, dataTable.Rows.Count );

      // Header and last-footer rows are styled and filled below even though visibility is switched
      // off here.
      tableLaneDefectHistory.VisibleHeaders = false;
      tableLaneDefectHistory.VisibleLastFooters = false;
      tableLaneDefectHistory.FirstHeadersRow.SetColors( Color.White, Color.Black );
      tableLaneDefectHistory.FootersRow.SetColors( Color.White, Color.Black );
      tableLaneDefectHistory.SetBorders( Color.Black, 1, BorderType.AllDocument );
      tableLaneDefectHistory.SetColors( Color.Black, Color.White );

      // The three columns get equal relative widths.
      tableLaneDefectHistory.SetColumnsWidth( new int[] { 1, 1, 1 } );

      for( int c = 0; c < dataTable.Columns.Count; c++ )
      {
        tableLaneDefectHistory.FirstHeadersRow[c].SetContent( dataTable.Columns[c].ColumnName );
      }

      // The footer totals come from the whole-roll counters computed earlier, not from summing the
      // lane rows, and reuse the same "0.00" percent string.
      tableLaneDefectHistory.FootersRow[0].SetContent( UserMessages.TOTAL );
      tableLaneDefectHistory.FootersRow[1].SetContent( labelBadCounter );
      tableLaneDefectHistory.FootersRow[2].SetContent( labelBadCounterPercentStr );

      // Lane percentages are shown with two decimals to match the footer.
      tableLaneDefectHistory.Columns[2].SetContentFormat( "{0:0.00}" );

      tableLaneDefectHistory.SaveToDocument();

      // Page 3

      PdfPage page3 = document.PdfPages[2];
      String content = UserMessages.INSPECTION_SETTINGS;

      // The settings block sits in the bottom quarter of page 3. The headline takes 1.5 lines, the
      // inspection type takes 2.5 lines, and the detailed settings fill the rest.
      double heightHeadline = 1.5 * fontHead.LineSpacingInPoints;
      PdfArea insettingArea = new PdfArea( document, page3.PageInnerArea.PosX, page3.PageInnerArea.PosY + page3.PageInnerArea.Height * 3 / 4, page3.PageInnerArea.Width, heightHeadline );
      PdfTextArea insetting = new PdfTextArea( fontHead, Color.Black, insettingArea, ContentAlignment.TopLeft, content, PrefferedLanguage );
      page3.Add( insetting );

      // define general inspection settings
      string inspectionMode;
      // Coarse wins over fine for the mode label when both flags are set.
      if( GD.Production.RunCoarseInspection )
      {
        inspectionMode = "Coarse Inspection";
      }
      else if( GD.Production.RunFineInspection )
      {
        inspectionMode = "Fine Inspection";
      }
      else
      {
        inspectionMode = UserMessages.NO_INSPECTION;
      }
      string stringSettingType = UserMessages.INSPECTION_TYPE + ": " + inspectionMode + "\n";

      double heightTypeText = 2.5 * fontTitle.LineSpacingInPoints;
      PdfArea insettingTypeArea = new PdfArea( document, page3.PageInnerArea.PosX, page3.PageInnerArea.PosY + page3.PageInnerArea.Height * 3 / 4 + heightHeadline, page3.PageInnerArea.Width, heightTypeText );
      PdfTextArea insettingType = new PdfTextArea( fontText, Color.Black, insettingTypeArea, ContentAlignment.TopLeft, stringSettingType, PrefferedLanguage );
      page3.Add( insettingType );

      string stringSetting = null;

      // Each settings line reads as "label: key name (values separated by semicolons)".
      if( GD.Production.RunCoarseInspection )
      {
        stringSetting = string.Format( "{0}: {1} ({2}; {3}; {4}; {5})\n",
          UserMessages.DEFECT_SIZE,
          GD.Settings.DefectInspectionSettingKeyName,
          GD.Settings.DefectInspectionSetting.GridX,
          GD.Settings.DefectInspectionSetting.GridY,
          GD.Settings.DefectInspectionSetting.SearchRadius,
          GD.Settings.DefectInspectionSetting.DefectsInRadius );
        stringSetting += string.Format( "{0}: {1} ({2}; {3}; {4})\n",
          UserMessages.BRIGHTNESS,
          GD.Settings.LightInspectionSettingKeyName,
          GD.Settings.LightInspectionSetting.LightToleranceRed,
          GD.Settings.LightInspectionSetting.LightToleranceGreen,
          GD.Settings.LightInspectionSetting.LightToleranceBlue );
        stringSetting += string.Format( "{0}: {1} ({2}; {3}; {4})\n",
          UserMessages.COLOR_SENSITIVITY,
          GD.Settings.ColorInspectionSettingKeyName,
          GD.Settings.ColorInspectionSetting.ColorToleranceRed,
          GD.Settings.ColorInspectionSetting.ColorToleranceGreen,
          GD.Settings.ColorInspectionSetting.ColorToleranceBlue );
      }
      // This block assigns rather than appends, so when both flags are set only the fine values
      // appear. With neither flag set, stringSetting stays null.
      if( GD.Production.RunFineInspection )
      {
        stringSetting = string.Format( "{0}: {1} ({2}; {3}; {4})\n",
          UserMessages.DEFECT_SIZE,
          GD.Settings.HRDefectInspectionSettingKeyName,
          GD.Settings.HRDefectInspectionSetting.MinWidth,
          GD.Settings.HRDefectInspectionSetting.MinHeight,
          GD.Settings.HRDefectInspectionSetting.MinDensityInPercent );
        stringSetting += string.Format( "{0}: {1} ({2}; {3}; {4})\n",
          UserMessages.BRIGHTNESS,
          GD.Settings.HRLightInspectionSettingKeyName,
          GD.Settings.HRLightInspectionSetting.LightToleranceRed,
          GD.Settings.HRLightInspectionSetting.LightToleranceGreen,
          GD.Settings.HRLightInspectionSetting.LightToleranceBlue );
        stringSetting += string.Format( "{0}: {1} ({2}; {3}; {4})\n",
          UserMessages.COLOR_SENSITIVITY,
          GD.Settings.HRColorInspectionSettingKeyName,
          GD.Settings.HRColorInspectionSetting.ColorToleranceRed,
          GD.Settings.HRColorInspectionSetting.ColorToleranceGreen,
          GD.Settings.HRColorInspectionSetting.ColorToleranceBlue );
      }
      // Height is the remaining quarter minus the headline and type boxes, so the three boxes tile
      // the bottom quarter exactly.
      PdfArea insettingStringArea = new PdfArea( document, page3.PageInnerArea.PosX, page3.PageInnerArea.PosY + page3.PageInnerArea.Height * 3 / 4 + heightHeadline + heightTypeText, page3.PageInnerArea.Width, page3.PageInnerArea.Height / 4 - heightHeadline - heightTypeText );
      PdfTextArea insettingString = new PdfTextArea( fontText, Color.Black, insettingStringArea, ContentAlignment.TopLeft, stringSetting, PrefferedLanguage );
      page3.Add( insettingString );

      // Create Files
      document.SaveAllPagesToDocument();

      // Create a file name from job name,roll number and time stamp
      string jobNameInFileName = jobNameForReport.Replace( " ", "" );
      jobNameInFileName = jobNameInFileName.Replace( "_", "" );
      jobNameInFileName = jobNameInFileName.ToUpper();
      string rollNumberInFileName = rollNumber.Replace( " ", "" );
      rollNumberInFileName = rollNumberInFileName.Replace( "_", "" );
      rollNumberInFileName = rollNumberInFileName.ToUpper();
      string stampInFileName = now.Year.ToString( "0000" ) + "-" + now.Month.ToString( "00" ) + "-" + now.Day.ToString( "00" ) + "-" + now.Hour.ToString( "00" ) + "-" + now.Minute.ToString( "00" );
      string outFileName = "REPORT_" + jobNameInFileName + "_" + rollNumberInFileName + "_" + stampInFileName + ".pdf";
      outFileName = TubeSystem.nqDirectory.pathReports + "\\" + outFileName;

      // Two reports for the same job and roll within the same minute get the same name.
      document.SaveToFile( outFileName );

      return outFileName;
    }
  }
}
