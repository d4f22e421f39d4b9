/*
 * Checks the barcode parser with named groups, and the conversion of an order position, roll
 * ticket and counter into ConnectArticle and ConnectRoll. It covers both full data and a missing
 * position or counter.
 */
using JalbeNix.ServiceRegistry.ServiceContracts;
using TubeBase.PatternMatching;
using TubeBase.Services.QLinkConnect;
using TubeSystem.Objects.Orders;
using TubeSystem.Workflow;
using TubeSystem.Workflow.NetCounters;
using Xunit;

namespace TubeBase.Tests
{
    public class QLinkTests
    {
        [Fact]
        public void BarcodeIsSplitIntoItsNamedGroups()
        {
            // the default barcode expression of the Q-Link settings: RollID holds OrderID, which holds ArticleID
            var parser = new NamedGroupsRegExParser(@"(?<RollID>(?<OrderID>(?<ArticleID>[\w]+)\.([\w]+))-([\w]+))");

            // Each nested group is captured on its own, the inner ones as prefixes of the outer.
            Assert.True(parser.Parse("A704771.01-01"));
            Assert.Equal("A704771.01-01", parser["RollID"]);
            Assert.Equal("A704771.01", parser["OrderID"]);
            Assert.Equal("A704771", parser["ArticleID"]);

            // A failed parse clears the groups of the earlier match, so no keys remain.
            Assert.False(parser.Parse("no barcode"));
            Assert.False(parser.ContainsKey("RollID"));
            Assert.Empty(parser.Keys);
        }

        [Fact]
        public void ConnectArticleAndRollDescribeTheRollOfAnOrderPosition()
        {
            var orders = new OrderManagement("orders");
            orders.Change("O-1");
            orders.Current.AddPosition("A704771");
            IOrderPosition position = orders.Current.CurrentPosition;
            position.PdfReference = new[] { "front.pdf" };
            // Lanes list the second value of each LaneSize (80, 70), and the lane offset is the
            // first lane's first value, 12.5.
            var lanes = new[] { new LaneSize(12.5, 80), new LaneSize(95, 70) };
            var ticket = new RollTicket("A704771", 3, new RepeatConfig(300, 180, 0.1, 2, 1, false, lanes))
            {
                OrderID = "O-1",
                RollID = "A704771.01-03",
                State = RollState.WaitingForEvaluation
            };
            // TotalLabels 100 minus NettoLabelCounter 97 gives the 3 bad labels asserted below;
            // NotInspectedLabelCount is the single disabled label.
            var counter = new RollNetCounter(ticket)
            {
                TotalLabels = 100, NettoLabelCounter = 97, InspectionDisabledLabelCounter = 1,
                InspectionTotalRepeatCounter = 50, NettoRepeatCounter = 48, InspectionDisabledRepeatCounter = 2
            };

            var article = new ConnectArticle(ticket, position);
            var roll = new ConnectRoll(counter, ticket);

            Assert.Equal(new double[] { 80, 70 }, article.Lanes);
            Assert.Equal(12.5, article.LaneOffset);
            Assert.Equal(300, article.RepeatHeight);
            Assert.Equal(new[] { "front.pdf" }, article.PdfReferences);
            Assert.Equal("A704771.01-03", roll.RollID);
            // A ticket waiting for evaluation maps to ReadyForEvaluation.
            Assert.Equal(ConnectRollState.ReadyForEvaluation, roll.State);
            Assert.Equal(3, roll.BadLabelCount);
            Assert.Equal(2, roll.BadRepeatCount);
            Assert.Equal(1, roll.NotInspectedLabelCount);
        }

        [Fact]
        public void ConnectArticleAndRollWithoutPositionOrCounter()
        {
            var ticket = new RollTicket("A1", 1, new RepeatConfig(300, 180, 0.1, 0, 1, false, new LaneSize[0])) { State = RollState.Created };

            // With no position, PdfReferences holds one empty string rather than being empty, and
            // the lanes come out empty from the empty LaneSize array.
            var article = new ConnectArticle(ticket, null);
            var roll = new ConnectRoll(null, ticket);

            Assert.Empty(article.Lanes);
            Assert.Equal(0, article.LaneOffset);
            Assert.Equal(new[] { string.Empty }, article.PdfReferences);
            // A Created ticket maps to Unknown, and a null counter gives zero counts.
            Assert.Equal(ConnectRollState.Unknown, roll.State);
            Assert.Equal(0, roll.TotalLabelCount);
        }
    }
}
