/*
 * Builds lines of packed pixel words through three Build overrides. RawVideoTestPatterns hands
 * back lines it was given. StructuralVideoPatterns fills LinesCnt lines of width words from one of
 * four bit-pattern generators that share one mutable context across the whole call.
 * SimpleVideoPatterns fills BlockHeight lines, each split into eight column blocks of a color that
 * steps from StartColor toward EndColor line by line. None of the three uses height, and only
 * StructuralVideoPatterns reads dataBusWidth.
 */
using System;

namespace Lansavex.VideoPatterns
{
    public class RawVideoTestPatterns: VideoTestPatterns
    {
        
        private uint[][] lines;

        public RawVideoTestPatterns(uint[][] lines)
        {
            this.lines = lines;
        }


        /// <summary>
        /// Ignores width, height and dataBusWidth and returns the stored array itself, so later
        /// changes to that array show up in every result.
        /// </summary>
        private protected override uint[][] Build(int width, int height, int dataBusWidth)
        {
            return lines;
        }
    }

    public class StructuralVideoPatterns: VideoTestPatterns
    {
        /// <summary>
        /// Specifies structural video patterns type.
        /// </summary>
        public enum PatternsType
        {
            WALKING01,
            COUNTING,
            CROSSTALK_SSN,
            SIMPLE_COUNTER
        };

        /// <summary>
        /// Rate of pixels to video data bus width 
        /// </summary>
        public enum PixelRatePerData
        {
            HALF,  // one pixel per 2 video data bus width bits
            ONE    // one pixel per one video data bus
        };

        public PatternsType Type { get; set; }
        public PixelRatePerData Rate { get; set; } = PixelRatePerData.ONE;
        /// <summary>
        /// Number of lines Build makes, independent of the height argument.
        /// </summary>
        public int LinesCnt { get; set; } = 2;

        public StructuralVideoPatterns(){
            NativeFormatOnly = true;
        }

        /// <summary>
        /// Generator state for one Build call; fields start at zero, false and null, which
        /// NextWalking01, NextSimpleCounter and NextCountingSequence treat as their start state.
        /// </summary>
        private class StimuliGeneratorContext
        {
            internal uint currentStimuli;
            internal uint nextStimuli;
            internal bool isWalkingZero;
            internal bool isWalkingRightToLeft;
            internal bool crosstalkNegation;
            internal uint[] countingSequence;
            internal int countingSequenceIndex;
        }

        private delegate uint NextStimuliGenerator(StimuliGeneratorContext context, int dataWidth, uint dataMask);


        /// <summary>
        /// Picks the generator by Type, then fills LinesCnt × width words; an unsupported Type
        /// throws before dataBusWidth is checked.
        /// </summary>
        private protected override uint[][] Build(int width, int height, int dataBusWidth)
        {
            NextStimuliGenerator generator;
            switch (Type)
            {
                case PatternsType.WALKING01:
                    generator = NextWalking01;
                    break;
                case PatternsType.CROSSTALK_SSN:
                    generator = NextCrosstalkSsn;
                    break;
                case PatternsType.COUNTING:
                    generator = NextCountingSequence;
                    break;
                case PatternsType.SIMPLE_COUNTER:
                    generator = NextSimpleCounter;
                    break;
                default:
                    throw new LansavexException("Unsupported structural video patterns type: " + Type);
            }

            if(dataBusWidth <= 0) throw new LansavexException("Invalid video data bus width: " + dataBusWidth);

            // C# uses only the low five bits of a 32-bit shift count, so shifting by 32 would
            // leave the mask 0; this branch avoids that. Width 8 gives ~(0xffffffff << 8) = 0xff.
            uint dataMask = dataBusWidth >= 32 ? 0xffffffff : ~(0xffffffff << dataBusWidth);


            // One context serves all lines, so each line continues the sequence where the previous
            // one stopped instead of restarting.
            StimuliGeneratorContext context = new StimuliGeneratorContext();

            uint[][] lines = new uint[LinesCnt][];
            for (int i = 0; i < LinesCnt; i++)
            {
                lines[i] = new uint[width];
                for (int j = 0; j < width; j++)
                {
                    uint value;

                    if (Rate == PixelRatePerData.ONE)
                    {
                        value = generator(context, dataBusWidth, dataMask);
                    } else if (Rate == PixelRatePerData.HALF)
                    {
                        uint value1 = generator(context, dataBusWidth, dataMask);
                        uint value2 = generator(context, dataBusWidth, dataMask);
                        // The first value goes in the upper half: width 8 with 0x01 then 0x02
                        // gives 0x0102. Both halves fit in 32 bits only while dataBusWidth is at
                        // most 16.
                        value = (value1 << dataBusWidth) | value2;
                    } else
                    {
                        throw new LansavexException("Unsupported pixel rate: " + Rate);
                    }

                    lines[i][j] = value;
                }
            }

            return lines;
        }

