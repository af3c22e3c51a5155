/*
 * Tests MaxRectsBinPack placement. The constructor is used as width, height, rotation allowed, and
 * page height, where 0 gives one page, as the PageNumber checks show. A rectangle that fits
 * nowhere comes back with height 0.
 */
using System.Collections.Generic;
using GarvaNex;
using Xunit;
using H = GarvaNex.MaxRectsBinPack.FreeRectChoiceHeuristic;

namespace GarvaNex.Tests
{
    public class MaxRectsBinPackTests
    {
        static bool Overlap(PageRect a, PageRect b)
        {
            // Strict comparisons, so rectangles that only share an edge do not count as
            // overlapping.
            return a.X < b.X + b.Width && b.X < a.X + a.Width && a.Y < b.Y + b.Height && b.Y < a.Y + a.Height;
        }

        [Theory]
        [InlineData(H.RectBestShortSideFit)]
        [InlineData(H.RectBestLongSideFit)]
        [InlineData(H.RectBestAreaFit)]
        public void Insert_PlacesEveryRectangleInsideTheBinWithoutOverlap(H method)
        {
            var bin = new MaxRectsBinPack(300, 200, true, 0);
            var placed = new List<PageRect>();
            // The six rectangles cover 39,700 of the bin's 60,000 units of area.
            foreach (var (w, h) in new[] { (100, 100), (200, 50), (50, 150), (100, 50), (90, 40), (60, 60) })
            {
                PageRect r = bin.Insert(w, h, method);
                Assert.True(r.Height > 0);
                Assert.True(r.X >= 0 && r.Y >= 0 && r.X + r.Width <= 300 && r.Y + r.Height <= 200);
                Assert.Equal(0, r.PageNumber);
                // Rotation is allowed, so either orientation is accepted.
                Assert.True((r.Width == w && r.Height == h) || (r.Width == h && r.Height == w));
                foreach (PageRect p in placed) Assert.False(Overlap(p, r));
                placed.Add(r);
            }
        }

        [Fact]
        public void Insert_TurnsARectangleThatOnlyFitsTurned_AndReportsOneThatFitsNowhere()
        {
            var bin = new MaxRectsBinPack(300, 100, true, 0);
            // 80x250 is taller than the 100-high bin, so it fits only turned to 250x80, a ratio of
            // 3.125.
            PageRect turned = bin.Insert(80, 250, H.RectBestAreaFit);
            Assert.Equal(250f, turned.Width);
            Assert.Equal(80f, turned.Height);
            Assert.Equal(3.125f, turned.Width / turned.Height);

            // 400 is wider than the bin, and turned it is taller, so it fits either way nowhere.
            Assert.Equal(0f, bin.Insert(400, 50, H.RectBestShortSideFit).Height);
            // The same rectangle with rotation off must fail.
            Assert.Equal(0f, new MaxRectsBinPack(300, 100, false, 0).Insert(80, 250, H.RectBestAreaFit).Height);
        }

        [Fact]
        public void Insert_WithAHeightLimit_FillsPagesInOrderAndNeverCrossesABoundary()
        {
            // A 300-high bin with 100-high pages makes three pages; each 60-high strip is expected
            // to start the next page, at Y 0, 100 and 200.
            var bin = new MaxRectsBinPack(100, 300, false, 100);
            var placed = new List<PageRect>();
            for (int i = 0; i < 3; i++)
            {
                PageRect r = bin.Insert(100, 60, H.RectBestShortSideFit);
                Assert.Equal(i, r.PageNumber);
                Assert.Equal(i * 100f, r.Y);
                Assert.True(r.Y + r.Height <= (r.PageNumber + 1) * 100);
                placed.Add(r);
            }
            // The 40-high strip fits the space left on page 0, from Y 60 to 100.
            PageRect small = bin.Insert(100, 40, H.RectBestShortSideFit);
            Assert.Equal(0, small.PageNumber);
            Assert.Equal(60f, small.Y);
            // A 120-high rectangle is taller than one page, so it fails even though the bin is 300
            // high.
            Assert.Equal(0f, bin.Insert(100, 120, H.RectBestShortSideFit).Height);
        }
    }
}
