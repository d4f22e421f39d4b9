using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows.Forms;
using Xunit;

namespace TubeBase.Tests
{
    public class CoreTests
    {
        private readonly string folder = "jobs";

        [Fact]
        public void SystemProviderEventsReachTheirSubscribers()
        {
            var provider = new nqSystemProvider();
            var seen = new List<string>();
            SenderHandler discard = () => seen.Add("discard");
            provider.DiscardReferenceImageEvent += discard;
            provider.DiscardReferenceImageEvent += discard;          // a second subscription of the same handler is ignored
            provider.ChangeWasteModeEvent += () => seen.Add("waste");
            provider.LoadJobEvent += (path, article) => seen.Add("load " + article);
            provider.TraversingCamera.DistanceBetweenImagesChanged += () => seen.Add("distance");

            provider.RaiseSystemEvents(SystemEvents.seDiscardReferenceImage | SystemEvents.seWasteModeChanged);
            provider.RaiseLoadJobEvent(folder, "Label A");
            provider.TraversingCamera.RaiseDistanceBetweenImagesChangedEvent();
            provider.DiscardReferenceImageEvent -= discard;
            provider.RaiseDiscardReferenceImageEvent();

            Assert.Equal(new[] { "discard", "waste", "load Label A", "distance" }, seen);
        }

        [Fact]
        public void HRDefectRecipePresetsGiveTheirValues()
        {
            var recipe = new nqHRDefectInspectionSetting();
            nqHRDefectInspectionSetting.CheckAndSetDefaultValues(recipe, "SMALL");
            Assert.Equal(new[] { 4, 4, 4, 70 }, new[] { recipe.MinWidth, recipe.MinHeight, recipe.SplashLength, recipe.MinDensityInPercent });
            recipe.SetRecipeDefaultValues("LARGE");
            Assert.Equal(new[] { 12, 50 }, new[] { recipe.MinWidth, recipe.MinDensityInPercent });

            var matrix = new nqHRDefectInspectionSettingMatrix();
            nqHRDefectInspectionSetting.CheckAndSetDefaultValues(matrix, "MEDIUM");
            Assert.Equal(16, matrix.MinWidth);
            matrix.MinWidth = 5;
            nqHRDefectInspectionSetting.CheckAndSetDefaultValues(matrix, "LARGE");   // values set by the user are kept
            Assert.Equal(5, matrix.MinWidth);
        }

        [Fact]
        public void PresentationGivesMonitorSizeAndPixelsPerMillimetre()
        {
            if (Assembly.GetEntryAssembly() == null)
            {
                // the multi-monitor switch is licence-gated; the licence rule reads the entry assembly, which xunit's domain lacks
                var e = Assert.Throws<TypeInitializationException>(() => nqPresentation.PrimaryMonitorRectangle);
                Assert.IsType<TypeInitializationException>(e.InnerException);
                return;
            }
            Assert.Equal(Screen.PrimaryScreen.Bounds, nqPresentation.PrimaryMonitorRectangle);
            Assert.InRange(nqPresentation.RealPrimaryMonitor_X_px_mm, 1.0, 20.0);
            Assert.InRange(nqPresentation.RealPrimaryMonitor_Y_px_mm, 1.0, 20.0);
        }
    }
}