        /// <summary>
        /// The cycle for width 8 is 0,1,2,…,0x80; 0xff,0xfe,0xfd,…,0x7f; 0,0x80,0x40,…,0x01;
        /// 0xff,0x7f,0xbf,…,0xfe; then back to 0,1. Each of the four phases is one all-0 or all-1
        /// word followed by dataWidth walking words, so the cycle has 4 × (dataWidth + 1) words.
        /// </summary>
        private uint NextWalking01(StimuliGeneratorContext context, int dataWidth, uint dataMask)
        {
            // Both values are zero only in a fresh context: emit 0 once and set up the first
            // left-moving 1.
            if (context.currentStimuli == 0 && context.nextStimuli == 0)
            {
                context.isWalkingZero = false;
                context.isWalkingRightToLeft = false;
                context.nextStimuli = 1;
                return context.currentStimuli;
            }

            // Returns the word prepared on the previous call and prepares the one after it.
            context.currentStimuli = context.nextStimuli;

            // A walking 0 shifts in a 1 behind it, at the top bit when shifting right and at bit 0
            // when shifting left, so the other bits stay set.
            if (context.isWalkingRightToLeft)
            {
                context.nextStimuli >>= 1;
                context.nextStimuli |= (uint)((context.isWalkingZero ? 1 : 0) << (dataWidth - 1));
            }
            else
            {
                context.nextStimuli <<= 1;
                context.nextStimuli |= (uint)(context.isWalkingZero ? 1 : 0);
            }
            // Drops the bit shifted past dataWidth; once the single 1 leaves, the word becomes 0,
            // which the next call sees as the end of the phase.
            context.nextStimuli &= dataMask;

            // A word of 0 while walking a 1, or all ones while walking a 0, means the phase has
            // run out; it is replaced by the next phase's separator word and starting point.
            if (((context.isWalkingZero && context.currentStimuli == dataMask) || (!context.isWalkingZero && context.currentStimuli == 0)))
            {
                // Phase order: left-moving 1, left-moving 0, right-moving 1, right-moving 0, then
                // back to the left-moving 1.
                if (!context.isWalkingZero && !context.isWalkingRightToLeft)
                {
                    context.isWalkingZero = true;
                    context.currentStimuli = dataMask;
                    context.nextStimuli = dataMask - 1;
                }
                else if (context.isWalkingZero && !context.isWalkingRightToLeft)
                {
                    context.isWalkingZero = false;
                    context.isWalkingRightToLeft = true;
                    context.currentStimuli = 0;
                    context.nextStimuli = 1u << (dataWidth - 1);
                }
                else if (!context.isWalkingZero && context.isWalkingRightToLeft)
                {
                    context.isWalkingZero = true;
                    context.currentStimuli = dataMask;
                    context.nextStimuli = dataMask ^ (1u << (dataWidth - 1));
                }
                else
                {
                    // After the last phase, restarts with 0 and a left-moving 1 without going
                    // through the fresh-context branch.
                    context.currentStimuli = 0;
                    context.nextStimuli = 1;
                }
            }

            return context.currentStimuli;
        }

        private  uint NextCrosstalkSsn(StimuliGeneratorContext context, int dataWidth, uint dataMask)
        {
            // Alternates a walking word with its bitwise inverse within dataWidth: width 8 gives
            // 0, 0xff, 1, 0xfe, 2, 0xfd, …. The inverse reads currentStimuli as the preceding
            // NextWalking01 call left it.
            if(context.crosstalkNegation)
            {
                context.crosstalkNegation = false;
                return ~context.currentStimuli & dataMask;
            }
            else
            {
                context.crosstalkNegation = true;
                return NextWalking01(context, dataWidth, dataMask);
            }

        }

