/*
 * An empty public class with no members, state or behavior.
 */
namespace Lansavex
{
  public class CustomSpiFlashModel
  {
  }
}
