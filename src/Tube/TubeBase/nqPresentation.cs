/*
 * Collects screen geometry once, in a static constructor, for layout code elsewhere. It works out
 * the primary and secondary monitor bounds and the primary monitor's physical pixels per
 * millimetre. It starts from hard-coded defaults and then replaces them with values queried from
 * Windows Forms, GDI and the display-device enumeration. The properties derive simple layout facts
 * from the stored rectangles.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using TubeInterop;
using TubeSystem;
using TubeUtilities;

namespace TubeBase
{
  /// <summary>
  /// This static class isolates anything relevant to presentation.
  /// In future, should the main presentation processed be changed into wpf, this static class may then provide everything in there.
  /// The name origines from the word "Windows Presentation Foundation".
  /// </summary>
  public static class nqPresentation
  {
    public static readonly Rectangle PrimaryMonitorRectangle;
    public static readonly Rectangle SecondaryMonitorRectangle;
    public static readonly double RealPrimaryMonitor_X_px_mm;
    public static readonly double RealPrimaryMonitor_Y_px_mm;
    public static readonly int MinimizedWindowIconTop;

    static nqPresentation( )
    {
      // Each static readonly field is given a default first and then reassigned from the real
      // screens further down.
      PrimaryMonitorRectangle = new Rectangle( 0, 0, 1024, 768 );
      SecondaryMonitorRectangle = new Rectangle( 1024, 0, 1680, 1050 );
      RealPrimaryMonitor_X_px_mm = 72.0;
      RealPrimaryMonitor_Y_px_mm = 72.0;
      MinimizedWindowIconTop = PrimaryMonitorRectangle.Height - 64; // manually measured 

      {
        // First() throws if no screen reports itself as primary, which fails the type initializer.
        Screen primaryScreen = Screen.AllScreens.Where( screen => screen.Primary ).First( );
        PrimaryMonitorRectangle = primaryScreen.Bounds;
        // This is recomputed from the real height. Example: a 1080 px tall primary gives 1016.
        MinimizedWindowIconTop = PrimaryMonitorRectangle.Height - 64;

        Screen secondaryScreen = primaryScreen;
        if( tsProductionLicense.IsMultiMonitorSupportEnabled )
        {
          // Without the multi-monitor license, or with only one screen, the secondary rectangle
          // equals the primary, which SecondMonitorAvailable relies on.
          secondaryScreen = Screen.AllScreens.FirstOrDefault( screen => !screen.Equals( primaryScreen ) ) ?? primaryScreen;
        }
        SecondaryMonitorRectangle = secondaryScreen.Bounds;

        IntPtr deviceContext = Gdi32.CreateDC( "DISPLAY", primaryScreen.DeviceName, null, IntPtr.Zero );
        int verticalSize_mm = Gdi32.GetDeviceCaps( deviceContext, Gdi32.DeviceCap.VERTSIZE );
        int horizontalSize_mm = Gdi32.GetDeviceCaps( deviceContext, Gdi32.DeviceCap.HORZSIZE );
        int verticalResolution_px = Gdi32.GetDeviceCaps( deviceContext, Gdi32.DeviceCap.VERTRES );
        int horizontalResolution_px = Gdi32.GetDeviceCaps( deviceContext, Gdi32.DeviceCap.HORZRES );

        User32.DISPLAY_DEVICE displayDevice = default( User32.DISPLAY_DEVICE );
        displayDevice.cb = Marshal.SizeOf( displayDevice );
        // cb must hold the struct size before the call. If a DeviceID comes back, the size in mm
        // from GetSizeForDevID replaces the GDI-reported size, using the second
        // backslash-separated segment of the ID.
        User32.EnumDisplayDevices( primaryScreen.DeviceName, 0u, ref displayDevice, 0u );
        if( !string.IsNullOrEmpty( displayDevice.DeviceID ) )
        {
          nqHardwareHelperLib.GetSizeForDevID( displayDevice.DeviceID.Split( '\\' )[1], out horizontalSize_mm, out verticalSize_mm );
        }

        // Example: 1920 px over 527 mm gives about 3.64 px/mm.
        RealPrimaryMonitor_X_px_mm = (double)horizontalResolution_px / (double)horizontalSize_mm;
        RealPrimaryMonitor_Y_px_mm = (double)verticalResolution_px / (double)verticalSize_mm;
        Gdi32.DeleteDC( deviceContext );
      }
    }

    public static bool SecondMonitorAvailable
    {
      get
      {
        return PrimaryMonitorRectangle != SecondaryMonitorRectangle;
      }
    }

    public static bool PrimaryMonitorIsLandscape
    {
      get
      {
        return PrimaryMonitorRectangle.Width >= PrimaryMonitorRectangle.Height;
      }
    }

    public static int LaneButtonLeftOffset
    {
      get
      {
        // Centers a 1024 px wide strip. Example: width 1920 gives (1920 - 1024) / 2 = 448; widths
        // below 1024 give a negative offset.
        return ( PrimaryMonitorRectangle.Width - 1024 ) / 2;
      }
    }
  }
}
