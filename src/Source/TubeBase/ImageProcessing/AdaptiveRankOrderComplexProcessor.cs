using System;

namespace TubeBase.ImageProcessing
{
    public class AdaptiveRankOrderComplexProcessor : IKernelProcessor
    {
        public byte Process(Kernel kernel)
        {
            byte[] pixels = kernel.Data;
            byte[] data = (byte[])pixels.Clone();
            int n = data.Length; // number of points in the data set
            Array.Sort(data);

            byte min = data[0];
            int diff = data[data.Length - 1] - min;

            // to prevent division by zero
            if (diff == 0)
            {
                return data[n / 2]; //median of data
            }

            int k = (int)Math.Sqrt(n);
            int N = k * (k - 1);

            double[] ptuplel = new double[N];
            double total = 0;
            int differenceCount = 0;

            for (int i = 0; i < k; i++) 
            {
                for (int j = 0; j < k - 1; j++) 
                {
                    int position = i * k + j;   //horizontal
                    int difference = pixels[position + 1] - pixels[position];
                    total += difference;
                    ptuplel[differenceCount++] = difference;
                }
            }

            //calculate the average ptuplel value
            double average = total / N;    //compute mean of the ptuplel values

            //standard deviation of the ptuplel values
            double ptuplelStandardDeviation = 0;

            for (int i = 0; i < N; i++)
            {
                ptuplelStandardDeviation += Math.Pow((ptuplel[i] - average), 2);
            }
            ptuplelStandardDeviation /= N;
            ptuplelStandardDeviation = Math.Sqrt(ptuplelStandardDeviation);


            total = 0;
            differenceCount = 0;

            for (int i = 1; i < k; i++) 
            {
                for (int j = 0; j < k; j++) 
                {
                    int position = i * k + j;       //veritical
                    int difference = pixels[position] - pixels[position - k];
                    total += difference;
                    ptuplel[differenceCount++] = difference;
                }
            }

            //compute average of the ptuplel values
            average = total / N;

            //standard deviation of the ptuplel values
            double ptuplelStandardDeviation2 = 0;

            for (int i = 0; i < N; i++)
            {
                ptuplelStandardDeviation2 += Math.Pow((ptuplel[i] - average), 2);
            }
            ptuplelStandardDeviation2 /= N;
            ptuplelStandardDeviation2 = Math.Sqrt(ptuplelStandardDeviation2);
             
            var r = (int)((ptuplelStandardDeviation + ptuplelStandardDeviation2) / (diff));
            return data[r];
        }
    }
}
