/*
 * Tests a DDR4 part's pin connectivity by driving and reading named cells. Callers first map pin
 * names to cells with MapMemoryInputs, MapMemoryOutputs and MapMemoryIO, then call
 * TestConnectivity. TestConnectivity checks the IO cells for pairs that read back alike, then runs
 * eight fixed patterns. For each pattern it sets input values, derives ten XOR terms in _mtList
 * with calculateMts, and lets executeTest clock the part, read the outputs and compare them with
 * calculateExpectedForPin. Mismatched outputs gather in _faultyOutputList, and runDiagnostics
 * probes each one's input group to name a stuck or bridged pin. The result lists are not cleared
 * here, so they accumulate across calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Runtime.CompilerServices;
using System.Windows.Forms;

namespace Lansavex
{
    /// <summary>
    /// Holds pin-to-cell maps for one memory part and runs every test through one PinTouch
    /// instance. The MemoryType given at construction fixes which output formulas and diagnosis
    /// inputs apply.
    /// </summary>
    public class DDR4 : Instrument
    {

        #region class containing all inputs 
        /// <summary>
        /// One mapped input: the pin name, its cell, and the level to drive in the next
        /// executeTest. Value is set by fillWithPattern, fillWithRandom or setValueByPinName and
        /// read by calculateMts.
        /// </summary>
        internal class MemoryInput
        {
            public string MemInputName { get; set; }
            public string CellName { get; set; }
            public bool Value { get; set; }
        }
        #endregion

        #region class containing all outputs
        /// <summary>
        /// Value holds the last level read by executeTest, and Expected holds the level
        /// calculateExpectedForPin derived for the same step. Any difference puts MemOutputName
        /// into _faultyOutputList.
        /// </summary>
        internal class MemoryOutput
        {
            public string MemOutputName { get; set; }
            public string CellName { get; set; }
            public bool Value { get; set; }
            public bool Expected { get; set; }
        }
        #endregion

        #region class containing all IOs
        /// <summary>
        /// Pairs an IO pin name with its cell. Only the bridging check uses these; it drives and
        /// reads the cells directly, so there is no Value here.
        /// </summary>
        internal class MemoryIO
        {
            public string MemIOName
            {
                get;
                set;
            }
            public string CellName
            {
                get;
                set;
            }
        }
        #endregion

        #region constructors
        /// <summary>
        /// Builds the default instrument provider from the test bus and a default reporter
        /// provider, then forwards everything to the internal constructor.
        /// </summary>
        public DDR4(Testbus testbus, MemoryType type, string TEN, string CS_n, string masterDeviceName) : this(testbus, new InstrumentProvider(testbus.lc), new ReporterProvider(), type, TEN, CS_n, masterDeviceName)
        {
        }

        /// <summary>
        /// Lets callers supply their own providers. The same providers reach the base Instrument
        /// and the PinTouch that performs every write and read in this class.
        /// </summary>
        internal DDR4(Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider, MemoryType type, string TEN, string CS_n, string masterDeviceName) : base(instrumentProvider, testbus, new Lansavex.ReportHandler(reporterProvider, testbus.Reporter))
        {
            _memInputList = new List<MemoryInput>();
            _memOutputList = new List<MemoryOutput>();
            _memIOList = new List<MemoryIO>();
            _mtList = new List<bool>();
            _faultyOutputList = new List<string>();
            _diagnosisList = new List<string>();
            _testOut_Exp = new List<List<bool>>();
            _testOut_Mea = new List<List<bool>>();
            memoryType = type;
            pMaster = new PinTouch(testbus, instrumentProvider, reporterProvider);
        }
        #endregion

        #region private variables
        private readonly MemoryType memoryType;
        private List<MemoryInput> _memInputList;
        private List<MemoryOutput> _memOutputList;
        private List<MemoryIO> _memIOList;
        /// <summary>
        /// Ten terms built by calculateMts: indexes 0–7 feed DQ0–DQ7, 8 the true strobe and 9 the
        /// complement strobe. calculateExpectedForPin reads them with ElementAt, so it throws
        /// ArgumentOutOfRangeException until calculateMts has run.
        /// </summary>
        private List<bool> _mtList;
        /// <summary>
        /// Names of outputs that disagreed in at least one step. A name is added once, and the list
        /// is never cleared in this class.
        /// </summary>
        private List<string> _faultyOutputList;
        /// <summary>
        /// Diagnosis lines from diagnoseBlock, kept without duplicates and printed by
        /// runDiagnostics.
        /// </summary>
        private List<string> _diagnosisList;

        /// <summary>
        /// Each executeTest call appends one list of booleans in _memOutputList order.
        /// TestConnectivity reads them as [test][output] when it prints the results table.
        /// </summary>
        private List<List<bool>> _testOut_Exp;
        private List<List<bool>> _testOut_Mea;
        #endregion

        /// <summary>
        /// Selects the output names and formulas in calculateExpectedForPin, the DQ7 term in
        /// calculateMts, and the first DQ7/DQ15 input in prepareDiagInputs.
        /// </summary>
        public enum MemoryType
        {
            X4,
            X8,
            X16
        }

        PinTouch pMaster;
        /// <summary>
        /// Pin names MapMemoryInputs accepts. A name outside this list makes the mapping throw.
        /// </summary>
        private readonly string[] InputKeywords = { "BA0", "BA1", "BG0", "BG1", "A0", "A1", "A2", "A3", "A4", "A5", "A6", "A7", "A8", "A9", "A10", "AP", "A11", "A12", "BC_n", "A13", "WE_n", "A14", "CAS_n", "A15", "RAS_n", "A16", "RESET_n", "CKE", "ACT_n", "ODT", "CLK_t", "CLK_c", "DML_n", "DBIL_n", "DMU_n", "DBIU_n", "Parity", "Alert_n", "TEN", "CS_n" };
        /// <summary>
        /// Pin names MapMemoryOutputs accepts. These are also all the names calculateExpectedForPin
        /// and prepareDiagInputs recognise.
        /// </summary>
        private readonly string[] OutputKeywords = { "DQ0", "DQ1", "DQ2", "DQ3", "DQ4", "DQ5", "DQ6", "DQ7", "DQ8", "DQ9", "DQ10", "DQ11", "DQ12", "DQ13", "DQ14", "DQ15", "DQSU_t", "DQSU_c", "DQSL_t", "DQSL_c", "DQS_t", "DQS_c" };

        /// <summary>
        /// diagnoseBlock uses membership in this list to choose the stuck value a result string
        /// implies. On X16, calculateExpectedForPin inverts these outputs relative to their lower
        /// counterparts.
        /// </summary>
        private readonly string[] outputPinsDQ8toDQ15 = { "DQ8", "DQ9", "DQ10", "DQ11", "DQ12", "DQ13", "DQ14", "DQ15", "DQSU_t", "DQSU_c" };
        private readonly string[] outputPinsDQ0toDQ7 = { "DQ0", "DQ1", "DQ2", "DQ3", "DQ4", "DQ5", "DQ6", "DQ7", "DQSL_t", "DQSL_c" };

        #region public methods
        
        /// <summary>
        /// Each entry has the form Pin=Cell and is split at the first '='; for example "A1=X" adds
        /// pin A1 with cell X. Entries are checked in order, and the first failing one throws
        /// LansavexException after earlier entries were already added. Duplicate pin names are
        /// kept: lookups return the first match, while setValueByPinName sets all of them.
        /// </summary>
        public void MapMemoryInputs(string[] inputs)
        {
            foreach (string i in inputs)
            {
                if (!ValidateAssignment(i) || !ValidateInputs(i))
                {
                    throw new LansavexException("Invalid input assigment: " + i);
                }
                _memInputList.Add(new MemoryInput { MemInputName = i.Substring(0, i.IndexOf('=')), CellName = i.Substring((i.IndexOf('=')) + 1, i.Length - (i.IndexOf('=') + 1)) });
            }
        }

        /// <summary>
        /// Uses the same split and checks as MapMemoryInputs, but with the output keyword list. The
        /// order given here fixes the read order, the printed rows and the per-test result columns.
        /// </summary>
        public void MapMemoryOutputs(string[] outputs)
        {
            foreach (string o in outputs)
            {
                if (!ValidateAssignment(o) || !ValidateOutputs(o))
                {
                    throw new LansavexException("Invalid output assigment: " + o);
                }
                _memOutputList.Add(new MemoryOutput { MemOutputName = o.Substring(0, o.IndexOf('=')), CellName = o.Substring((o.IndexOf('=')) + 1, o.Length - (o.IndexOf('=') + 1)) });
            }
        }

        /// <summary>
        /// Splits entries like the other map methods but applies no regex or keyword check. An
        /// entry without '=' makes IndexOf return -1, and Substring(0, -1) then throws
        /// ArgumentOutOfRangeException. Entry order sets the rows and columns of the bridging
        /// matrix.
        /// </summary>
        public void MapMemoryIO(string[] listIO)
        {
            foreach (string io in listIO)
            {
                _memIOList.Add(new MemoryIO { MemIOName = io.Substring(0, io.IndexOf('=')), CellName = io.Substring((io.IndexOf('=')) + 1, io.Length - (io.IndexOf('=') + 1)) });
            }
        }

        /// <summary>
        /// Returns false for an unmapped pin. This lets calculateMts combine names such as RAS_n or
        /// AP that a mapping may leave out, without throwing.
        /// </summary>
        private bool getValueByPinName(string pinName)
        {
            return (_memInputList.Exists(x => x.MemInputName == pinName) && _memInputList.Find(x => x.MemInputName == pinName).Value);
        }

        private bool getValueByOutPinName(string pinName)
        {
            return (_memOutputList.Exists(x => x.MemOutputName == pinName) && _memOutputList.Find(x => x.MemOutputName == pinName).Value);
        }

        /// <summary>
        /// Find returns null for an unmapped pin, so reading CellName throws
        /// NullReferenceException. The fixed control sequences therefore require TEN, CS_n,
        /// RESET_n, CLK_t, CLK_c and CKE to be mapped.
        /// </summary>
        private string getCellByPinName(string pinName)
        {
            return _memInputList.Find(x => x.MemInputName == pinName).CellName;
        }

        private string getCellByOutPinName(string pinName)
        {
            return _memOutputList.Find(x => x.MemOutputName == pinName).CellName;
        }

        /// <summary>
        /// Reverse lookup used to label diagnosis lines; the first input mapped to the cell wins.
        /// </summary>
        private string getPinNameByCell(string cell)
        {
            return _memInputList.Find(x => x.CellName == cell).MemInputName;
        }

        private string getOutPinNameByCell(string cell)
        {
            return _memOutputList.Find(x => x.CellName == cell).MemOutputName;
        }

        /// <summary>
        /// Sets every entry with this name and does nothing when the name is unmapped. Pattern
        /// lists may therefore name pins a given mapping lacks.
        /// </summary>
        private void setValueByPinName(string pinName, bool value)
        {
            _memInputList.FindAll(x => x.MemInputName == pinName).ForEach(x => x.Value = value);
        }

        /// <summary>
        /// Labels bridging results with the IO pin name of a cell; like the other lookups, it
        /// throws on a cell that was never mapped.
        /// </summary>
        private string getIOpinNameByCell(string cell)
        {
            return _memIOList.Find(x => x.CellName == cell).MemIOName;
        }

        private string getIOCellNameByPin(string pin)
        {
            return _memIOList.Find(x => x.MemIOName == pin).CellName;
        }

        /// <summary>
        /// Runs the bridging check, then eight pattern steps, then prints an input table and an
        /// output table, and diagnoses only if some output failed. Each step must call
        /// fillWithPattern, calculateMts and executeTest in that order, because expected values are
        /// derived from the inputs just set. Every path returns false.
        /// </summary>
        public bool TestConnectivity()
        {
            bridgingTest();
            // binary counting code not gray coded
            string[] binPatterns = { "00000000000000000000000000000", "10010010010010010010010010010", "01001001001001001001001001001", "00100100100100100100100100100", "00011100011100011100011100011", "00000011111100000011111100000", "00000000000011111111111100000", "00000000000000000000000011111" };
            // The pin list forms ten groups that match the XOR terms of calculateMts: three pins
            // each, two in the last. The first pattern is all zeros, the next three set one
            // position of every group, and the last four set whole groups to bits 0–3 of the group
            // index. For example, group 5 (CKE, A16, A10) is 0101, so it is all ones in the fifth
            // and seventh patterns.
            foreach (string binPattern in binPatterns)
            {
                // Pins and pattern characters pair by position, so each pattern needs at least 29
                // characters. Inputs not in this list keep their previous Value.
                fillWithPattern(new string[] { "A1", "A6", "Parity", "A8", "Alert_n", "A9", "A2", "A5", "A13", "A0", "A7", "A11", "CLK_c","ODT","A15","CKE","A16","A10","ACT_n","A4","BA1","DBIU_n","DBIL_n","CLK_t","A14","A12","BA0","BG0","A3"}, binPattern);
                calculateMts();
                executeTest();
            }

            // Same order as the list applied above; the printout uses it to label each row.
            string[] inputPatternStatementOrder = new string[] { "A1", "A6", "Parity", "A8", "Alert_n", "A9", "A2", "A5", "A13", "A0", "A7", "A11", "CLK_c", "ODT", "A15", "CKE", "A16", "A10", "ACT_n", "A4", "BA1", "DBIU_n", "DBIL_n", "CLK_t", "A14", "A12", "BA0", "BG0", "A3" };
            string line;
            // print applied input patterns
            for (int counter = 0; counter <inputPatternStatementOrder.Count();counter++)
            {
                // Each row shows one pin followed by its character at position counter in every
                // pattern. For A1 this prints 01000000, since only the second pattern starts with
                // 1.
                line = inputPatternStatementOrder.ElementAt(counter) + "\t";
                for (int pattCount = 0; pattCount < binPatterns.Count(); pattCount++)
                {
                    line += binPatterns.ElementAt(pattCount)[counter];
                }
                Console.WriteLine(line);
            }
            // print expected and measured results
            for (int i = 0; i < _memOutputList.Count(); i++)
            {
                string measured = "";
                string expected = "";
                // Each output row prints the cell, its measured bits over all recorded tests, a
                // space, then the expected bits. The row turns red when the two strings differ;
                // for example, 01110000 against 01111000 marks the fifth test.
                line = _memOutputList.ElementAt(i).CellName + "\t\t";
                for (int j = 0; j < _testOut_Mea.Count; j++)
                {
                    if (_testOut_Mea.ElementAt(j)[i])
                    {
                        line += "1";
                        measured += "1";
                    }
                    else
                    {
                        line += "0";
                        measured += "0";
                    }
                }
                line += " ";
                for (int j = 0; j < _testOut_Exp.Count; j++)
                {
                    if (_testOut_Exp.ElementAt(j)[i])
                    {
                        line += "1";
                        expected += "1";
                    }
                    else
                    {
                        line += "0";
                        expected += "0";
                    }
                }
                if (!measured.Equals(expected))
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                }
                Console.WriteLine(line);
                Console.ResetColor();
            }
            // Diagnosis runs only when some executeTest call recorded a mismatch. Because
            // _faultyOutputList persists, failures from earlier TestConnectivity calls also count
            // here.
            if (_faultyOutputList.Count > 0)
            {
                runDiagnostics();
            }
            return false;
        }

        /// <summary>
        /// Finds bridging between ios and printing results
        /// </summary>
        public void bridgingTest()
        {
            // 1. drive all IO pins to 0
            bool[] zeroes = new bool[_memIOList.Count];
            for (int i = 0; i < _memIOList.Count(); i++)
            {
                zeroes[i] = false;
            }
            // 2. drive all IO pins to 1
            bool[] ones = new bool[_memIOList.Count];
            for (int i = 0; i < _memIOList.Count(); i++)
            {
                ones[i] = true;
                if (i > 15)
                {
                    ones[i] = false;
                }
            }


            // 3. load all IO pins with 1 one by one 
            List<bool[]> hotOnes = new List<bool[]>();
            foreach (MemoryIO memIO in _memIOList)
            {
                bool[] temp = new bool[_memIOList.Count];
                for (int j = 0; j < _memIOList.Count(); j++)
                {
                    if (_memIOList.IndexOf(memIO) == j)
                    {
                        temp[j] = false;
                    }
                    else
                    {
                        temp[j] = true;
                    }
                }
                hotOnes.Add(temp);
            }

            // 4. load all IO pins with 0 one by one 
            List<bool[]> hotZeroes = new List<bool[]>();
            foreach (MemoryIO memIO in _memIOList)
            {
                bool[] temp = new bool[_memIOList.Count];
                for (int j = 0; j < _memIOList.Count(); j++)
                {
                    if (_memIOList.IndexOf(memIO) == j)
                    {
                        temp[j] = true;
                    }
                    else
                    {
                        temp[j] = false;
                    }
                }
                hotZeroes.Add(temp);
            }

            // Cells are taken in map order, so row k of results belongs to the k-th mapped IO.
            List<string> pinNames = new List<string>();
            // 5. observe outputs
            foreach (MemoryIO io in _memIOList)
            {
                pinNames.Add(io.CellName);
            }
            pMaster.NoInitOnStart = true;
            pMaster.NoInitOnStart = false;
            // for 0s driven by 1
            List<bool[]> results = new List<bool[]>();
            // For each cell, all IO cells are set to 0, only that cell is raised, and every IO
            // cell is read back. Row k thus holds what each cell showed while cell k was high. Two
            // cells that rise together in both cases give equal rows, which the printout groups.
            foreach (string cell in pinNames)
            {
                pMaster.WriteMultiple(pinNames.ToArray(), zeroes);
                pMaster.WriteMultiple(pinNames.ToArray(), zeroes);
                pMaster.Write(cell, true);
                bool[] temp;
                pMaster.ReadMultiple(pinNames.ToArray(), out temp);
                results.Add(temp);
            }
            printBridgingTestResults(pinNames, results);
        }

        /// <summary>
        /// Rows are compared whole, so cells group only when their entire read-back vectors match.
        /// Each index i starts its own group with every later matching row, so three matching cells
        /// a, b, c print once as a, b, c and again as b, c.
        /// </summary>
        public void printBridgingTestResults(List<string> ioCells, List<bool[]> results)
        {
            List<List<int>> bridging = new List<List<int>>();
            // get which cell couples bridge
            for (int i = 0; i < ioCells.Count(); i++)
            {
                List<int> pairThis = new List<int>();
                for (int j = i + 1; j < ioCells.Count(); j++)
                {
                    if (results.ElementAt(i).SequenceEqual(results.ElementAt(j)))
                    {
                        if (!pairThis.Contains(i))
                        {
                            pairThis.Add(i);
                        }
                        if (!pairThis.Contains(j))
                        {
                            pairThis.Add(j);
                        }
                    }
                }
                if (pairThis.Count() != 0)
                {
                    bridging.Add(pairThis);
                }
            }

            // print short circuited inputs
            if (bridging.Count() != 0)
            {
                string line;
                for (int i = 0; i < bridging.Count(); i++)
                {
                    line = "Bridging suspected between: ";
                    for (int j = 0; j < bridging.ElementAt(i).Count(); j++)
                    {
                        line += getIOpinNameByCell(ioCells[bridging.ElementAt(i).ElementAt(j)]) + "(" + ioCells[bridging.ElementAt(i).ElementAt(j)] + ") ";
                    }
                    Console.WriteLine(line);
                }
            }

            // print IO x IO matrix
            List<string> bridgingPinStatusMatrix = new List<string>();
            // The matrix is transposed against results: line x shows what cell x read during each
            // drive y. A cell that rose only while it was driven itself has a single 1, in its own
            // column.
            for (int x = 0; x < ioCells.Count(); x++)
            {
                string temp = ioCells[x] + "(" + getIOpinNameByCell(ioCells[x]) + ")     \t";
                for (int y = 0; y < ioCells.Count(); y++)
                {
                    if (results[y][x])
                        temp += "1";
                    else
                        temp += "0";
                }
                bridgingPinStatusMatrix.Add(temp);
            }
            foreach (string st in bridgingPinStatusMatrix)
                Console.WriteLine(st);
        }
        /// <summary>
        /// Collects the indexes of true entries; for {true, false, true} it returns [0, 2].
        /// </summary>
        public void findOnes(bool[] list, out List<int> indexes)
        {
            indexes = new List<int>();
            for (int i = 0; i < list.Count(); i++)
            {
                if (list[i])
                {
                    indexes.Add(i);
                }
            }
        }

        /// <summary>
        /// Collects the indexes of false entries; for {true, false, true} it returns [1].
        /// </summary>
        public void findZeroes(bool[] list, out List<int> indexes)
        {
            indexes = new List<int>();
            for (int i = 0; i < list.Count(); i++)
            {
                if (!list[i])
                {
                    indexes.Add(i);
                }
            }
        }

        /// <summary>
        /// Lauches diagnosis for faulty outputs
        /// </summary>
        public void runDiagnostics()
        {
            // Diagnoses each name in _faultyOutputList once. prepareDiagInputs replaces the cell
            // list on each pass, and diagnoseBlock then appends the three control cells to that
            // fresh list.
            List<string> faultyInputCells = new List<string>();
            foreach (string outputPin in _faultyOutputList)
            {
                prepareDiagInputs(outputPin, out faultyInputCells);

                diagnoseBlock(faultyInputCells, outputPin);
            }

            // diagnoseBlock already skips repeated text, so the same finding from several outputs
            // prints once.
            foreach (string diag in _diagnosisList)
            {
                Console.WriteLine(diag);
            }
        }

       

        /// <summary>
        /// Probes one faulty output through its input group. It runs the same control sequence as
        /// executeTest, then reads the output four times with a different group input raised each
        /// time. The four readings form a string such as "1100", which the switches below map to a
        /// stuck-at or bridge diagnosis.
        /// </summary>
        private void diagnoseBlock(List<string> faultyInputCells, string faultyOutput)
        {
            List<bool> outState = new List<bool>();
            string result = "";
            // add dependencies
            faultyInputCells.Add(getCellByPinName("RESET_n"));
            faultyInputCells.Add(getCellByPinName("TEN"));
            faultyInputCells.Add(getCellByPinName("CS_n"));

            // write reset_n off - doesn't matter
            pMaster.NoInitOnStart = true;
            pMaster.WriteMultiple(new string[] {getCellByPinName("TEN"), getCellByPinName("CS_n"), getCellByPinName("RESET_n")},new bool[] {false, true, false});
            pMaster.NoInitOnStart = false;
            // bring all to stable state 00111
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, true, false, false, true });
            // transition - think CLK_c case
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, false, false, false, true });
            // revert CLK_c
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, false, true, false, true });
            // transition - think CKE case
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, false, true, false, true });
            // revert CKE, push 
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, true, true, false, true });
            // CLK_t case, this is the case when faulty output is read.. rest should be the same 
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, true, true, false, true });
            // CLK_t case, this is the case when faulty output is read.. rest should be the same 
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, true, true, true, true });
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, true, true, true, true });
            // outState holds 0 for each group input (two for the complement strobes, three
            // otherwise), then 1 for RESET_n, 1 for TEN and 0 for CS_n. These are the same control
            // levels executeTest forces.
            outState.Add(false);
            outState.Add(false);
            if (!(faultyOutput.Equals("DQSL_c") | faultyOutput.Equals("DQSU_c") | faultyOutput.Equals("DQS_c")))
                outState.Add(false);
            outState.Add(true);
            outState.Add(true);
            outState.Add(false);
            // perform writes with last 2 as dummies, this is the case where faulty output is observable, not sure about clk_c and DM.. cause read might not have happened with last two
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            bool temp;
            pMaster.Read(getCellByOutPinName(faultyOutput), out temp);
            if (temp)
                result += "1";
            else
                result += "0";
            // The following probes raise input 0, then input 1, then input 2, giving vectors 000,
            // 100, 010, 001. For the two-input complement strobes, outState[2] is RESET_n and is
            // left at 1, so those vectors are 00, 10, 01 and 00 again.
            outState[0] = true;
            outState[1] = false;
            if (!(faultyOutput.Equals("DQSL_c") | faultyOutput.Equals("DQSU_c") | faultyOutput.Equals("DQS_c"))) outState[2] = false;
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            pMaster.Read(getCellByOutPinName(faultyOutput), out temp);
            if (temp)
                result += "1";
            else
                result += "0";
            outState[0] = false;
            outState[1] = true;
            if (!(faultyOutput.Equals("DQSL_c") | faultyOutput.Equals("DQSU_c") | faultyOutput.Equals("DQS_c"))) outState[2] = false;
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            pMaster.Read(getCellByOutPinName(faultyOutput), out temp);
            if (temp)
                result += "1";
            else
                result += "0";
            outState[0] = false;
            outState[1] = false;
            if (!(faultyOutput.Equals("DQSL_c") | faultyOutput.Equals("DQSU_c") | faultyOutput.Equals("DQS_c"))) outState[2] = true;
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            pMaster.WriteMultiple(faultyInputCells.ToArray(), outState.ToArray());
            pMaster.Read(getCellByOutPinName(faultyOutput), out temp);
            if (temp)
                result += "1";
            else
                result += "0";

            string diag;
            int onlyDQ8toDQ15;
            // Complement strobes follow BG0 == A3 in calculateMts, so DQSL_c or DQS_c expect 1, 0,
            // 0, 1 over the probes. Each case names one of the two inputs with a stuck value. For
            // example, BG0 held at 0 reads 1, 1, 0, 1, and case "1101" reports that as SAF0 at
            // input 0.
            if (faultyOutput.Equals("DQSL_c") | faultyOutput.Equals("DQSU_c") | faultyOutput.Equals("DQS_c"))
            {
                onlyDQ8toDQ15 = 1;
                switch (result)
                {
                    case "1101":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 1 : 0;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + ")";
                        break;
                    case "1011":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 1 : 0;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + ")";
                        break;
                    case "0010":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 0 : 1;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + ")";
                        break;
                    case "0100":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 0 : 1;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + ")";
                        break;
                    default:
                        diag = "Possible problems are at " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + "), " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + "), TEN(" + getCellByPinName("TEN") + "), RESET_n(" + getCellByPinName("RESET_n") + "), " + faultyOutput + "(" + getCellByOutPinName(faultyOutput) + ")";
                        break;
                }
            }
            else
            {
                // On X8 and X16, DQ0–DQ7 follow the XOR of their three inputs, so the probes
                // expect 0, 1, 1, 1; DQ8–DQ15 expect the inverse. For example, DQ3 with A0 held at
                // 1 reads 1, 1, 0, 0, and case "1100" prints SAF1 at A0. The same string on DQ11
                // prints SAF0, the stuck value that inverted output implies.
                onlyDQ8toDQ15 = 1;
                switch (result)
                {
                    case "1100":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 0 : 1;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + ")";
                        break;
                    case "1010":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 0 : 1;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + ")";
                        break;
                    case "1001":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 0 : 1;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[2]) + "(" + faultyInputCells[2] + ")";
                        break;
                    case "0011":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 1 : 0;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + ")";
                        break;
                    case "0101":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 1 : 0;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + ")";
                        break;
                    case "0110":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 1 : 0;
                        diag = "SAF" + onlyDQ8toDQ15 + " @ " + getPinNameByCell(faultyInputCells[2]) + "(" + faultyInputCells[2] + ")";
                        break;
                    // Strings 0001, 0010 and 0100 name a pair of group inputs as bridged, not a
                    // single stuck pin.
                    case "0001":
                        diag = "Bridge @ " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + ") & " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + ")";
                        break;
                    case "0010":
                        diag = "Bridge @ " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + ") & " + getPinNameByCell(faultyInputCells[2]) + "(" + faultyInputCells[2] + ")";
                        break;
                    case "0100":
                        diag = "Bridge @ " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + ") & " + getPinNameByCell(faultyInputCells[2]) + "(" + faultyInputCells[2] + ")";
                        break;
                    // For 1111 and 0000 the fault is placed on the output pin itself. The digit
                    // after SAF comes only from membership in outputPinsDQ8toDQ15, the same way
                    // for both strings.
                    case "1111":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 1 : 0;
                        diag = "SAF" + onlyDQ8toDQ15 + "@ " + faultyOutput + "(" + getCellByOutPinName(faultyOutput) + ")";
                        break;
                    case "0000":
                        onlyDQ8toDQ15 = (outputPinsDQ8toDQ15.Contains(faultyOutput)) ? 1 : 0;
                        diag = "SAF" + onlyDQ8toDQ15 + "@ " + faultyOutput + "(" + getCellByOutPinName(faultyOutput) + ")";
                        break;
                    default:
                        diag = "Possible problems are at " + getPinNameByCell(faultyInputCells[0]) + "(" + faultyInputCells[0] + "), " + getPinNameByCell(faultyInputCells[1]) + "(" + faultyInputCells[1] + "), " + getPinNameByCell(faultyInputCells[2]) + "(" + faultyInputCells[2] + "), " + faultyOutput + "(" + getCellByOutPinName(faultyOutput) + ")";
                        break;
                }
            }

            // Text identical to an earlier diagnosis is not stored again.
            if (!_diagnosisList.Contains(diag))
            {
                _diagnosisList.Add(diag);
            }
        }

        /// <summary>
        /// Returns the cells of the inputs calculateMts combines for the given output, in the same
        /// order. DQn and DQn+8 share a group because calculateExpectedForPin derives both from the
        /// same term. A name not listed here gives an empty list.
        /// </summary>
        public void prepareDiagInputs(string faultyOutput, out List<string> faultyInputCells)
        {
            faultyInputCells = new List<string>();
            switch (faultyOutput)
            {
                case "DQ0":
                case "DQ8":
                    faultyInputCells.Add(getCellByPinName("A1"));
                    faultyInputCells.Add(getCellByPinName("A6"));
                    faultyInputCells.Add(getCellByPinName("Parity"));
                    break;
                case "DQ1":
                case "DQ9":
                    faultyInputCells.Add(getCellByPinName("A8"));
                    faultyInputCells.Add(getCellByPinName("Alert_n"));
                    faultyInputCells.Add(getCellByPinName("A9"));
                    break;
                case "DQ2":
                case "DQ10":
                    faultyInputCells.Add(getCellByPinName("A2"));
                    faultyInputCells.Add(getCellByPinName("A5"));
                    faultyInputCells.Add(getCellByPinName("A13"));
                    break;
                case "DQ3":
                case "DQ11":
                    faultyInputCells.Add(getCellByPinName("A0"));
                    faultyInputCells.Add(getCellByPinName("A7"));
                    faultyInputCells.Add(getCellByPinName("A11"));
                    break;
                case "DQ4":
                case "DQ12":
                    faultyInputCells.Add(getCellByPinName("CLK_c"));
                    faultyInputCells.Add(getCellByPinName("ODT"));
                    faultyInputCells.Add(getCellByPinName("A15"));
                    break;
                case "DQ5":
                case "DQ13":
                    faultyInputCells.Add(getCellByPinName("CKE"));
                    faultyInputCells.Add(getCellByPinName("A16"));
                    faultyInputCells.Add(getCellByPinName("A10"));
                    break;
                case "DQ6":
                case "DQ14":
                    faultyInputCells.Add(getCellByPinName("ACT_n"));
                    faultyInputCells.Add(getCellByPinName("A4"));
                    faultyInputCells.Add(getCellByPinName("BA1"));
                    break;
                case "DQ7":
                case "DQ15":
                    // The first DQ7 input depends on the type: DBIU_n on X16 and BG1 otherwise,
                    // matching the first pin of the DQ7 formula in calculateMts.
                    faultyInputCells.Add(getCellByPinName(memoryType == MemoryType.X16 ? "DBIU_n" : "BG1"));
                    faultyInputCells.Add(getCellByPinName("DBIL_n"));
                    faultyInputCells.Add(getCellByPinName("CLK_t"));
                    break;
                case "DQSL_t":
                case "DQSU_t":
                case "DQS_t":
                    faultyInputCells.Add(getCellByPinName("A14"));
                    faultyInputCells.Add(getCellByPinName("A12"));
                    faultyInputCells.Add(getCellByPinName("BA0"));
                    break;
                case "DQSL_c":
                case "DQSU_c":
                case "DQS_c":
                    // These outputs have only two inputs, so diagnoseBlock drops the third zero
                    // from outState and decodes them with the two-input table.
                    faultyInputCells.Add(getCellByPinName("BG0"));
                    faultyInputCells.Add(getCellByPinName("A3"));
                    break;
            }
        }

        /// <summary>
        /// Applies the test inputs to DDR and verifies the outputs
        /// </summary>
        public bool executeTest()
        {
            List<string> inCells = new List<string>();
            List<string> outCells = new List<string>();
            List<string> outPins = new List<string>();
            List<string> inPins = new List<string>();
            List<bool> inVals = new List<bool>();
            List<bool> outVals = new List<bool>();

            // TEN, CS_n and RESET_n are forced before values are collected, so the applied vector
            // always carries 1, 0 and 1 on them, whatever the pattern left.
            setValueByPinName("TEN", true);
            setValueByPinName("CS_n", false);
            setValueByPinName("RESET_n", true);

            foreach (MemoryInput i in _memInputList)
            {
                inCells.Add(i.CellName);
                inVals.Add(i.Value);
                inPins.Add(i.MemInputName);
            }

            // outCells keeps _memOutputList order; the read-back loop below relies on this when it
            // stores results by index.
            foreach (MemoryOutput o in _memOutputList)
            {
                outCells.Add(o.CellName);
                outPins.Add(o.MemOutputName);
                outVals.Add(o.Expected);
            }
            // write reset_n off - doesn't matter
            pMaster.NoInitOnStart = true;
            pMaster.WriteMultiple(new string[] { getCellByPinName("TEN"), getCellByPinName("CS_n"), getCellByPinName("RESET_n") }, new bool[] { false, true, false });
            pMaster.NoInitOnStart = false;
            // bring all to stable state 00111
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, true, false, false, true });
            // transition - think CLK_c case
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, false, false, false, true });
            // revert CLK_c
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, false, true, false, true });
            // transition - think CKE case
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, false, true, false, true });
            // revert CKE, push 
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, true, true, false, true });
            // CLK_t case, this is the case when faulty output is read.. rest should be the same 
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, true, true, false, true });
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { false, true, true, true, true, true });
            pMaster.WriteMultiple(new string[] { getCellByPinName("CLK_t"), getCellByPinName("CLK_c"), getCellByPinName("CKE"), getCellByPinName("RESET_n"), getCellByPinName("TEN"), getCellByPinName("CS_n") }, new bool[] { true, false, true, true, true, true });
            pMaster.WriteMultiple(inCells.ToArray(), inVals.ToArray());
            pMaster.WriteMultiple(inCells.ToArray(), inVals.ToArray());
            bool[] temp;
            pMaster.ReadMultiple(outCells.ToArray(), out temp);
            for (int i = 0; i < temp.Length; i++)
            {
                // Measured levels are stored by position, so temp[i] belongs to the i-th mapped
                // output.
                _memOutputList.ElementAt(i).Value = temp[i];
            }
            {
                // Expected values come from _mtList, so calculateMts must have run on the same
                // inputs. Each output that fails in any step is added once to _faultyOutputList,
                // and each call appends one expected row and one measured row.
                List<bool> exps = new List<bool>();
                List<bool> measured = new List<bool>();
                foreach (MemoryOutput o in _memOutputList)
                {

                    o.Expected = calculateExpectedForPin(o.MemOutputName);
                    exps.Add(o.Expected);
                    measured.Add(o.Value);
                    if (o.Expected != o.Value)
                        if (!_faultyOutputList.Contains(o.MemOutputName))
                        {
                            _faultyOutputList.Add(o.MemOutputName);
                        }
                }
                _testOut_Exp.Add(exps);
                _testOut_Mea.Add(measured);
            }

            return false;
        }

        /// <summary>
        /// Calculates the expected outputs and compares them
        /// </summary>
        public bool verifyPassed()
        {
            {
                // Re-derives Expected from the current _mtList and compares it with the last
                // measured Value, recording mismatches as executeTest does. It adds no row to the
                // result history and returns true whatever it finds.
                foreach (MemoryOutput o in _memOutputList)
                {

                    o.Expected = calculateExpectedForPin(o.MemOutputName);
                    if (o.Expected != o.Value)
                        if (!_faultyOutputList.Contains(o.MemOutputName))
                        {
                            _faultyOutputList.Add(o.MemOutputName);
                        }
                }
            }
            return true;
        }

        /// <summary>
        /// Calculates the expected output for a given DDR output given DDR b/d type
        /// </summary>
        /// <param name="outPinName">DDR output pin whose expected value is wanted</param>
        /// <returns>Expected value</returns>
        public bool calculateExpectedForPin(string outPinName)
        {
            // X16 maps DQ0–DQ7 straight to _mtList[0..7] and DQ8–DQ15 to their inverses, and the
            // upper strobe pair is the inverse of the lower pair. For example, with _mtList[2]
            // true, DQ2 is expected 1 and DQ10 0. A name not listed for the type falls through to
            // false.
            switch (memoryType)
            {
                case MemoryType.X16:
                    switch (outPinName)
                    {
                        case "DQ0":
                            return _mtList.ElementAt(0);
                        case "DQ1":
                            return _mtList.ElementAt(1);
                        case "DQ2":
                            return _mtList.ElementAt(2);
                        case "DQ3":
                            return _mtList.ElementAt(3);
                        case "DQ4":
                            return _mtList.ElementAt(4);
                        case "DQ5":
                            return _mtList.ElementAt(5);
                        case "DQ6":
                            return _mtList.ElementAt(6);
                        case "DQ7":
                            return _mtList.ElementAt(7);
                        case "DQ8":
                            return !_mtList.ElementAt(0);
                        case "DQ9":
                            return !_mtList.ElementAt(1);
                        case "DQ10":
                            return !_mtList.ElementAt(2);
                        case "DQ11":
                            return !_mtList.ElementAt(3);
                        case "DQ12":
                            return !_mtList.ElementAt(4);
                        case "DQ13":
                            return !_mtList.ElementAt(5);
                        case "DQ14":
                            return !_mtList.ElementAt(6);
                        case "DQ15":
                            return !_mtList.ElementAt(7);
                        case "DQSL_t":
                            return _mtList.ElementAt(8);
                        case "DQSL_c":
                            return _mtList.ElementAt(9);
                        case "DQSU_t":
                            return !_mtList.ElementAt(8);
                        case "DQSU_c":
                            return !_mtList.ElementAt(9);
                        default:
                            break;
                    }
                    break;
                case MemoryType.X8:
                    switch (outPinName)
                    {
                        case "DQ0":
                            return _mtList.ElementAt(0);
                        case "DQ1":
                            return _mtList.ElementAt(1);
                        case "DQ2":
                            return _mtList.ElementAt(2);
                        case "DQ3":
                            return _mtList.ElementAt(3);
                        case "DQ4":
                            return _mtList.ElementAt(4);
                        case "DQ5":
                            return _mtList.ElementAt(5);
                        case "DQ6":
                            return _mtList.ElementAt(6);
                        case "DQ7":
                            return _mtList.ElementAt(7);
                        case "DQS_t":
                            return _mtList.ElementAt(8);
                        case "DQS_c":
                            return _mtList.ElementAt(9);
                        default:
                            break;
                    }
                    break;
                // X4 folds two terms into each data pin, so terms 0 and 1 both true give DQ0 = 1
                // XOR 1 = 0.
                case MemoryType.X4:
                    switch (outPinName)
                    {
                        case "DQ0":
                            return _mtList.ElementAt(0) ^ _mtList.ElementAt(1);
                        case "DQ1":
                            return _mtList.ElementAt(2) ^ _mtList.ElementAt(3);
                        case "DQ2":
                            return _mtList.ElementAt(4) ^ _mtList.ElementAt(5);
                        case "DQ3":
                            return _mtList.ElementAt(6) ^ _mtList.ElementAt(7);
                        case "DQS_t":
                            return _mtList.ElementAt(8);
                        case "DQS_c":
                            return _mtList.ElementAt(9);
                        default:
                            break;
                    }
                    break;
                default:
                    break;
            }
            return false;

        }

        /// <summary>
        /// Fills the inputs with random patterns
        /// </summary>
        public void fillWithRandom()
        {
            // Each input gets a coin flip. RESET_n and TEN are then set to 1 and CS_n to 0, the
            // same levels executeTest forces.
            Random rand = new Random();
            foreach (MemoryInput m in _memInputList)
            {
                if (rand.NextDouble() >= 0.5)
                    m.Value = true;
                else
                    m.Value = false;
                if (m.MemInputName == "RESET_n")
                {
                    m.Value = true;
                }
                if (m.MemInputName == "TEN")
                {
                    m.Value = true;
                }
                if (m.MemInputName == "CS_n")
                {
                    m.Value = false;
                }
            }
        }

        /// <summary>
        /// Pairs pinList[k] with pattern[k]: '0' gives false and any other character gives true. A
        /// pattern shorter than the pin list throws IndexOutOfRangeException, and extra characters
        /// are ignored.
        /// </summary>
        public void fillWithPattern(string[] pinList, string pattern)
        {
            int count = 0;
            bool val = false;
            foreach (string pin in pinList)
            {
                if (pattern[count].Equals('0'))
                {
                    val = false;
                }
                else
                {
                    val = true;
                }
                setValueByPinName(pin, val);
                count++;
            }
        }

        /// <summary>
        /// Recomputes all ten terms from the current input Values, with unmapped pins reading as
        /// false. Each term combines one input group; for example, pattern "100" on A1, A6 and
        /// Parity gives term 0 = 1 XOR 0 XOR 0 = 1.
        /// </summary>
        private void calculateMts()
        {
            bool x8 = false;
            bool x16 = false;
            bool restNotRequired = false;
            switch (memoryType)
            {
                case MemoryType.X8:
                    x8 = true;
                    break;
                case MemoryType.X16:
                    x16 = true;
                    break;
                default:
                    restNotRequired = true;
                    break;
            }
            _mtList.Clear();
            _mtList.Add(getValueByPinName("A1") ^ getValueByPinName("A6") ^ getValueByPinName("Parity")); // DQ0
            _mtList.Add(getValueByPinName("A8") ^ getValueByPinName("Alert_n") ^ getValueByPinName("A9")); // DQ1
            _mtList.Add(getValueByPinName("A2") ^ getValueByPinName("A5") ^ getValueByPinName("A13")); // DQ2
            _mtList.Add(getValueByPinName("A0") ^ getValueByPinName("A7") ^ getValueByPinName("A11")); // DQ3
            _mtList.Add(getValueByPinName("CLK_c") ^ getValueByPinName("ODT") ^ getValueByPinName("A15")); // DQ4
            // Term 5 ORs RAS_n into A16 and AP into A10 before the XOR, so either name of each
            // pair can raise it.
            _mtList.Add(getValueByPinName("CKE") ^ (getValueByPinName("RAS_n") | getValueByPinName("A16")) ^ (getValueByPinName("A10") | getValueByPinName("AP"))); // DQ5
            _mtList.Add(getValueByPinName("ACT_n") ^ getValueByPinName("A4") ^ getValueByPinName("BA1")); // DQ6
            // Exactly one of x16, x8 and restNotRequired is true, so the OR selects one formula.
            // It is DBIU_n ^ DBIL_n ^ CLK_t on X16, BG1 ^ DBIL_n ^ CLK_t on X8, and BG1 ^ CLK_t on
            // X4.
            _mtList.Add((((x16) & (getValueByPinName("DBIU_n") ^ getValueByPinName("DBIL_n") ^ getValueByPinName("CLK_t"))) | ((x8) & (getValueByPinName("BG1") ^ (getValueByPinName("DBIL_n") ^ getValueByPinName("CLK_t")))) | ((restNotRequired) & (getValueByPinName("BG1") ^ (getValueByPinName("CLK_t")))))); // DQ7
            _mtList.Add(getValueByPinName("A14") ^ getValueByPinName("A12") ^ getValueByPinName("BA0")); // DQSL_t
            // Term 9 is an equality, not an XOR: BG0 and A3 both 0 gives 1, and so does both 1.
            _mtList.Add(getValueByPinName("BG0") == getValueByPinName("A3")); // DQSL_c
        }
        
        #endregion

        #region validation
        /// <summary>
        /// The assignment must match the pattern in Rules.Ddr4Ctm. Callers run this before the
        /// keyword checks, which take the text before '=' from the same string.
        /// </summary>
        private bool ValidateAssignment(string assignment)
        {
            if (!System.Text.RegularExpressions.Regex.IsMatch(assignment, Rules.Ddr4Ctm))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Passes only when the text before the first '=' equals one of InputKeywords; string
        /// equality here is case-sensitive, so "a1" is rejected.
        /// </summary>
        private bool ValidateInputs(string assignment)
        {
            if (!InputKeywords.Contains(assignment.Substring(0, assignment.IndexOf('='))))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Same check as ValidateInputs, against OutputKeywords.
        /// </summary>
        private bool ValidateOutputs(string assignment)
        {
            if (!OutputKeywords.Contains(assignment.Substring(0, assignment.IndexOf('='))))
            {
                return false;
            }
            return true;
        }
        #endregion

    }

}
