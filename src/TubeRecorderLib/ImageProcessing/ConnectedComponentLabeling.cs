/*
 * Runs a pluggable connected component labeling and keeps the number of labels it reports. When
 * GenerateRegions is set, each label from 1 to LabelCount is turned into a byte mask, 0 on pixels
 * carrying that label and 255 elsewhere, and the mask is handed to a new Region. Each mask scans
 * the whole label image again, so the work grows with label count times image size.
 */
using System;
using System.Collections.Generic;

namespace TubeBase.ImageProcessing
{
    public class ConnectedComponentLabeling : ImageTask
    {
        #region Constructor

        public ConnectedComponentLabeling(IConnectedComponentLabeling ccl)
        {
            this.ccl = ccl;
        }

        #endregion

        #region Objects

        protected IConnectedComponentLabeling ccl;

        protected List<Region> regions = new List<Region>();

        public List<Region> Regions
        {
            get { return regions; }
        }

        #endregion

        #region Properties

        public bool GenerateRegions { get; set; }

        public int LabelCount { get; set; }

        #endregion

        public override void Execute(IntPtr sourceImagePointer, IntPtr targetImagePointer, int stride, int width, int height)
        {
            int strideApplied = 0;
            // The labeler fills the target with labels and reports through strideApplied the line
            // length used for the mask.
            LabelCount = ccl.Execute(sourceImagePointer, targetImagePointer, stride, width, height, ref strideApplied);

            // Regions are cleared only after this check, so with GenerateRegions off the list
            // keeps the regions from the last run that built them.
            if (GenerateRegions == false)
            {
                return;
            }

            regions.Clear();
            byte[] mask = new byte[strideApplied * height];
            // Label 0 never gets a region because counting starts at 1.
            for (int label = 1; label <= LabelCount; label++)
            {
                unsafe
                {
                    // Labels are read from the target as one int per pixel.
                    int* labels = (int*)targetImagePointer;
                    for (int i = 0; i < mask.Length; i++)
                        mask[i] = (byte)(labels[i] == label ? 0 : 255);
                    fixed (byte* maskPointer = mask)
                        regions.Add(new Region((IntPtr)maskPointer, strideApplied, width, height, 0, 0, int.MaxValue));
                }
            }
        }
    }
}
