/*
 * Lists the shortcut roles a control can take: none, new or search.
 */
using System.Windows;

namespace App.Desktop.Views.Controls;

/// <summary>
/// None is value 0, so an unset ShortcutRole reads as None.
/// </summary>
public enum ShortcutRole { None, New, Search, }
