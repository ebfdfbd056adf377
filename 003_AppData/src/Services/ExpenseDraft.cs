using App.Core.Domain;

namespace App.Data.Services;

/// <summary>
/// 支出草稿
/// </summary>
/// <param name="Expense">支出记录</param>
/// <param name="FilePath">发票文件路径</param>
/// <param name="EInvoiceError">电子发票识别错误信息</param>
public sealed record ExpenseDraft(Expense Expense, string? FilePath, string? EInvoiceError);
