/*
 * Drives an SPI bus by bit-banging four pins (SCK, MISO, MOSI, SS) through boundary-scan cells.
 * Each operation builds a flat list of per-cell values, one group of 12 per scan vector, and sends
 * it to InstrumentProvider.InvokeDirectScanchainReadWriteBurst as a single burst. WriteByte and
 * ReadByte call the private Start on first use, which drives SS low. Stop releases the lines and
 * clears the started flag. SpiMode picks clock polarity and phase, and these decide the edge order
 * used by every bit.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Lansavex
{
  /// <summary>
  /// SPI master built on Instrument. The four pin locations are resolved once in the constructor
  /// and then read by every sequence builder.
  /// </summary>
  public class Spi : Instrument
  {
    /// <summary>
    /// Scan chain index taken from SCK. Every burst uses it for all four lines.
    /// </summary>
    private readonly int _scIdx;
    /// <summary>
    /// Equals _cellList.Count - 1, which is 11 for the twelve cell addresses. It is added to
    /// writeList.Count when a driven level is recorded.
    /// </summary>
    private readonly int _offset;

    /// <summary>
    /// Compared against SpiByteOrder.MSBFirst. Any other value takes the LSB-first branches.
    /// </summary>
    private readonly int _byteOrder;
    /// <summary>
    /// Starts at 0. _cpol and _cpha default to false, which matches mode 0.
    /// </summary>
    private int _spiMode;
    private readonly Testbus.CellLocation _sck;
    private readonly Testbus.CellLocation _miso;
    private readonly Testbus.CellLocation _mosi;
    private readonly Testbus.CellLocation _ss;
    /// <summary>
    /// Handler read from the base class ScanChainHandler property at construction and passed to
    /// every burst.
    /// </summary>
    private readonly IntPtr _scHandler;

    /// <summary>
    /// Twelve addresses in the fixed order SCK, MISO, MOSI, SS, each as control, output, input. The
    /// values appended to a write list must follow the same order.
    /// </summary>
    private readonly List<ScanCellAddress> _cellList;

    private bool _cpol;
    private bool _cpha;
    private bool _isStarted;

    #region constructors

    /// <summary>
    /// Public entry point that builds the default instrument and reporter providers. Bytes go MSB
    /// first unless byteOrder says otherwise.
    /// </summary>
    public Spi(Testbus testbus, string locationSck, string locationMiso, string locationMosi, string locationSs, int byteOrder = (int) SpiByteOrder.MSBFirst)
            : this(testbus, new InstrumentProvider(testbus.lc), new ReporterProvider(), locationSck, locationMiso, locationMosi, locationSs, byteOrder)
    {
    }

    /// <summary>
    /// Takes the providers as arguments so they can be substituted. It resolves the location
    /// strings through Testbus.GetCellLocation before any other setup.
    /// </summary>
    internal Spi(Testbus testbus, IInstrumentProvider instrumentProvider, IReporterProvider reporterProvider,
      string sck, string miso, string mosi, string ss, int byteOrder)
      : base(instrumentProvider, testbus, new ReportHandler(reporterProvider, testbus.Reporter))
    {
      _sck = Testbus.GetCellLocation(sck);
      _miso = Testbus.GetCellLocation(miso);
      _mosi = Testbus.GetCellLocation(mosi);
      _ss = Testbus.GetCellLocation(ss);

      _byteOrder = byteOrder;
      _spiMode = 0;

      // All four lines are assumed to share SCK's scan chain, because only this index is passed to
      // the burst.
      _scIdx = _sck.ScanchainIndex;
      _scHandler = ScanChainHandler;


      // The burst's vector count is writeList.Count / _cellList.Count, so the write list length
      // must stay a multiple of 12.
      _cellList = new List<ScanCellAddress>
      {
        new ScanCellAddress
        {
          CellIndex = _sck.ControlCellIndex,
          DeviceIndex = _sck.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _sck.OutputCellIndex,
          DeviceIndex = _sck.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _sck.InputCellIndex,
          DeviceIndex = _sck.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _miso.ControlCellIndex,
          DeviceIndex = _miso.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _miso.OutputCellIndex,
          DeviceIndex = _miso.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _miso.InputCellIndex,
          DeviceIndex = _miso.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _mosi.ControlCellIndex,
          DeviceIndex = _mosi.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _mosi.OutputCellIndex,
          DeviceIndex = _mosi.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _mosi.InputCellIndex,
          DeviceIndex = _mosi.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _ss.ControlCellIndex,
          DeviceIndex = _ss.DeviceIndex
        },
        new ScanCellAddress
        {
          CellIndex = _ss.OutputCellIndex,
          DeviceIndex = _ss.DeviceIndex

        },
        new ScanCellAddress
        {
          CellIndex = _ss.InputCellIndex,
          DeviceIndex = _ss.DeviceIndex
        }
      };

      // Gives 11 for this fixed list.
      _offset = _cellList.Count - 1;
    }

    #endregion constructors

    /// <summary>
    /// Modes 0 to 3. Bit 1 sets CPOL and bit 0 sets CPHA. For example, mode 2 gives CPOL true and
    /// CPHA false.
    /// </summary>
    public int SpiMode
    {
      set
      {
        // Values outside 0 to 3 are ignored without error, so the previous mode stays in effect.
        if (value > 3 || value < 0)
        {
          return;
        }
        _spiMode = value;
        _cpol = (value & 0x2) > 0;
        _cpha = (value & 0x1) > 0;
      }
      get { return _spiMode; }
    }

    public void WriteByte(int regData)
    {
      WriteByte(regData, Constants.DefaultSpiRegSize);
    }

    /// <summary>
    /// Shifts out the low `size` bits of regData, two scan vectors per bit. The values read back
    /// are not used.
    /// </summary>
    public void WriteByte(int regData, int size)
    {
      ValidateSpiLines();
      ValidateMaxRegSize(size);

      // The first transfer after construction or Stop adds a separate burst that sets SCK idle and
      // SS low.
      if (!_isStarted)
      {
        Start();
      }

      var writeList = new List<int>();
      var readValIdxs = new Dictionary<int, int>();
      // For 8 bits this builds 16 vectors of 12 values each, 192 entries in total.
      CombineWriteSeq(writeList, regData, size, readValIdxs);
      var readVal = new int[writeList.Count];

      // The vector count divides the list length by 12.
      InstrumentProvider.InvokeDirectScanchainReadWriteBurst(_scHandler, _scIdx, writeList.Count / _cellList.Count,
        _cellList.Count, _cellList.ToArray(), writeList.ToArray(), readVal, true);
    }

    public void ReadByte(out int regData)
    {
      ReadByte(out regData, Constants.DefaultSpiRegSize);
    }

    /// <summary>
    /// Clocks `size` bits in from MISO and assembles them into regData according to _byteOrder.
    /// </summary>
    public void ReadByte(out int regData, int size)
    {
      ValidateSpiLines();
      ValidateMaxRegSize(size);

      if (!_isStarted)
      {
        Start();
      }

      var writeList = new List<int>();
      var readValIdxs = new List<int>();
      // The sequence is the same for both byte orders. Only the assembly below differs.
      CombineReadSeq(writeList, size, readValIdxs);
      var readVal = new int[writeList.Count];

      InstrumentProvider.InvokeDirectScanchainReadWriteBurst(_scHandler, _scIdx, writeList.Count / _cellList.Count,
        _cellList.Count, _cellList.ToArray(), writeList.ToArray(), readVal, true);

      // There is one index per bit and size is at least 1 after validation, so Max() always has
      // elements.
      if (readValIdxs.Max() >= readVal.Length || readValIdxs.Count > size)
      {
        throw new LansavexException("error in read size");
      }

      regData = 0;
      // MSB first: the first bit read lands at position size-1. With size 8 and bits
      // 1,0,0,0,0,0,0,1 the result is 0x81.
      if (_byteOrder == (int) SpiByteOrder.MSBFirst)
      {
        // idx is decremented before each shift, so the shifts run from size-1 down to 0.
        var idx = size;
        foreach (var val in readValIdxs)
        {
          idx--;
          var bit = readVal[val] << idx;
          regData |= bit;
        }
      }
      else
      {
        // LSB first: the first bit read goes to bit 0. The same sample 1,0,0,0,0,0,0,1 again gives
        // 0x81, while 1,1,0,0,0,0,0,0 gives 0x03.
        var idx = 0;
        foreach (var rv in readValIdxs)
        {
          var bit = readVal[rv] << idx;
          regData |= bit;
          idx++;
        }
      }
    }

    /// <summary>
    /// Ends a transfer with two vectors. The first sets SCK idle and SS high, the second releases
    /// all four lines. It can be called even when no transfer has started.
    /// </summary>
    public void Stop()
    {
      ValidateSpiLines();
      var writeList = new List<int>();
      CombineStop(writeList);
      var readVal = new int[writeList.Count];
      // Passes false as the last argument, where WriteByte and ReadByte pass true.
      InstrumentProvider.InvokeDirectScanchainReadWriteBurst(_scHandler, _scIdx, writeList.Count / _cellList.Count,
        _cellList.Count, _cellList.ToArray(), writeList.ToArray(), readVal, false);
      _isStarted = false;
    }

    /// <summary>
    /// One vector that sets SCK to its idle level for the current CPOL, releases MISO and MOSI, and
    /// drives SS low.
    /// </summary>
    private void Start()
    {
      var writeList = new List<int>();
      var readValIdxs = new Dictionary<int, int>();
      CombineStart(writeList, readValIdxs);
      var readVal = new int[writeList.Count];


      InstrumentProvider.InvokeDirectScanchainReadWriteBurst(_scHandler, _scIdx, writeList.Count / _cellList.Count,
        _cellList.Count, _cellList.ToArray(), writeList.ToArray(), readVal, false);

      _isStarted = true;
    }

    /// <summary>
    /// The levels recorded for SCK and SS are the values driven in this vector.
    /// </summary>
    private void CombineStart(ICollection<int> writeList, IDictionary<int, int> readValIdxs)
    {
      if (_cpol)
      {
        SetOne(writeList, _sck);
        readValIdxs.Add(writeList.Count + _offset, 1);
      }
      else
      {
        SetZero(writeList, _sck);
        readValIdxs.Add(writeList.Count + _offset, 0);
      }

      ReleaseLine(writeList, _miso);
      ReleaseLine(writeList, _mosi);

      // Driving SS low selects the slave for every later bit, until Stop.
      SetZero(writeList, _ss);
      readValIdxs.Add(writeList.Count + _offset, 0);
      _isStarted = true;
    }

    /// <summary>
    /// Uses the same SCK idle level as CombineStart, so SCK does not toggle while SS rises.
    /// </summary>
    private void CombineStop(ICollection<int> writeList)
    {
      if (_cpol)
      {
        SetOne(writeList, _sck);
      }
      else
      {
        SetZero(writeList, _sck);
      }

      ReleaseLine(writeList, _miso);
      ReleaseLine(writeList, _mosi);

      SetOne(writeList, _ss);

      // The second vector: all lines are released after deselection.
      ReleaseLine(writeList, _sck);
      ReleaseLine(writeList, _miso);
      ReleaseLine(writeList, _mosi);
      ReleaseLine(writeList, _ss);
      _isStarted = false;
    }

    /// <summary>
    /// Two vectors per bit. MSB first tests bit i-1 for i from size down to 1. For example, 0x05
    /// with size 4 sends 0,1,0,1.
    /// </summary>
    private void CombineWriteSeq(ICollection<int> writeList, int regData, int size, IDictionary<int, int> readValIdxs)
    {
      if (_byteOrder == (int)SpiByteOrder.MSBFirst)
      {
        for (var i = size; i > 0; i--)
        {
          var setBit = ((1 << (i - 1)) & regData) > 0;
          SetBit(writeList, setBit, readValIdxs);
        }
      }
      else
      {
        for (var i = 0; i < size; i++)
        {
          var setBit = ((1 << i) & regData) > 0;
          SetBit(writeList, setBit, readValIdxs);
        }
      }
    }

    /// <summary>
    /// `size` iterations, two vectors each. Byte order does not change the clocking.
    /// </summary>
    private void CombineReadSeq(ICollection<int> dataOutWriteList, int size, ICollection<int> dataOutValueIdxs)
    {
      for (var i = size; i > 0; i--)
      {
        ReadBit(dataOutWriteList, dataOutValueIdxs);
      }
    }

    /// <summary>
    /// MOSI holds the same level in both vectors of a bit, so it stays stable across both clock
    /// edges. SS stays low in both.
    /// </summary>
    private void SetBit(ICollection<int> writeList, bool bit, IDictionary<int, int> readValIdxs)
    {
      // With CPHA set, the leading edge comes first and then the trailing edge. MISO is given -1
      // in every slot with SkipLine.
      if (_cpha)
      {
        SetLeadingEdge(writeList);
        SkipLine(writeList, _miso);
        if (bit)
        {
          SetOne(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 1);
        }
        else
        {
          SetZero(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 0);
        }
        SetZero(writeList, _ss);

        SetTrailingEdge(writeList);
        SkipLine(writeList, _miso);
        if (bit)
        {
          SetOne(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 1);
        }
        else
        {
          SetZero(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 0);
        }
        SetZero(writeList, _ss);
      }
      else
      {
        // With CPHA clear, SCK is first set to its idle level and then to the active level. MISO
        // is released instead of skipped.
        SetTrailingEdge(writeList);
        ReleaseLine(writeList, _miso);
        if (bit)
        {
          SetOne(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 1);
        }
        else
        {
          SetZero(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 0);
        }
        SetZero(writeList, _ss);

        SetLeadingEdge(writeList);
        ReleaseLine(writeList, _miso);
        if (bit)
        {
          SetOne(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 1);
        }
        else
        {
          SetZero(writeList, _mosi);
          readValIdxs.Add(writeList.Count + _offset, 0);
        }
        SetZero(writeList, _ss);
      }
    }

    /// <summary>
    /// Both MISO and MOSI are released. The sample is taken in the second vector of each bit.
    /// </summary>
    private void ReadBit(ICollection<int> dataOutWriteList, ICollection<int> dataOutValueIdxs)
    {
      if (_cpha)
      {
        SetLeadingEdge(dataOutWriteList);
        ReleaseLine(dataOutWriteList, _miso);
        ReleaseLine(dataOutWriteList, _mosi);
        SetZero(dataOutWriteList, _ss);

        SetTrailingEdge(dataOutWriteList);
        ReleaseLine(dataOutWriteList, _miso);
        // Records the position of the last value just added for MISO. ReadByte reads that slot
        // from readVal.
        dataOutValueIdxs.Add(dataOutWriteList.Count - 1);
        ReleaseLine(dataOutWriteList, _mosi);
        SetZero(dataOutWriteList, _ss);
      }
      else
      {
        SetTrailingEdge(dataOutWriteList);
        ReleaseLine(dataOutWriteList, _miso);
        ReleaseLine(dataOutWriteList, _mosi);
        SetZero(dataOutWriteList, _ss);

        SetLeadingEdge(dataOutWriteList);
        ReleaseLine(dataOutWriteList, _miso);
        dataOutValueIdxs.Add(dataOutWriteList.Count - 1);
        ReleaseLine(dataOutWriteList, _mosi);
        SetZero(dataOutWriteList, _ss);
      }
    }

    /// <summary>
    /// Leading edge means SCK moves away from idle: low when CPOL is set, high otherwise.
    /// </summary>
    private void SetLeadingEdge(ICollection<int> writeList)
    {
      if (_cpol)
      {
        SetZero(writeList, _sck);        
      }
      else
      {        
        SetOne(writeList, _sck);
      }
    }

    /// <summary>
    /// Trailing edge returns SCK to its idle level.
    /// </summary>
    private void SetTrailingEdge(ICollection<int> writeList)
    {
      if (_cpol)
      {
        SetOne(writeList, _sck);  
      }
      else
      {        
        SetZero(writeList, _sck);
      }
    }

    private void SetZero(ICollection<int> writeList, Testbus.CellLocation cell)
    {
      if (cell.ControlCellIndex >= 0)
      {
          // The control slot gets the inverse of DisableValue, which enables the driver. The
          // output slot gets 0.
          int zero = cell.DisableValue ? 0 : 1;
          Helper.SetLine(writeList, zero, 0, -1);
      }
      else
      {
        throw new LansavexException("access to SPI lines unavailable");
      }
    }

    private void SetOne(ICollection<int> writeList, Testbus.CellLocation cell)
    {
      if (cell.ControlCellIndex >= 0)
      {
          int enable = cell.DisableValue ? 0 : 1;
          Helper.SetLine(writeList, enable, 1, -1);
      }
      else
      {
        throw new LansavexException("access to SPI lines unavailable");
      }
    }

    /// <summary>
    /// Writes -1 to all three slots, so the pin still takes its place in the vector.
    /// </summary>
    private void SkipLine(ICollection<int> writeList, Testbus.CellLocation cell)
    {
      if (cell.ControlCellIndex >= 0)
      {
        Helper.SetLine(writeList, -1, -1, -1);
      }
      else
      {
        throw new LansavexException("access to SPI lines unavailable");
      }
    }

    /// <summary>
    /// The control slot gets DisableValue, and the output slot gets -1.
    /// </summary>
    private void ReleaseLine(ICollection<int> writeList, Testbus.CellLocation cell)
    {
      if (cell.ControlCellIndex >= 0)
      {
          int disable = cell.DisableValue ? 1 : 0;
          Helper.SetLine(writeList, disable, -1, -1);
      }
      else
      {
        throw new LansavexException("access to SPI lines unavailable");
      }
    }

    /// <summary>
    /// Checked before each public transfer, so a missing control cell fails before any burst is
    /// sent.
    /// </summary>
    private void ValidateSpiLines()
    {
      if (_miso.ControlCellIndex < 0 || _mosi.ControlCellIndex < 0 || _sck.ControlCellIndex < 0 || _ss.ControlCellIndex < 0)
      {
        throw new LansavexException("access to SPI lines unavailable");
      }
    }

    /// <summary>
    /// Accepts 1 up to Constants.SpiMaxRegSize. Zero and negative sizes throw.
    /// </summary>
    private void ValidateMaxRegSize(int size)
    {
      if (size <= 0 || size > Constants.SpiMaxRegSize)
      {
        throw new LansavexException("Incorrect size");
      }
    }
  }
}
