namespace Lansavex
{
  /// <summary>
  /// Order in which the bits of a SPI word are shifted
  /// </summary>
  public enum SpiByteOrder
  {
    /// <summary>
    /// Explicit values keep the numeric encoding fixed. MSBFirst is 0, so it is the value of an
    /// unset field.
    /// </summary>
    MSBFirst = 0,
    LSBFirst = 1
  }
}
