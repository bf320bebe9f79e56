/*
 * Maps free-form language strings onto a fixed table of supported cultures and exposes that table
 * to the UI. The static list of LanguageInfo entries is the single source: each entry builds its
 * CultureInfo when its long code is assigned, and derives its short codes lazily by calling back
 * into MapLanguageCode. MapLanguageCode reduces input to a code from the table or "en", and
 * CreateSpecificCulture and GetLanguageInfo build on that mapping or on the sorted end-user list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.Resources;
using System.Windows.Forms;
using System.ComponentModel;
using ZetaLongPaths;

namespace VelneLio.WindowsClient.Code.Language
{
  using System.Diagnostics;

  public static class LanguageHelper
  {
    /// <summary>
    /// Each read builds a fresh sorted array, so a caller may reorder or change it without
    /// affecting other callers.
    /// </summary>
    public static LanguageInfo[] AllEndUserCultures
    {
        get { return AllEndUserCulturesUnfiltered; }
    }

    private static LanguageInfo[] AllEndUserCulturesUnfiltered
    {
      get
      {
        var allEndUserCultures =
          (from info in SpecificValidLanguageCodes
           where info.EndUserReady
           select info).ToList();
        // Sorts by the display name of the neutral parent culture (for example the "de" parent of
        // "de-DE"), compared ordinally by character code rather than by culture-aware rules.
        allEndUserCultures.Sort((x, y) => string.CompareOrdinal(x.CultureInfo.Parent.DisplayName, y.CultureInfo.Parent.DisplayName));

        return allEndUserCultures.ToArray();
      }
    }
    #region SpecificValidLanguageCodes
    /// <summary>
    /// Initializing each entry sets LanguageCode4, which immediately creates its CultureInfo, so
    /// every code here must be one the runtime can resolve. List order matters, because lookups
    /// below stop at the first match.
    /// </summary>
    private static readonly List<LanguageInfo> SpecificValidLanguageCodes = new List<LanguageInfo>
    {
      new LanguageInfo {LanguageCode4 = "de-DE", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "en-US", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "tr-TR", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "da-DK", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "zh-CN", EndUserReady = true, Force4 = true},
      new LanguageInfo {LanguageCode4 = "es-ES", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "ja-JP", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "pt-PT", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "ar-AE", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "fr-FR", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "ru-RU", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "ko-KR", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "it-IT", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "pl-PL", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "nl-NL", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "sv-SE", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "fi-FI", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "sk-SK", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "cs-CZ", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "he-IL", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "hi-IN", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "id-ID", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "el-GR", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "fa-IR", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "hu-HU", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "nb-NO", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "ro-RO", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "vi-VN", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "bg-BG", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "et-EE", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "lv-LV", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "lt-LT", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "sl-SI", EndUserReady = true},
      new LanguageInfo {LanguageCode4 = "uk-UA", EndUserReady = true}
    };
    #endregion

    /// <summary>
    /// MapLanguageCode takes a language string as input.
    /// The parameter lang2Or4 may have 2 or more characters (e.g. "de" or "de-DE" or "deutsch" or ....).
    /// Languages that force the long form are matched against their full code and returned as such;
    /// all others are matched by their first 2 characters against the internal table.
    /// If it's recognized, consider it, otherwise default to "en"
    /// </summary>
    public static string MapLanguageCode(string lang2Or4)
    {
      // Length is checked on the trimmed string, but the later Substring uses the untrimmed input.
      if (string.IsNullOrEmpty(lang2Or4) || lang2Or4.Trim().Length < 2)
      {
        return "en";
      }

      string langReturn = "en";

      foreach (var code in SpecificValidLanguageCodes)
      {
        // Only zh-CN sets Force4. For such an entry, LanguageCode2 is itself computed by this
        // method and yields the lowercase long form, so "zh-CN" returns "zh-cn". Checking
        // LanguageCode4 first stops that nested call before it reaches LanguageCode2 again.
        if (code.Force4)
        {
          // always use the long form ..
          if (lang2Or4.EqualsNoCase(code.LanguageCode4) || lang2Or4.EqualsNoCase(code.LanguageCode2))
          {
            langReturn = code.LanguageCode4.ToLowerInvariant();
            break;
          }

          continue;
        }

        var c = code.CultureInfo.Parent;
        // Only the first two characters are compared, so "de-AT" or "deutsch" both match the
        // parent of de-DE and return "de". Input that matches no entry falls through to "en".
        if (lang2Or4.Substring(0, 2).EqualsNoCase(c.TwoLetterISOLanguageName))
        {
          langReturn = c.TwoLetterISOLanguageName.ToLowerInvariant();
          break;
        }
      }

      return langReturn;
    }

    public static CultureInfo CreateSpecificCulture(string s)
    {
      // The input is first reduced to "en", a parent code such as "de", or "zh-cn". The first
      // table entry whose long code starts with it is then used, for example "de" becomes "de-DE".
      s = MapLanguageCode(s);

      var q = from code in SpecificValidLanguageCodes
              where code.LanguageCode4.StartsWithNoCase(s)
              select CultureInfo.CreateSpecificCulture(code.LanguageCode4);

      // This creates a new CultureInfo rather than reusing the entry's own. It is null only if no
      // entry starts with the mapped code.
      return q.FirstOrDefault();
    }

    public static LanguageInfo GetLanguageInfo(string lang2Or4)
    {
      foreach (var li in AllEndUserCultures)
      {
        // An exact match on either the short or the long code is tried first.
        if (li.LanguageCode2.EqualsNoCase(lang2Or4) || li.LanguageCode4.EqualsNoCase(lang2Or4))
        {
          return li;
        }
      }

      // Retries with only the first two characters, so "de-AT" finds the de-DE entry through its
      // LanguageCode2 "de". Input of two characters or fewer that failed above returns null.
      if (lang2Or4.Length > 2)
      {
        lang2Or4 = lang2Or4.Substring(0, 2);

        return AllEndUserCultures.FirstOrDefault(info =>
          info.LanguageCode2.EqualsNoCase(lang2Or4) || info.LanguageCode4.EqualsNoCase(lang2Or4));
      }

      return null;
    }
  }

  /// <summary>
  /// LanguageInfo is a small class to give a CultureInfo for a language code.
  /// It also identifies the short language code, which is the code that
  /// external users see.
  /// </summary>
  [DebuggerDisplay("{LanguageCode4}")]
  public class LanguageInfo
  {
    /// <summary>
    /// These are lazy caches filled on first read and not cleared when LanguageCode4 is set again.
    /// </summary>
    private string _languageCode2;
    private string _languageCode4;
    private string _languageCode2Or4;

    /// <summary>
    /// Make sure to always specify the language2Or4 in 5 characters ISO,
    /// e.g. "en-US" instead of "en"
    /// </summary>
    public string LanguageCode4
    {
      get { return _languageCode4; }
      set
      {
        _languageCode4 = value;
        // CultureInfo is only ever assigned here, so IsLanguageRtl and NameIntelligent need
        // LanguageCode4 to have been set.
        CultureInfo = CultureInfo.CreateSpecificCulture(_languageCode4);
      }
    }

    public string LanguageCode2
    {
      // Derives the value through MapLanguageCode: "de-DE" gives "de", and the Force4 entry
      // "zh-CN" gives "zh-cn".
      get { return _languageCode2 ?? (_languageCode2 = LanguageHelper.MapLanguageCode(_languageCode4)); }
    }

    public string LanguageCode2Or4
    {
      get
      {
        // Computed exactly as LanguageCode2, so both properties hold the same value.
        return _languageCode2Or4 ??
                (_languageCode2Or4 = LanguageHelper.MapLanguageCode(_languageCode4));
      }
    }

    /// <summary>
    /// If it's too early, don't show it yet!
    /// </summary>
    public bool EndUserReady { get; set; }

    public bool IsLanguageRtl
    {
      // True for right-to-left scripts such as those of ar-AE, he-IL and fa-IR in the table.
      get { return CultureInfo.TextInfo.IsRightToLeft; }
    }

    public CultureInfo CultureInfo { get; private set; }

    public bool Force4 { get; set; }

    public string NameIntelligent
    {
      get
      {
        // Yields, for example, "German (Germany) (de)" for the de-DE entry.
        return CultureInfo.EnglishName + " (" + LanguageCode2Or4 + ")";
      }
    }
  }
}
