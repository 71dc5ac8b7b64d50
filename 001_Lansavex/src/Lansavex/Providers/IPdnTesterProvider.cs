/*
 * Sets up and runs a PDN test on a host. The run takes stress, direction, iteration and sampling
 * counts, board and definition ids, a path and a points array.
 */
namespace Lansavex
{
    internal interface IPdnTesterProvider
    {
        void InvokePdnTesterInit(LansavexInstrument.LansavexHost lansavexHost);
        void InvokePdnRunTest(LansavexInstrument.LansavexHost lansavexHost, int stressLevel, int switchDir, int iterNum, int samplinStespsNum, string boardId, string defId, string path, int[] points);
    }
}
