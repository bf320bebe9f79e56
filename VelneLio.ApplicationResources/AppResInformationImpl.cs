using System.Collections.Generic;
using System.Configuration;
using System.Drawing;
using System.IO;
using System.Reflection;
using Microsoft.Win32;

namespace VelneLio.ApplicationResources
{
  /// <summary>
  /// Reads application settings from a 'zul.config' file, located next to the assembly, in the local
  /// application data folder or via the add-in's registry entry, falling back to the regular app settings.
  /// </summary>
  internal static class OwnAppSettingsManager
  {
    /// <summary>
    /// One lock guards the cache and the file lookup, so GetValue runs one call at a time.
    /// </summary>
    private static readonly object _typeLock = new();
    /// <summary>
    /// Lives for the whole process. Keys are compared case-sensitively, so "appName" and "AppName"
    /// are cached separately.
    /// </summary>
    private static readonly Dictionary<string, string> _cache = new();

    /// <summary>
    /// Gets the file path to the application's configuration.
    /// </summary>
    /// <remarks>
    /// does no caching, is just calculated anew with each call.
    /// </remarks>
    /// <returns>The file path to the application's configuration.</returns>
    private static string customSettingsFilePath
    {
      // Search order is next to the assembly, then %LOCALAPPDATA%, then the HKLM manifest path,
      // then the HKCU one. The first existing file wins, so HKLM overrides HKCU.
      get
      {
        // If called in a Com host process, then this must return the Assembly file location as
        // realized by AppResInformation is embedded in the Add-In.
        string assemblyFileLocation = typeof(OwnAppSettingsManager).Assembly.Location;

        // Break early
        if (string.IsNullOrEmpty(assemblyFileLocation))
        {
          AppResInformation.Log($"Assembly location file '{assemblyFileLocation}' is NULL or empty. Returning NULL.");
          return null;
        }

        // The local assembly location config file to check...
        string potConfigFilePath = Path.Combine(Path.GetDirectoryName(assemblyFileLocation) ?? string.Empty, "zul.config");
        if (File.Exists(potConfigFilePath))
        {
          AppResInformation.Log($"Config file '{potConfigFilePath}' exists.");
          return potConfigFilePath;
        }

        // Not found. Go on...
        AppResInformation.Log($"Config file '{potConfigFilePath}' does NOT exist. Trying alternative config file path.");

        // Query the %LOCALAPPDATA% folder...
        potConfigFilePath = Path.Combine(Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
          Properties.Resources.AppName + " Outlook Add-in (VSTO)"), "zul.config");
        if (File.Exists(potConfigFilePath))
        {
          AppResInformation.Log($"Alternative config file '{potConfigFilePath}' exists.");
          return potConfigFilePath;
        }

        AppResInformation.Log($"Alternative config file '{potConfigFilePath}' does NOT exists. Trying Registry.");

        // Still not found, so query the Registry.

        // The file path to 'zul.config' could be either in 'LocalMachine' or in 'CurrentUser'. We pick 'LocalMachine' if both exist,
        // because in an enterprise environment that makes sense.
        potConfigFilePath = preparePath(getRegistryKey(Registry.LocalMachine,
          @"Software\Microsoft\Office\Outlook\Addins\VelneLioVstoOutlookAddIn", @"Manifest"), "zul.config");
        // preparePath returns null unless the manifest file named in the registry exists.
        if (!string.IsNullOrEmpty(potConfigFilePath) && File.Exists(potConfigFilePath))
        {
          AppResInformation.Log($"Config file '{potConfigFilePath}' from Registry 'HKEY_LOCAL_MACHINE' exists.");
          return potConfigFilePath;
        }

        AppResInformation.Log($"Config file '{potConfigFilePath}' from Registry 'HKEY_LOCAL_MACHINE' does NOT exist. Trying 'HKEY_CURRENT_USER'.");

        potConfigFilePath = preparePath(getRegistryKey(Registry.CurrentUser,
          @"Software\Microsoft\Office\Outlook\Addins\VelneLioVstoOutlookAddIn", @"Manifest"), "zul.config");
        if (!string.IsNullOrEmpty(potConfigFilePath) && File.Exists(potConfigFilePath))
        {
          AppResInformation.Log($"Config file '{potConfigFilePath}' from Registry 'HKEY_CURRENT_USER' exists.");
          return potConfigFilePath;
        }

        // End of fallbacks, genuinely giving up
        AppResInformation.Log($"Config file '{potConfigFilePath}' from Registry 'HKEY_CURRENT_USER' does NOT exist. Giving up.");
        return null;
      }
    }

    private static string getRegistryKey(RegistryKey root, string path, string name)
    {
      // OpenSubKey gives null when the key is missing. A value that is absent or not a string also
      // yields null.
      var sk = root.OpenSubKey(path);
      try
      {
        return sk?.GetValue(name) as string;
      }
      finally
      {
        sk?.Close();
      }
    }

