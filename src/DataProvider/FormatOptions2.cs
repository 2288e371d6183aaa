/*
 * Holds a culture and a text setting through plain getters and setters; GetValueFormat returns the
 * same culture as GetCulture, which stays null until SetCulture runs.
 */
using System.Globalization;

namespace DataProvider {
internal class FormatOptions2 {
  public int GetFormatVersion() {
    int index = this.__index;
    return index;
  }

  public string GetDefaultText() {
    string resourceDirPath = this.__resourceDirPath;
    return resourceDirPath;
  }

  public void SetDefaultText(string resourceDirPath) {
    this.__resourceDirPath = resourceDirPath;
  }

  public CultureInfo GetCulture() {
    CultureInfo nfi = this.__nfi;
    return nfi;
  }

  public void SetCulture(CultureInfo nfi) {
    this.__nfi = nfi;
  }

  public CultureInfo GetValueFormat() { return GetCulture(); }

  /// <summary>
  /// No setter exists, so GetFormatVersion always returns 2.
  /// </summary>
  private int __index = 2;
  private string __resourceDirPath = null;
  private System.Globalization.CultureInfo __nfi;
}

}
