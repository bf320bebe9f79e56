using System;
using System.Diagnostics;
using System.Drawing;
using System.Resources;

namespace VelneLio.ApplicationResources
{

  /// <summary>
  /// Vendor independent information about the application.
  /// </summary>
  public static class AppResInformation
  {
    /// <summary>
    /// Set while Log is writing on this thread, so a trace listener that logs again during the
    /// write is ignored instead of recursing, while other threads still log.
    /// </summary>
    [ThreadStatic]
    static bool _insideLog;

    /// <summary>
    /// Should this application be registered for all users in the VSTO Addin case?
    /// </summary>
    public static bool RegisterForAllUsers
    {
      get
      {
        bool result;
        // Only a setting that parses as a boolean "true" (case-insensitive) gives true; a missing,
        // empty or unparsable value gives false.
        return bool.TryParse(AppResInformationImpl.GetString(protect(() => Properties.Resources.RegisterForAllUsers),
          "allUsers"), out result) && result;
      }
    }

    /// <summary>
    /// Effectively visible name of the application, usually the ones defined in the simple true `App resources`.
    /// </summary>
    public static string AppName =>
      AppResInformationImpl.GetString(protect(() => Properties.Resources.AppName), "appName");

    /// <summary>
    /// Vendor's name, likely company's name.
    /// </summary>
    public static string VendorName =>
      AppResInformationImpl.GetString(protect(() => Properties.Resources.VendorName), "vendorName");

    /// <summary>
    /// Vendor's URL, where this application has it's homepage.
    /// </summary>
    public static string VendorUrl =>
      AppResInformationImpl.GetString(protect(() => Properties.Resources.VendorUrl), "vendorUrl");

    /// <summary>
    /// A Proxy adress to use for very network request, or <see cref="string.Empty"/> which means no proxy required,
    /// or <c>null</c> which means use the system's settings.
    /// </summary>
    public static string ProxyAddress =>
      AppResInformationImpl.GetString(string.Empty, "proxyAddress");

    /// <summary>
    /// A default base URL (without trailing slash).
    /// </summary>
    public static string DefaultBaseUrl =>
      AppResInformationImpl.GetString(protect(() => Properties.Resources.DefaultBaseUrl), "baseUrl").TrimEnd('/');

    /// <summary>
    /// A logo usable for 16*16 pixels
    /// </summary>
    public static Image Logo16X16 =>
      AppResInformationImpl.GetImage(protect(() => Properties.Resources.applogo_16x16), "logo16x16");

    /// <summary>
    /// A logo usable for 24*24 pixels
    /// </summary>
    public static Image Logo24X24 =>
      AppResInformationImpl.GetImage(protect(() => Properties.Resources.applogo_24x24), "logo24x24");

    /// <summary>
    /// A logo usable for 32*32 pixels
    /// </summary>
    public static Image Logo32X32 =>
      AppResInformationImpl.GetImage(protect(() => Properties.Resources.applogo_32x32), "logo32x32");

    /// <summary>
    /// If <paramref name="input"/> is a <see cref="string"/>, it is returned after having <see cref="ReplacePlaceholders(string)"/>
    /// applied before. In all other cases what's the put is returned as is, including <c>null</c>.
    /// </summary>
    /// <param name="input">String to replace placeholders in or anything else.</param>
    /// <returns>The preprocessed string or the unchanged input object.</returns>
    public static object ReplacePlaceholders(object input)
    {
      var inputString = input as string;

      // Null, empty strings and non-string objects are returned as the very same object.
      return string.IsNullOrEmpty(inputString) ? input : ReplacePlaceholders(inputString);
    }

    /// <summary>
    /// An <see cref="Action"/> called with an error message when an embedded resource can't be read.
    /// </summary>
    public static Action<string> WantLog { get; set; }

    internal static void Log(string text)
    {
      if (_insideLog)
        return;

      _insideLog = true;

      try
      {
        if (text == null)
          text = string.Empty;

        Trace.TraceInformation(text);
      }
      finally
      {
        _insideLog = false;
      }
    }

    /// <summary>
    /// The setter is public and the getter internal, so a host can supply a fallback lookup that
    /// only GetString consults.
    /// </summary>
    public static NeedAlternativeStringDelegate NeedAlternativeString { internal get; set; }

    /// <summary>
    /// If <paramref name="input"/> is not <c>null</c> or empty, the embedded tokens <c>{VendorName}</c>, <c>{VendorUrl}</c>,
    /// <c>{AppName}</c>, <c>{ProxyAddress}</c> and <c>{DefaultBaseUrl}</c> are replaced with their respective values.
    /// </summary>
    /// <param name="input">String to do the replacement on, or <c>null</c>, or <see cref="string.Empty"/>.</param>
    /// <returns>The result or the input directly if its <c>null</c> or empty.</returns>
    public static string ReplacePlaceholders(string input)
    {
      if (string.IsNullOrEmpty(input)) return input;
      // Each token reads its property anew, so every call goes through the settings lookup again.
      // A value may itself contain a later token: an AppName holding "{ProxyAddress}" is expanded
      // by the later step.
      return input
          .Replace("{VendorName}", VendorName)
          .Replace("{VendorUrl}", VendorUrl)
          .Replace("{AppName}",    AppName)
          .Replace("{ProxyAddress}", ProxyAddress)
          .Replace("{DefaultBaseUrl}", DefaultBaseUrl)
        ;
    }

    private static string protect(Func<string> f)
    {
      try
      {
        var result = f?.Invoke();
        // A null result becomes empty, so GetString always receives a non-null built-in default.
        if (result == null) result = string.Empty;
        return result;
      }
      catch (MissingManifestResourceException ex)
      {
        // Only a missing manifest resource is caught; any other exception propagates to the
        // caller.
        WantLog?.Invoke($"Fehler '{ex.Message}' beim Ersetzen von Platzhaltern: {ex}");
        return string.Empty;
      }
    }

    private static Image protect(Func<Image> f)
    {
      try
      {
        // Unlike the string overload, null stays null, so a logo property can return null when
        // nothing overrides it.
        return f?.Invoke();
      }
      catch (MissingManifestResourceException ex)
      {
        WantLog?.Invoke($"Fehler '{ex.Message}' beim Ersetzen von Platzhaltern: {ex}");
        return null;
      }
    }
  }
}
