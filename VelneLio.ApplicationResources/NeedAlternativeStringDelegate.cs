/*
 * Lets the host supply a string for a settings key that configuration leaves empty.
 */
namespace VelneLio.ApplicationResources
{
  /// <summary>
  /// A null or empty return makes GetString use its resource default.
  /// </summary>
  public delegate string NeedAlternativeStringDelegate(string key);
}
