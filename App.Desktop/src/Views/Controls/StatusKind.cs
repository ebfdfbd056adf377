using System.Windows;
using System.Windows.Controls;

namespace App.Desktop.Views.Controls;

/// <summary>Semantische Status-Art für Status-Pillen — mit Text UND Farbe.</summary>
public enum StatusKind { Neutral, Info, Success, Warning, Danger }
