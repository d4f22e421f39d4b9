// Stand-in for the maker's JalbeNix.ServiceRegistry.ServiceContracts assembly: ConnectArticleBase, the article of an order position as Q-Link Connect sends it.
namespace JalbeNix.ServiceRegistry.ServiceContracts
{
    public class ConnectArticleBase
    {
        public string ArticleID { get; set; }

        public string ArticleDescription { get; set; }

        public double[] Lanes { get; set; }

        public double LaneOffset { get; set; }

        public double RepeatHeight { get; set; }

        public double RepeatWidth { get; set; }

        public int ImagesPerLane { get; set; }

        public string[] PdfReferences { get; set; }
    }
}