        private uint NextCountingSequence(StimuliGeneratorContext context, int dataWidth, uint dataMask)
        {
            // The sequence is built once per context and then replayed in a loop.
            if (context.countingSequence == null)
            {
                var list = new System.Collections.Generic.List<uint>();

                uint value;
                int prevListSize;

                // Word k holds bit k of the numbers 1..dataWidth, with the bit from 1 in the top
                // position; the loop ends at the first k where all those bits are 0. For width 4,
                // k=0 gives 1010b = 0xa, k=1 gives 0110b = 0x6, k=2 gives 0001b = 0x1, and k=3
                // gives 0.
                do
                {
                    value = 0;
                    prevListSize = list.Count;
                    for (int i = 1; i <= dataWidth; i++)
                    {
                        value <<= 1;
                        value |= (uint)((i >> prevListSize) & 0x1);
                    }

                    if (value != 0)
                    {
                        list.Add(value & dataMask);
                    }
                } while (value != 0);

                // Appends each word's inverse, then all-0 and all-1; width 4 yields 0xa, 0x6, 0x1,
                // 0x5, 0x9, 0xe, 0x0, 0xf.
                int cnt = list.Count;
                for(int i = 0; i < cnt; i++)
                {
                    list.Add(~list[i] & dataMask);
                }

                list.Add(0);
                list.Add(dataMask);

                context.countingSequence = list.ToArray();
            }

            // Wraps to the start after the last entry, so the sequence repeats across pixels and
            // lines.
            if (context.countingSequenceIndex >= context.countingSequence.Length) context.countingSequenceIndex = 0;

            return context.countingSequence[context.countingSequenceIndex++];

        }

        private uint NextSimpleCounter(StimuliGeneratorContext context, int dataWidth, uint dataMask)
        {
            // Returns 0, 1, 2, … up to dataMask, then wraps to 0.
            context.currentStimuli = context.nextStimuli;
            context.nextStimuli++;
            context.nextStimuli &= dataMask;
            return context.currentStimuli;
        }
    }

    public class SimpleVideoPatterns: VideoTestPatterns
    {
        public int BlockHeight { get; set; } = 4;
        
        public uint StartColor { get; set; } = 0xf0f0f0;

        public uint EndColor { get; set; } = 0x808080;

        /// <summary>
        /// Eight column masks used in order from left to right; the line color is ANDed with one of
        /// them.
        /// </summary>
        private uint[] masks = new uint[] { 0x000000, 0xFF0000, 0x00FF00, 0x0000FF, 0xF0F0F0, 0xF0F000, 0x00F0F0, 0xFFFFFF };

        private protected override uint[][] Build(int width, int height, int dataBusWidth)
        {
            uint[][] lines = new uint[BlockHeight][];

            // Number of steps between the first and last line; a BlockHeight of 1 or less uses 1,
            // so the divisions below never divide by zero.
            int _blockHeight = BlockHeight > 1 ? BlockHeight - 1 : 1;

            int redUp = ((int)((StartColor >> 16) & 0xff) - (int)((EndColor >> 16) & 0xff)) / _blockHeight;
            int greenUp = ((int)((StartColor >> 8) & 0xff) - (int)((EndColor >> 8) & 0xff)) / _blockHeight;
            int blueUp = ((int)(StartColor & 0xff) - (int)(EndColor & 0xff)) / _blockHeight;

            // The steps are packed into one word so that a single subtraction moves all three
            // channels; the channels stay apart only while each channel's result stays within
            // 0..255.
            uint upPerLineCoeff = (uint)((redUp << 16) + (greenUp << 8) + blueUp);

            uint startColor = StartColor;

            // Columns per mask: width 100 gives 12, and the Math.Min below puts columns 84..99 in
            // the last block, so that block takes the remainder. Widths under 8 use one column per
            // mask and reach only the first width masks.
            int columnsInBlockMask = Math.Max(1, width / masks.Length);
            for (int i = 0; i < BlockHeight; i++)
            {
                lines[i] = new uint[width];
                for (int j = 0; j < width; j++)
                {
                    int maskIndex = Math.Min(j / columnsInBlockMask, masks.Length - 1);
                    uint value = startColor & masks[maskIndex];
                    lines[i][j] = value;
                }
                startColor = startColor - upPerLineCoeff;
            }

            return lines;
        }
    }
}
