/*
 * Holds a set of equally wide pattern lines produced by a subclass's Build and serves them to
 * Video for output and comparison. BuildPatterns must run first, because it stores the lines and
 * converts LoopOffset and FrameOffset from their units into pixel counts. Until then the count and
 * width queries report 0 and -1. GetPixelData flattens the lines for writing to the instrument.
 * GetPattern returns one line-wide window at any pixel offset, continuing into following lines,
 * and that window is how shifted expected lines are formed.
 */
using System;
using System.Linq;

namespace Lansavex
{
    /// <summary>
    /// Base video test patterns class
    /// </summary>
    public abstract class VideoTestPatterns
    {
        /// <summary>
        /// Offsets unit
        /// </summary>
        public enum Unit
        {
            /// <summary>
            /// Pixels are used as given, Lines are multiplied by the pattern width, and Percent is
            /// a truncated share of the width.
            /// </summary>
            Pixels,
            Lines,
            Percent
        }

        /// <summary>
        /// Lines sequence looping count.
        /// </summary>
        public int LoopCount { get; set; } = 1;

        /// <summary>
        /// Looping without interruptions - shifting lines output after a set
        /// </summary>
        public int LoopOffset { get; set; }
        
        /// <summary>
        /// Offset units
        /// </summary>
        public Unit LoopOffsetUnits { get; set; }

        /// <summary>
        /// Output shift between frames\supersets to induce line-to-line gaps (how long are lines retained in buffers).
        /// </summary>
        public int FrameOffset { get; set; }
        
        /// <summary>
        /// Offset units
        /// </summary>
        public Unit FrameOffsetUnits { get; set; }

        /// <summary>
        /// Whether the patterns cannot be used with other output formats (RGB, YUV)
        /// </summary>
        public bool NativeFormatOnly { get;  internal set; }

        /// <summary>
        /// Null until BuildPatterns runs.
        /// </summary>
        private uint[][] patterns;

        private protected abstract uint[][] Build(int width, int height, int dataBusWidth);

        /// <summary>
        /// Recomputed only in BuildPatterns, so changing LoopOffset or FrameOffset later has no
        /// effect until the next build.
        /// </summary>
        internal int SupersetOffsetPixels { get; private set; }
        internal int FrameOffsetPixels { get; private set; }
        
        internal void BuildPatterns(int width, int height, int dataBusWidth)
        {
            this.patterns = Build(width, height, dataBusWidth);
            this.SupersetOffsetPixels = GetOffset(this.LoopOffsetUnits, this.LoopOffset, width);
            this.FrameOffsetPixels = GetOffset(this.FrameOffsetUnits, this.FrameOffset, width);
        }

        internal bool IsBuilt()
        {
            // Built means a non-null array with at least one line.
            return this.patterns != null && this.patterns.Length != 0;
        }

        internal int GetPatternsCount()
        {
            if (!IsBuilt())
            {
                return 0;
            }
            return patterns.Length;
        }

        internal int GetPatternWidth()
        {
            if (!IsBuilt())
            {
                return -1;
            }
            return patterns[0].Length;
        }
        
        internal uint[] GetPattern(int index, int offset)
        {
            // Offsets of a full width or more move whole lines forward: width 100, index 0, offset
            // 250 becomes index 2, offset 50. Moving past the last line throws.
            while (offset >= GetPatternWidth())
            {
                offset -= GetPatternWidth();
                index += 1;
                if (index >= this.patterns.Length)
                {
                    throw new LansavexException("Too large video pattern offset");
                }
            }

            uint[] dataSet = new uint[GetPatternWidth()];
            if (offset == 0)
            {
                Array.Copy(this.patterns[index], dataSet, dataSet.Length);
            }
            else
            {
                int inIndex = 0;
                for (int i = offset; i < this.patterns[index].Length; i++)
                {
                    dataSet[inIndex++] = this.patterns[index][i];
                }

                int nextIndex = index + 1;
                if (nextIndex < this.patterns.Length)
                {
                    int s = 0;
                    while (inIndex < dataSet.Length)
                    {
                        dataSet[inIndex++] = this.patterns[nextIndex][s];
                        s += 1;
                    }
                }
            }
            return dataSet;
        }

        internal uint[] GetPixelData(out int linesCount)
        {
            // Rejects patterns with no lines or with a zero-width first line.
            if (patterns.Length == 0 || patterns.First().Length == 0)
            {
                throw new LansavexException("Empty video patterns");
            }
            
            linesCount = patterns.Length;
            int patternWidth = patterns[0].Length;
            int outIndex = 0;
            uint[] sets = new uint[linesCount * patternWidth];
            for (int i = 0; i < patterns.Length; i++)
            {
                uint[] set = patterns[i];
                if (set.Length != patternWidth)
                {
                    throw new LansavexException("Width of this line mismatch in video patterns (" + set.Length + " <> " + patternWidth + "): " + i);
                }

                for (int j = 0; j < set.Length; j++)
                {
                    sets[outIndex++] = set[j];
                }
            }
            return sets;
        }
        
        /// <summary>
        /// Lines: 2 lines at width 640 give 1280. Percent: 33 percent of width 100 gives 33,
        /// truncated toward zero. Pixels, the default, is returned unchanged.
        /// </summary>
        private int GetOffset(Unit unit, int offset, int width)
        {
            switch (unit)
            {
                case Unit.Lines:
                    return offset * width;
                case Unit.Percent:
                    return (int)(((double)offset)/100 * width);
                default:
                    return offset;
            }
        }
    }
}
