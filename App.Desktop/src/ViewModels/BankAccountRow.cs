/*
 * Holds one bank account's editable fields as observable properties that raise change
 * notifications for bound controls. The Id gets a fresh Guid unless one is set when the row is
 * created.
 */
using App.Core.Domain;
using App.Data;
using Microsoft.EntityFrameworkCore;

namespace App.Desktop.ViewModels;

/// <summary>A bank account row in the editor.</summary>
public sealed partial class BankAccountRow : CommunityToolkit.Mvvm.ComponentModel.ObservableObject
{
    public Guid Id { get; init; } = Guid.NewGuid();
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string bankName = null!;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string iban = "";
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private string bic = null!;
    [CommunityToolkit.Mvvm.ComponentModel.ObservableProperty] private bool isDefault;
}