    private static string preparePath(string potFilePath, string newFileName)
    {
      AppResInformation.Log($"Trying potential file path parsing from Registry value '{potFilePath}'.");

      // It's OK if we did not find it in the Registry.
      if (string.IsNullOrEmpty(potFilePath))
        return null;

      // Remove the suffix which indicates to use the file location of the add-in's manifest.
      if (potFilePath.EndsWith("|" + "vstolocal"))
        potFilePath = potFilePath.Substring(0, potFilePath.Length - ("|" + "vstolocal").Length);

      // Start with the usual: File path prefix to remove...
      if (potFilePath.StartsWith("file:///"))
      {
        potFilePath = potFilePath.Substring("file:///".Length);
      }

      potFilePath = potFilePath.Replace("/", @"\\");

      return File.Exists(potFilePath) ? Path.Combine(Path.GetDirectoryName(potFilePath) ?? string.Empty, newFileName) : null;
    }

    /// <summary>
    /// Gets the value of an AppSettings value by its key. The value must be embedded in the conventional config file,
    /// like "App.config" or something VSTO-specific.
    /// </summary>
    /// <param name="key">Key to get the value for.</param>
    /// <returns>The value or <c>null</c>, if none was found.</returns>
    public static string GetValue(string key)
    {
      lock (_typeLock)
      {
        // Don't bother finding, if the value is cached. Works since restart of the host application (Outlook).
        if (_cache != null && _cache.TryGetValue(key, out var value) && !string.IsNullOrEmpty(value))
        {
          AppResInformation.Log($"Returning value '{value}' for key '{key}' from cache.");
          return value;
        }

        var file = customSettingsFilePath;
        if (!string.IsNullOrEmpty(file) && File.Exists(file))
        {
          AppResInformation.Log($"Using log file '{file}'.");

          var configurationFileMap = new ExeConfigurationFileMap { ExeConfigFilename = file };

          // Only the appSettings section of the mapped file is read. An absent key gives null and
          // falls through to the regular settings.
          value = ConfigurationManager.OpenMappedExeConfiguration(configurationFileMap, ConfigurationUserLevel.None)
              .AppSettings?.Settings?[key]?.Value;

          if (!string.IsNullOrEmpty(value))
          {
            if (_cache != null)
              _cache[key] = value;
            AppResInformation.Log($"Returning value '{value}' for key '{key}' from live (1).");
            return value;
          }
        }
        else
        {
          AppResInformation.Log($"NOT using log file '{file}' because empty or does not exist.");
        }

        // Reached when no custom file exists or it lacks a non-empty value for the key. The result
        // is cached even when null.
        var appSettingValue = ConfigurationManager.AppSettings[key];
        if (_cache != null)
        {
          _cache[key] = appSettingValue;
        }

        AppResInformation.Log($"Returning value '{appSettingValue}' for key '{key}' from live (2).");
        return appSettingValue;
      }
    }
  }

  /// <summary>
  /// Helper implementation to access the app resources embedded as `custom tool` `resx` file, a `Visual studio` feature,
  /// with values overridable by the application settings.
  /// </summary>
  internal static class AppResInformationImpl
  {
    static readonly object _typeLock = new();
    [System.ThreadStatic]
    static bool _insideGetString;

    /// <summary>
    /// Gets an image either from the image file named in the app setting <paramref name="key"/>
    /// or, alternatively, <paramref name="defaultImage"/>.
    /// </summary>
    /// <param name="defaultImage">Value to return if it can't be retrieved from the appSettings.</param>
    /// <param name="key">Key in .NET AppSettings for this value.</param>
    /// <returns><paramref name="defaultImage"/> if not present in the configuration, else the image from there.</returns>
    public static Image GetImage(Image defaultImage, string key)
    {
      var imageFilePath = OwnAppSettingsManager.GetValue(key);
      if (string.IsNullOrEmpty(imageFilePath))
        return defaultImage;

      // Image.FromFile keeps the file open until the image is disposed. Every call returns a new
      // Image owned by the caller.
      lock (_typeLock)
      {
        // A relative path is tried first against the current directory, then against the
        // assembly's directory.
        if (File.Exists(imageFilePath))
          return Image.FromFile(imageFilePath);

        var absolute = Path.Combine(Path.GetDirectoryName(typeof(AppResInformationImpl).Assembly.Location) ?? string.Empty, imageFilePath);
        if (File.Exists(absolute))
          return Image.FromFile(absolute);
      }

      return defaultImage;
    }

    /// <summary>
    /// Gets a string either from the app setting <paramref name="appSettingsKey"/>, from
    /// <see cref="AppResInformation.NeedAlternativeString"/> or, alternatively, <paramref name="value"/>.
    /// </summary>
    /// <param name="value">Value to return if it can't be retrieved from the appSettings.</param>
    /// <param name="appSettingsKey">Key in .NET AppSettings for this value.</param>
    /// <returns><paramref name="value"/> if not present in the configuration, else the value from there.</returns>
    public static string GetString(string value, string appSettingsKey)
    {
      var appSetting = OwnAppSettingsManager.GetValue(appSettingsKey);
      // The host fallback runs only when the settings give no non-empty value. _insideGetString,
      // one per thread, keeps a fallback that reads AppResInformation properties from calling
      // itself again, and lets other threads wait for the lock instead of skipping the fallback.
      if (string.IsNullOrEmpty(appSetting) && AppResInformation.NeedAlternativeString != null && !_insideGetString)
      {
        lock (_typeLock)
        {
          _insideGetString = true;
          appSetting = AppResInformation.NeedAlternativeString(appSettingsKey);
          _insideGetString = false;
        }
      }

      if (!string.IsNullOrEmpty(appSetting))
        return appSetting;

      // Never returns null; a null default becomes empty.
      return value ?? string.Empty;
    }
  }
}
