/*
 * Cleans strings for two booking fields. DocumentField spells out umlauts and ß, turns spaces into
 * hyphens and drops characters outside a small set, then cuts to 36. BookingText turns control
 * characters into spaces, collapses runs of spaces and cuts to 60.
 */
using System;
using System.Linq;
using System.Text;

namespace App.Core.Bookkeeping;

/// <summary>
/// Begrenzt Feldlänge und mögliche Steuerzeichen.
/// </summary>
public static class DatevText
{
  public static string DocumentField(string? value)
  {
    var buffer = new StringBuilder();
    string input = value ?? "";
    for (int i = 0; i < input.Length; i++)
    {
      char c = input[i];
      switch (c)
      {
        case 'ä': buffer.Append("ae"); continue;
        case 'ö': buffer.Append("oe"); continue;
        case 'ü': buffer.Append("ue"); continue;
        case 'Ä': buffer.Append("Ae"); continue;
        case 'Ö': buffer.Append("Oe"); continue;
        case 'Ü': buffer.Append("Ue"); continue;
        case 'ß': buffer.Append("ss"); continue;
        case ' ': buffer.Append('-'); continue;
      }
      // Other characters are dropped. "Nr. Ä 12" becomes "Nr-Ae-12".
      if (char.IsAsciiLetterOrDigit(c) || c is '$' or '%' or '&' or '*' or '+' or '-' or '/' or '_')
        buffer.Append(c);
    }
    // Cutting happens after the substitutions, so each "ae" or "ss" counts as two characters.
    return buffer.Length <= 36 ? buffer.ToString() : buffer.ToString(0, 36);
  }

  public static string BookingText(string value)
  {
    // Tabs and line breaks are control characters and become spaces first. Splitting on ' ' then
    // collapses every run and trims the ends.
    string single = string.Join(' ', new string(value
        .Select(c => char.IsControl(c) ? ' ' : c)
        .ToArray()).Split(' ', StringSplitOptions.RemoveEmptyEntries));
    return single.Length <= 60 ? single : single[..60];
  }
}
