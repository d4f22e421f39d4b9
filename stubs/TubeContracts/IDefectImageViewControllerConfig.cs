// Stand-in for the maker's TubeContracts assembly: IDefectImageViewControllerConfig, whether and where the defect image window shows.
using System;
using System.Windows;

namespace TubeContracts.Configuration
{
    public interface IDefectImageViewControllerConfig
    {
        bool ShowDefectImageWindow { get; }

        Rect DefectImageWindowBounds { get; set; }

        event Action<bool> ShowDefectImageWindowChanged;
    }
}
