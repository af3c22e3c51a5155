using System;
using System.Collections.Generic;

namespace GarvaNex
{
    /// <summary>
    /// A rectangle placed on the montage table, and the zero-based page it lies on. Height is 0
    /// when the rectangle fitted nowhere.
    /// </summary>
    public class PageRect
    {
        public float X;
        public float Y;
        public float Width;
        public float Height;
        public int PageNumber;
    }

    /// <summary>
    /// Packs rectangles on the montage table with the maximal-rectangles algorithm: the free space
    /// is kept as a list of maximal free rectangles, each new rectangle goes into the free one that
    /// the chosen rule prefers, and the free rectangles it overlaps are split. With a height limit
    /// the table is a stack of pages of that height, no rectangle crosses a page boundary, and
    /// earlier pages are filled first.
    /// </summary>
    public class MaxRectsBinPack
    {
        public enum FreeRectChoiceHeuristic
        {
            /// <summary>The free rectangle whose shorter leftover side is the shortest.</summary>
            RectBestShortSideFit,
            /// <summary>The free rectangle whose longer leftover side is the shortest.</summary>
            RectBestLongSideFit,
            /// <summary>The smallest free rectangle that fits.</summary>
            RectBestAreaFit
        }

        struct Box
        {
            public int X, Y, Width, Height;
            public Box(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
            public bool Contains(Box b)
            {
                return b.X >= X && b.Y >= Y && b.X + b.Width <= X + Width && b.Y + b.Height <= Y + Height;
            }
        }

        readonly bool allowRotations;
        readonly int pageHeight;
        List<Box> freeRects = new List<Box>();

        public MaxRectsBinPack(int width, int height, bool allowRotations, int heightLimit)
        {
            this.allowRotations = allowRotations;
            pageHeight = heightLimit > 0 && heightLimit < height ? heightLimit : height;
            for (int y = 0; y < height; y += pageHeight)
                freeRects.Add(new Box(0, y, width, Math.Min(pageHeight, height - y)));
        }

        public PageRect Insert(int width, int height, FreeRectChoiceHeuristic method)
        {
            Box best = new Box();
            int bestPage = int.MaxValue, bestScore1 = int.MaxValue, bestScore2 = int.MaxValue;
            bool found = false;
            foreach (Box free in freeRects)
            {
                for (int turn = 0; turn < (allowRotations ? 2 : 1); turn++)
                {
                    int w = turn == 0 ? width : height, h = turn == 0 ? height : width;
                    if (free.Width < w || free.Height < h) continue;
                    int page = pageHeight > 0 ? free.Y / pageHeight : 0;
                    int score1, score2;
                    Score(free, w, h, method, out score1, out score2);
                    if (page < bestPage || (page == bestPage && (score1 < bestScore1 || (score1 == bestScore1 && score2 < bestScore2))))
                    {
                        best = new Box(free.X, free.Y, w, h);
                        bestPage = page;
                        bestScore1 = score1;
                        bestScore2 = score2;
                        found = true;
                    }
                }
            }
            if (!found) return new PageRect();
            Place(best);
            return new PageRect() { X = best.X, Y = best.Y, Width = best.Width, Height = best.Height, PageNumber = bestPage };
        }

        static void Score(Box free, int w, int h, FreeRectChoiceHeuristic method, out int score1, out int score2)
        {
            int leftoverH = free.Width - w, leftoverV = free.Height - h;
            int shortSide = Math.Min(leftoverH, leftoverV), longSide = Math.Max(leftoverH, leftoverV);
            switch (method)
            {
                case FreeRectChoiceHeuristic.RectBestLongSideFit:
                    score1 = longSide;
                    score2 = shortSide;
                    break;
                case FreeRectChoiceHeuristic.RectBestAreaFit:
                    score1 = free.Width * free.Height - w * h;
                    score2 = shortSide;
                    break;
                default:
                    score1 = shortSide;
                    score2 = longSide;
                    break;
            }
        }

        /// <summary>
        /// Splits every free rectangle that the placed one overlaps into the free parts around it,
        /// then drops the free rectangles that lie inside another.
        /// </summary>
        void Place(Box used)
        {
            List<Box> next = new List<Box>();
            foreach (Box free in freeRects)
            {
                if (used.X >= free.X + free.Width || used.X + used.Width <= free.X || used.Y >= free.Y + free.Height || used.Y + used.Height <= free.Y)
                {
                    next.Add(free);
                    continue;
                }
                if (used.Y > free.Y)
                    next.Add(new Box(free.X, free.Y, free.Width, used.Y - free.Y));
                if (used.Y + used.Height < free.Y + free.Height)
                    next.Add(new Box(free.X, used.Y + used.Height, free.Width, free.Y + free.Height - used.Y - used.Height));
                if (used.X > free.X)
                    next.Add(new Box(free.X, free.Y, used.X - free.X, free.Height));
                if (used.X + used.Width < free.X + free.Width)
                    next.Add(new Box(used.X + used.Width, free.Y, free.X + free.Width - used.X - used.Width, free.Height));
            }
            freeRects = new List<Box>();
            for (int i = 0; i < next.Count; i++)
            {
                bool inside = false;
                for (int j = 0; j < next.Count && !inside; j++)
                    inside = i != j && next[j].Contains(next[i]) && (!next[i].Contains(next[j]) || j < i);
                if (!inside) freeRects.Add(next[i]);
            }
        }
    }
}
