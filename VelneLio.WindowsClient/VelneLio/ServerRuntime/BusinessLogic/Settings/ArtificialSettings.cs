namespace VelneLio.ServerRuntime.BusinessLogic.Settings
{
  using System.Xml.Serialization;

  /// <summary>
  /// Names of the artificial settings.
  /// </summary>
  public static class ArtificialSettings
  {
    /// <summary>
    /// These are key strings, not values. Their casing differs between entries, so keep each
    /// literal unchanged.
    /// </summary>
    public const string SendMeUrl = "sendMeUrl";

    /// <summary>
    /// The minimum password length
    /// </summary>
    public const string PasswordMinLength = "PasswordMinLength";

    /// <summary>
    /// The maximum password length
    /// </summary>
    public const string PasswordMaxLength = "PasswordMaxLength";

    public const string UploadUniqueID = "uploadUniqueID";
  }
}
